/*
 * Runs one publishing job from the command line and returns its outcome as the process exit code.
 * Main parses the arguments into a job, opens a log, a result and a named pipe, then either
 * reports an invalid job or calls Publish. Publish checks the license, starts the memory monitor,
 * and runs the pre-publishing actions and the conversion. Main then takes the exit code from the
 * result, finalizes it, runs the post-publishing actions, sends the result XML over the pipe and
 * always saves the result file. A failed save replaces the exit code.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Xml.Linq;
using pellenix.system;
using pellenix.licensing;
using pellenix.import;

using pellenix.publisher.system;
using pellenix.publisher.system.exitCodeCollection;

namespace pellenix.publisher.core
{
    /// <summary>
    /// This class represents the main application(console) that performs the conversion from a native cad file to Pellenix file.
    ///
    /// Three classes are used by the Main class to perform the conversion:
    ///  - Converter - implements the conversion
    ///  - MemChecker - this class monitors the memory usage of the conversion(Converter class) on a seperate thread and stops the conversion in case it uses too much memory
    ///  - LogWriter - writes information about the conversion to a log file
    ///
    /// At the very high level(without exceptions). the application does the following:
    /// - initialize a Converter class, passes the relevant information about the conversion from the command line
    /// - initialize a LogWriter, that allows to write information to a log file
    /// - initialize a MemChecker, that monitors the conversion process on a seperate thread, in order to terminate it in case  the conversion is using too much memory
    /// - start the conversion on a seperate thread
    /// - wait for the conversion to end; if the MemChecker determined that the conversion is using too much memory, it signals the conversion to stop
    /// - generate a result file
    /// </summary>
    internal class PubCore
    {
        /// <summary>
        /// Win32 error-mode flags for SetErrorMode. Combined with OR, they keep the system from
        /// showing its own dialog boxes for critical errors, crashes and unopenable files, which
        /// would otherwise wait for a user.
        /// </summary>
        [Flags]
        public enum ErrorModes : uint
        {
            SYSTEM_DEFAULT = 0x0,
            SEM_FAILCRITICALERRORS = 0x0001,
            SEM_NOALIGNMENTFAULTEXCEPT = 0x0004,
            SEM_NOGPFAULTERRORBOX = 0x0002,
            SEM_NOOPENFILEERRORBOX = 0x8000
        }

        /// <summary>
        /// Sets the process error mode and returns the previous one.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern ErrorModes SetErrorMode(ErrorModes uMode);

        /// <summary>
        /// Entry point for the application. 
        /// </summary>
        /// 
        [STAThread]
        private static int Main(string[] args)
        {
            // Manage the error mode
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // The first call serves only to obtain the old mode. The second call sets the old
                // mode plus both flags, so any flags already in force are kept.
                ErrorModes oldMode = SetErrorMode(ErrorModes.SEM_NOGPFAULTERRORBOX);
                SetErrorMode(oldMode | ErrorModes.SEM_NOGPFAULTERRORBOX | ErrorModes.SEM_NOOPENFILEERRORBOX);
            }

            Assembly coreAssembly = Assembly.GetExecutingAssembly();

            Console.Out.WriteLine("PubCore {0} - Part of Centro {0}", ApplicationInfo.GetVersion(coreAssembly));
            Console.Out.WriteLine("Copyright by Pellenix Inc. All Rights Reserved");
            Console.Out.WriteLine("Running under: [{0}]", ApplicationInfo.GetProcessOwnerName() );
			Console.Out.WriteLine(String.Format("ComputerID: {0}", new ComputerID()));

            // The default log file lives in this application data folder, so the folder exists
            // before anything is logged.
            if (Directory.Exists(ApplicationInfo.GetApplicationDataFolder(coreAssembly, "")) == false)
                Directory.CreateDirectory(ApplicationInfo.GetApplicationDataFolder(coreAssembly, ""));

            MemChecker memCheck = null;
            Converter conversion = null;
            ExitCode exitCode = new ExitCode();
            ClientPipeSender pipe = null;

            // With no arguments, only the help text is printed and the Job error code returned. No
            // log or result file is written.
            if (args.Length < 1)
            {
                PrintOutHelpInfo();
                exitCode.SetCode(ErrorsAndWarnings.Job);
                return exitCode.ToInt32();
            }

            // The log and result are built from the job before the try block, so the catch and
            // finally below can always use them.
            PubCoreJob job = new PubCoreJob(args);
            LogWriter log = new LogWriter(job.LogSupport, job.LogPath);
            PubCoreResult res = new PubCoreResult(job, log);

            try
            {
                // Create an Named Pipe
                pipe = new ClientPipeSender(job.PipeOutName);
                // The job's pipe carries progress text as CoreOutput messages and, at the end, the
                // result XML as a CoreData message.
                pipe.Send(CoreMessageType.CoreOutput, CoreMessageVerbs.NULL, String.Format("PubCore version {0} - Copyright by Pellenix inc.", ApplicationInfo.GetVersion(Assembly.GetExecutingAssembly())));

                // Wipe out old log and start logging again
                log.DeleteLog();
                // The previous log was just deleted, so each run's log begins with this start
                // block.
                log.StartBlock();

                log.Add(String.Format("Starting PubCore {0}", ApplicationInfo.GetVersion(Assembly.GetExecutingAssembly())));
                log.Add(String.Empty);

                // Problems noted while parsing the arguments are copied into the result before
                // validity is checked, so they appear even for an invalid job.
                foreach (PublishingResult.resEvent resEvent in job.Events)
                    res.AddEvent(resEvent.Type, PublishingResult.EventSource.PubCore, resEvent.Code, resEvent.Desc, new String[0]);

                // An invalid job is not converted: help is printed, the Job exit code is set and
                // the result finalized. In this branch the result XML is not sent over the pipe.
                if (job.IsValid == false)
                {
                    String msg = String.Format("Error - The Publishing Job is Not Valid - {0}", job.LastErrorMessage);
                    Console.Error.WriteLine("---------------------------------------------------------");
                    Console.Error.WriteLine(msg);
                    Console.Error.WriteLine("---------------------------------------------------------");
					PrintOutHelpInfo();

                    log.Add(msg);
                    log.Add(String.Empty);
                    exitCode.SetCode(ErrorsAndWarnings.Job);
                    res.FinalizeResultAndRefactorXML();

                    pipe.Send(CoreMessageType.CoreOutput, CoreMessageVerbs.NULL, msg);
                }
                else
                {
                    pipe.Send(CoreMessageType.CoreOutput, CoreMessageVerbs.NULL, "Start reading native CAD file ...");

                    // The converter and the monitor share the same job and result. The monitor
                    // thread is only started inside Publish.
                    conversion = new Converter(job, res, pipe);          // Initialize the conversion process
                    memCheck = new MemChecker(job, res);                // Monitoring thread
                                                                        
                    Publish(memCheck, conversion, job, log, res);

                    // The exit code is taken before the result is finalized and before the
                    // post-publishing actions add their events. Those events do not change the
                    // returned code.
                    exitCode = res.GeneratePubExitCode();
                    res.FinalizeResultAndRefactorXML();

                    if (job.Verbose == true)
                        Console.Out.WriteLine("ExecutePostPublishingActions...");

                    pipe.Send(CoreMessageType.CoreOutput, CoreMessageVerbs.NULL, "Complete reading ...");
                    // Post-publishing actions run after the result is finalized and after the
                    // completion message is sent. Their events go into the same result.
                    ExecutePostPublishingActions(job, res);

                    if (job.Verbose == true)
                    {
                        Console.Out.WriteLine("---------------------------------------------------------");
                        Console.Out.WriteLine("PubCore Publishing Result XML:");
                    }

                    // The result XML is sent unformatted as a single CoreData message.
                    pipe.Send(CoreMessageType.CoreData, CoreMessageVerbs.NULL, res.XML.ToString(SaveOptions.DisableFormatting));
                }
            }
            catch (Exception e)
            {
                // Any exception from the pipe, logging, conversion or actions sets
                // ConversionError. The message and stack trace, on two lines, go to the log and,
                // in verbose mode, to the console.
                exitCode.SetCode(ErrorsAndWarnings.ConversionError);

                String logMsg = String.Format(CultureInfo.CurrentCulture, "Exception: {1}{0}StackTrace: {2}", Environment.NewLine, e.Message, e.StackTrace);

                if (job.Verbose == true)
                {
                    Console.Out.WriteLine(logMsg);
                    Console.Out.WriteLine("---------------------------------------------------------");
                }

                log.Add(logMsg);
            }
            finally
            {
                // The pipe is still null when its creation threw, hence the check.
                if (pipe != null)
                    pipe.Close();

                // The result file is saved on every path, encoded as UTF-16. A failed save
                // replaces the chosen exit code; a successful one keeps it.
                ExitCode resExit = res.SaveResultXML(job.Verbose, "utf-16");
                exitCode = resExit.Success() ? exitCode : resExit;
            }

            try
            {
                // Stops the monitor thread if Publish did not, for example when an exception
                // skipped Publish's own monitorBreak. An already finished monitor makes this call
                // do nothing.
                if (memCheck != null)
                    memCheck.monitorBreak();
            }
            catch (Exception exp)
            {
                String logMsg = String.Format(CultureInfo.CurrentCulture, "Exception: {1}{0}StackTrace: {2}", Environment.NewLine, exp.Message, exp.StackTrace);

                if (job.Verbose == true)
                {
                    Console.Out.WriteLine(logMsg);
                    Console.Out.WriteLine("---------------------------------------------------------");
                }

                log.Add(logMsg);
            }

            // The end block is written after the monitor is stopped, as the last log entry of the
            // run.
            log.EndBlock();

            return exitCode.ToInt32();
        }

        /// <summary>
        /// Runs each post-publishing action and records what it added to the result as one
        /// Notification event. The event is framed by a header (name, type, UTC start time) and a
        /// footer (outcome and UTC end time). E-mail actions are not run in the loop; the last one
        /// found runs after all others, using the job's SMTP settings.
        /// </summary>
        private static void ExecutePostPublishingActions(PubCoreJob job, PubCoreResult res)
        {
            // Times are written in the en-US general pattern, month/day/year with a 12-hour clock,
            // whatever the machine culture.
            CultureInfo englishUSCulture = new System.Globalization.CultureInfo("en-US", false);
            ActionEMail emailer = null;
            // Two result views built from res. The action updates currentResult through ref, and
            // GetNewElements compares it with previousResult to find what the action added.
            PublishingResult currentResult = new PublishingResult(res);
            PublishingResult previousResult = new PublishingResult(res);

            foreach (ActionBase action in job.PostPublishingActions)
            {
                List<XElement> actionHeader = new List<XElement>();
                List<XElement> actionFooter = new List<XElement>();

                // Each ActionEMail met replaces emailer, so only the last one in the list runs.
                if (action is ActionEMail)
                    emailer = action as ActionEMail;
                else
                {
                    actionHeader.Add(new XElement("name", action.Name));
                    actionHeader.Add(new XElement("type", "PostPublishing"));
                    actionHeader.Add(new XElement("executed", String.Format("at {0}", DateTime.UtcNow.ToString("G", englishUSCulture.DateTimeFormat))));

                    try
                    {
                        job.CurrentAction = action;

                        // A false return records the failure with the action's own message, and an
                        // exception records its message instead. Neither stops the remaining
                        // actions.
                        if (action.Execute(job, ref currentResult) == true)
                            actionFooter.Add(new XElement("complete", String.Format("successfully at {0}.", DateTime.UtcNow.ToString("G", englishUSCulture.DateTimeFormat))));
                        else
                            actionFooter.Add(new XElement("complete", String.Format("failed at {0}. {1}", DateTime.UtcNow.ToString("G", englishUSCulture.DateTimeFormat)
                                                                                                        , string.IsNullOrEmpty(action.LastErrorMessage) == true ? String.Empty : action.LastErrorMessage)));
                    }
                    catch (Exception e)
                    {
                        actionFooter.Add(new XElement("complete", String.Format("rose an exception at {0}. {1}", DateTime.UtcNow.ToString("G", englishUSCulture.DateTimeFormat), e.Message)));
                    }

                    // The header goes first and the footer last, giving name, type, executed, the
                    // action's new elements, then complete.
                    List<XElement> newXMLElements = res.GetNewElements(previousResult.XML, currentResult.XML);
                    newXMLElements.InsertRange(0, actionHeader);
                    newXMLElements.InsertRange(newXMLElements.Count, actionFooter);

                    res.AddEvent(PublishingResult.EventType.Notification, PublishingResult.EventSource.PostPublishing, ErrorsAndWarnings.NoError, newXMLElements.ToArray());

                    // Both views are rebuilt from res after the event was added, so the next
                    // action's comparison starts from the updated result.
                    previousResult = new PublishingResult(res);
                    currentResult = new PublishingResult(res);
                }
            }

            if (emailer != null)
            {
                List<XElement> actionHeader = new List<XElement>();
                List<XElement> actionFooter = new List<XElement>();

                // The SMTP server, port and password come from the job and are set just before the
                // e-mail action runs.
                emailer.SetSMTPInfo(job.SMTPServerName, job.SMTPServerPort, job.SMTPServerPassword);

                actionHeader.Add(new XElement("name", emailer.Name));
                actionHeader.Add(new XElement("type", "PostPublishing"));
                actionHeader.Add(new XElement("executed", String.Format("at {0}", DateTime.UtcNow.ToString("G", englishUSCulture.DateTimeFormat))));

                try
                {
                    if (emailer.Execute(job, ref currentResult) == true)
                        actionFooter.Add(new XElement("complete", String.Format("successfully at {0}.", DateTime.UtcNow.ToString("G", englishUSCulture.DateTimeFormat))));
                    else
                        actionFooter.Add(new XElement("complete", String.Format("failed at {0}. {1}", DateTime.UtcNow.ToString("G", englishUSCulture.DateTimeFormat)
                                                                                                    , string.IsNullOrEmpty(emailer.LastErrorMessage) == true ? String.Empty : emailer.LastErrorMessage)));
                }
                catch (Exception e)
                {
                    actionFooter.Add(new XElement("complete", String.Format("rose an exception at {0}. {1}", DateTime.UtcNow.ToString("G", englishUSCulture.DateTimeFormat), e.Message)));
                }

                // The e-mail action is recorded the same way as the others, framed by its own
                // header and footer.
                List<XElement> newXMLElements = res.GetNewElements(previousResult.XML, currentResult.XML);
                newXMLElements.InsertRange(0, actionHeader);
                newXMLElements.InsertRange(newXMLElements.Count, actionFooter);

                res.AddEvent(PublishingResult.EventType.Notification, PublishingResult.EventSource.PostPublishing, ErrorsAndWarnings.NoError, newXMLElements.ToArray());

                previousResult = new PublishingResult(res);
                currentResult = new PublishingResult(res);
            }

        }

        /// <summary>
        /// This methods performs the publishing process (i.e. read CAD file, export 3D file or Pellenix File).
        /// Operation fails if the license key is not valid.
        /// </summary>
        private static void Publish(MemChecker memCheck, Converter conversion, PubCoreJob job, LogWriter log, PubCoreResult res)
        {
            // The license is evaluated even when BypassLicense is set. The bypass only lets the
            // conversion run regardless of the grant, and the License object is still passed to
            // the converter.
            LicenseEval licenseEval = new LicenseEval(job, res);

            if (job.BypassLicense || licenseEval.IsGranted)
            {
                if (job.Verbose == true)
                    Console.Out.WriteLine("PubCore License: Verified");

                // The monitor starts before the pre-publishing actions, so their memory use counts
                // toward the recorded peak. Its limit check applies only while the conversion
                // thread is alive.
                memCheck.monitorRun(conversion.ThreadHandle, conversion.MemoryEvent);

                // Pre-publishing actions never stop the conversion. A false return or an exception
                // becomes a Warning, and success becomes a Notification with the local date and
                // time.
                foreach (ActionBase action in job.PrePublishingActions)
                {
                    try
                    {
                        job.CurrentAction = action;
                        if (action.Execute(job) == false)
                            res.AddEvent(PublishingResult.EventType.Warning, PublishingResult.EventSource.PrePublishing, ErrorsAndWarnings.NoError, action.LastErrorMessage, new String[0]);
                        else
                            res.AddEvent(PublishingResult.EventType.Notification, PublishingResult.EventSource.PrePublishing, ErrorsAndWarnings.NoError, 
                                                                                              String.Format("action {0} executed as PrePublishing on {1} {2}", action.Name,
                                                                                              DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString()), new String[0]);
                    }
                    catch (Exception actionEx)
                    {
                        res.AddEvent(PublishingResult.EventType.Warning, PublishingResult.EventSource.PrePublishing, ErrorsAndWarnings.NoError, actionEx.Message, new String[0]);
                    }
                }

                // Run is called with the evaluated license, and the monitor is stopped once it
                // returns.
                conversion.Run(licenseEval.License);

                memCheck.monitorBreak();
            }
            else
            {
                // On refusal nothing is converted. The reason is printed to the error stream,
                // added to the result as a CoreLicense error and written to the log.
                Console.Out.WriteLine("---------------------------------------------------------");
                Console.Error.WriteLine("Error - License check for PubCore failed. The license file is missing or invalid.");
                Console.Error.WriteLine(licenseEval.LastError);
                Console.Error.WriteLine(String.Empty);

                res.AddEvent(PublishingResult.EventType.Error, PublishingResult.EventSource.CoreLicense, ErrorsAndWarnings.GenericFailure, licenseEval.LastError, new String[0]);

                log.Add("Error - License check for PubCore failed. The license file is missing or invalid.");
                log.Add(licenseEval.LastError);
                log.Add(String.Empty);
            }
        }

        /// <summary>
        /// Prints the command-line syntax to the error stream. It is called when arguments are
        /// missing and when the job is invalid.
        /// </summary>
        protected static void PrintOutHelpInfo()
        {
            Console.Error.WriteLine(String.Empty);
            Console.Error.WriteLine("Syntax: PubCore [-v] -job <jobXmlFile> -res <resultXmlFile.xml> [-source <cadfile>] [-log [<logDebugFile>]] ");
            Console.Error.WriteLine("\t-v Verbose output");
            Console.Error.WriteLine("\t-job <jobXmlFile> XML file with the information of the publishing job to perform");
            Console.Error.WriteLine("\t-res <resultXmlFile> XML file with the information of the publishing result");
            Console.Error.WriteLine("\t-source <cadFile> source native CAD file to convert");
            Console.Error.WriteLine("\t-dest <destinationFile> location of the the converted *.3D file");
            Console.Error.WriteLine("\nSee http://help.example/display/CNT41/Invoking+PubCore+from+the+command+line for more details.");
            Console.Error.WriteLine(String.Empty);
        }

    }
}
