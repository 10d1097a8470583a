/*
 * Runs one publishing job end to end: it checks the destination and source files, picks an
 * importer for the source (optionally downloading and installing one), and enforces licence and
 * allow/deny lists. It then converts on a dedicated STA thread while a second watcher thread waits
 * for a finish, timeout or memory signal. Run must configure ConvertorThread (importer CLSID and
 * options) before starting it, because those setters refuse once the engine is running. The three
 * AutoResetEvents created in the constructor are shared by Run, ConvertorThread and
 * AbortWithLimitThread. On a timeout or memory signal the watcher suspends the conversion, writes
 * the report and kills the whole process, so Run's remaining cleanup never runs.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;

using System.Xml.Linq;

using pellenix.system;
using pellenix.licensing;
using pellenix.import;
using pellenix.publisher.system;
using exitCodeCollection = pellenix.publisher.system.exitCodeCollection;

using System.Runtime.InteropServices;

// error handling COM Interface
using SFErrLib;
using AIAHostLib;

namespace pellenix.publisher.core
{
    /// <summary>
    /// Owns one conversion thread and one watcher thread created in the constructor; a Thread can
    /// be started only once, and Run clears the conversion handle afterwards, so each instance
    /// drives a single Run.
    /// </summary>
    public class Converter
    {
        #region COSTANTS

        /// <summary>
        /// Compared with the selected importer CLSID in ImportData: when equal, the host's plain
        /// Import call is used instead of ImportNativeByImporter.
        /// </summary>
        static readonly System.Guid s_impTdgClsid = new System.Guid("e5b0ae01-db6f-4e8f-9644-6412eded4057");

        #endregion COSTANT

        #region Handled job variables

        /// <summary>
        /// Shared by reference with both worker threads, which read job settings such as
        /// Destination, DestinationType, Verbose and log settings while running.
        /// </summary>
        private PubCoreJob                  m_job;
        /// <summary>
        /// Receives events from Run and from both worker threads, and is reported by the watcher
        /// just before it kills the process.
        /// </summary>
        private PubCoreResult               m_publishingResult;

        #endregion Handled job variable

        #region private member variables

        /// <summary>
        /// Also passed to AbortWithLimitThread so the watcher can suspend this exact thread; Run
        /// sets it to null once the join completes, so ThreadHandle returns null afterwards.
        /// </summary>
        private System.Threading.Thread m_convThreadHandle;     // Threading conversion handle
        private ConvertorThread         m_convThread;           // Thread class
        /// <summary>
        /// Started right after the conversion thread; it blocks in WaitAny until one of the three
        /// shared events is set.
        /// </summary>
        private System.Threading.Thread m_abortThreadHandle;    // Threading conversion abator handle
        private AbortWithLimitThread    m_abortThread;          // Thread class
 
        private System.Threading.AutoResetEvent m_converterStartsEvent;
        /// <summary>
        /// Set by ConvertorThread on every exit path (early failure and finally block); it sits at
        /// the success index of the watcher's wait array, so a normal finish releases the watcher
        /// without action.
        /// </summary>
        private System.Threading.AutoResetEvent m_converterFinishEvent;

        /// <summary>
        /// Set only by Run when the timed Join expires; this wakes the watcher at the timeout
        /// index, which ends the process.
        /// </summary>
        private System.Threading.AutoResetEvent m_timeoutEvent;

        /// <summary>
        /// Exposed through MemoryEvent so code outside this class can set it; setting it makes the
        /// watcher suspend the conversion and kill the process, like a timeout.
        /// </summary>
        private System.Threading.AutoResetEvent m_memoryEvent;

        /// <summary>
        /// Carries questions, progress and errors to the client; when no sender is supplied, the
        /// constructor creates one with an empty name.
        /// </summary>
        private ClientPipeSender                m_outPipe;      // internal communication pipe

        /// <summary>
        /// Passed to ImporterInstaller; taken from the job's client credentials only when they are
        /// present and complete, otherwise a fixed default name.
        /// </summary>
        private string                          m_contextAppName;

        /// <summary>
        /// Becomes true only at the end of a constructor call that received a non-null job and
        /// result; Run returns false immediately while it is false.
        /// </summary>
        private bool                            m_isValid = false;
        private string                          m_lastErrorMessage = string.Empty;

        #endregion private member variables

        #region properties
        /// <summary>
        /// Null after Run has joined the conversion thread.
        /// </summary>
        public Thread ThreadHandle  { get { return m_convThreadHandle; } }
        /// <summary>
        /// Lets a memory monitor outside this class request the memory abort path.
        /// </summary>
        public AutoResetEvent MemoryEvent { get { return m_memoryEvent; } }
        public bool IsValid    { get { return m_isValid; } }
        public string LastErrorMessage    { get { return m_lastErrorMessage; } }
        #endregion properties

        private Dictionary<Int64, CoreMessage> ArrivedMessages = new Dictionary<long, CoreMessage>();

        /// <summary>
        /// Subfolder of the system temp directory that holds every run's working folder; also
        /// passed to the static cleanup calls before and after publishing.
        /// </summary>
        private static string m_CENTROWorkingFolder = "PellenixCENTRO";

        /// <summary>
        /// With a null job or result nothing else is built: pipes, events and threads stay null,
        /// and only LastErrorMessage is set, so Run fails on IsValid.
        /// </summary>
        public Converter(PubCoreJob job, PubCoreResult res, ClientPipeSender outPipe = null)
        {
            if (job == null || res == null)
            {
                m_lastErrorMessage = "Converter Initialization failed.";
            }
            else
            {
                if (outPipe != null)
                {
                    m_outPipe = outPipe;
                }
                else
                {
                    m_outPipe = new ClientPipeSender(string.Empty);
                }

                // All events start unsignalled, so the watcher's WaitAny blocks until one of them
                // is explicitly Set.
                m_converterStartsEvent  = new System.Threading.AutoResetEvent(false);
                m_converterFinishEvent  = new System.Threading.AutoResetEvent(false);
                m_timeoutEvent          = new System.Threading.AutoResetEvent(false);
                m_memoryEvent           = new System.Threading.AutoResetEvent(false);
                
                m_job = job;

                if ((m_job.ClientCredentials != null) && m_job.ClientCredentials.IsComplete)
                {
                    m_contextAppName = m_job.ClientCredentials.AppName;
                }
                else
                {
                    m_contextAppName = "Centro";
                }

                m_publishingResult = res;

                // The same finish event goes to the converter and to the watcher, so the
                // converter's Set on completion is what wakes the watcher with the success index.
                m_convThread = new ConvertorThread(job, res, m_converterFinishEvent);
                m_convThreadHandle = new System.Threading.Thread(m_convThread.ConversionEngine);
                // Both threads are marked STA before starting; the conversion thread creates and
                // calls the host COM objects from its own thread.
                m_convThreadHandle.SetApartmentState(System.Threading.ApartmentState.STA);

                // The watcher gets the conversion thread handle plus all three events, in the
                // order success, timeout and memory, matching its WaitType indexes.
                m_abortThread       = new AbortWithLimitThread(job, res, m_convThreadHandle, m_converterFinishEvent, m_timeoutEvent, m_memoryEvent);
                m_abortThreadHandle = new System.Threading.Thread(m_abortThread.AbortConversionEngine);
                m_abortThreadHandle.SetApartmentState(System.Threading.ApartmentState.STA);

                m_isValid = true;
            }
        }

        #region conversion members

        /// <summary>
        /// Waits only when the source was written within the last 5 seconds. Every 500 ms it tries
        /// an exclusive open and stops as soon as that succeeds, or once the file has gone 5
        /// seconds without another write. Example: a file written 1 s ago and still locked is
        /// retried until the lock is released or its write time is 5 s old; an unlocked file passes
        /// on the first try.
        /// </summary>
        private void WaitForSourceFileExclusiveAccess()
        {
            DateTime lastModificationTime = File.GetLastWriteTime(m_job.Source);
            if ((DateTime.Now - lastModificationTime).TotalSeconds < 5)
            {
                bool sourceFileReady = false;

                while (!sourceFileReady && (DateTime.Now - File.GetLastWriteTime(m_job.Source)).TotalSeconds < 5)
                {
                    try
                    {
                        // FileShare.None makes the open throw while any other handle to the file
                        // is open; the catch treats that as "still busy" and sleeps before the
                        // next attempt.
                        using (Stream stream = File.Open(m_job.Source, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            stream.Close();
                            sourceFileReady = true;
                        }
                    }
                    catch
                    {
                        Thread.Sleep(500);
                    }
                }
            }
        }

        /// <summary>
        /// Asks the manager whether a downloadable importer fits the source, checks it against the
        /// licence map, asks the client through the pipe when connected, installs it, reloads the
        /// importer list and selects again. All outputs stay empty or zero when no candidate exists
        /// or it is not licensed. After a decline or a failed install, the selection is still
        /// re-run, and the outputs come from that call.
        /// </summary>
        private void AutodeployImporter(Manager importManager, ClientPipeReader inPipe, Dictionary<int, OptionalComponent> allowedComponents,
                                        out int importerId, out string importerName, out string importerBuild, out System.Guid importerClsid)
        {
            importerClsid = Guid.Empty;
            importerName = string.Empty;
            importerBuild = string.Empty;
            importerId = 0;

            ImporterDescriptor impDescriptor;
            if (importManager.CheckAvailableImporter(m_job.Source, out impDescriptor))
            {
                // An empty or null allowed-component map allows any candidate; otherwise the id
                // must be listed and its MaxBuild must cover the floored build. Example:
                // BuildNumber 12.7 floors to 12, so MaxBuild 12 allows it and MaxBuild 11 refuses
                // it.
                bool goodToInstall = true;      // If not enabled componen sets, then install wall list of valid instalaltions, 
                                                // otherwise asks valid permissions

                if (allowedComponents != null && allowedComponents.Count > 0)
                {
                    if (allowedComponents.ContainsKey(impDescriptor.Id))
                    {
                        // Ok, it's allowed id in licensing
                        goodToInstall = (allowedComponents[impDescriptor.Id].MaxBuild >= Math.Floor(impDescriptor.BuildNumber));
                    }
                    else
                    {
                        goodToInstall = false;
                    }
                }

                if (goodToInstall)
                {                
                    bool bAnswer = true;

                    // With no connected client, bAnswer stays true and installation proceeds
                    // without asking anyone.
                    if (inPipe.IsConnected)
                    {
                        string Message = string.Format("The '{0}' importer Build {1} is available from Pellenix capable of reading this file. Do you want to install it automatically now?",
                                                         impDescriptor.DisplayName, impDescriptor.Build);

                        m_outPipe.Send(CoreMessageType.Question, CoreMessageVerbs.Text, Message);

                        if (m_job.Verbose) Console.Out.WriteLine(Message);

                        // Wait for answer
                        CoreMessage answerMessage = inPipe.Read();

                        if (m_job.Verbose) Console.Out.Write(answerMessage.ToString());

                        // Only a ResultPositive verb counts as consent; any other reply declines
                        // the installation.
                        bAnswer = (answerMessage.Verb == CoreMessageVerbs.ResultPositive);
                    }

                    if (bAnswer && InstallImporter(impDescriptor))
                    {
                        // need  reset
                        if (m_job.ReloadAndValidateImporterInfo())
                        {
                            importManager.Reset(m_job.ImportersInfo);
                        }
                    }

                    importerClsid = importManager.SelectImporterByFilename(m_job.Source, out importerId, out importerName, out importerBuild); 
                }
                else
                {
                    // A refused licence is both sent to the client and recorded as an
                    // ENG_LICENSE_IS_NOT_ALLOWED error event; the outputs stay empty, so Run then
                    // fails on the missing importer.
                    const string lic = "Importer is not licensed.";

                    m_outPipe.Send(CoreMessageType.Error, CoreMessageVerbs.Text, lic);
                    if (m_job.Verbose) Console.Out.WriteLine(lic);

                    m_publishingResult.AddEvent(PublishingResult.EventType.Error, PublishingResult.EventSource.Publisher, exitCodeCollection.ErrorsAndWarnings.ENG_LICENSE_IS_NOT_ALLOWED, lic);
                    Thread.Sleep(1500);
                }
            }
            else
            {
                // Only a pipe message is sent here; the result event for the missing importer is
                // added later by Run when the CLSID is still empty.
                m_outPipe.Send(CoreMessageType.Error, CoreMessageVerbs.Text, "No available importer found. Importing will fail.");
                Thread.Sleep(1500);
            }
        }

        /// <summary>
        /// Downloads "&lt;Name&gt;Inst.exe" into the temp path, waits for the download, then runs
        /// ImporterInstaller with the host assembly's folder. It returns false when the download or
        /// the install fails. If the file is not present after a successful download, installation
        /// is skipped and true is returned.
        /// </summary>
        private bool InstallImporter(ImporterDescriptor impDescriptor)
        {
            string localFile = Path.Combine(Path.GetTempPath(), string.Format("{0}Inst.exe", impDescriptor.Name));

            string answer = string.Format("downloading {0}Inst.exe ", impDescriptor.Name);

            // download installer
            m_outPipe.Send(CoreMessageType.Info, CoreMessageVerbs.Text, answer);

            if (m_job.Verbose) Console.Out.Write(answer);

            // The using block disposes the downloader before the installer runs on the downloaded
            // file.
            using (ImporterDownloader downloader = new ImporterDownloader(impDescriptor.DownloadUrl, localFile, m_outPipe))
            {
                downloader.StartDownload();
                downloader.WaitForComplete();

                if (!downloader.DownloadSuccess)
                {
                    m_outPipe.Send(CoreMessageType.Info, CoreMessageVerbs.Text, string.Format("Error while downloading {0}", impDescriptor.DisplayName));
                    m_lastErrorMessage = downloader.LastError;

                    Console.Error.WriteLine(@"Error downloading {0}: {1}", impDescriptor.DownloadUrl, m_lastErrorMessage);
                    return false;
                }
            }

            if (m_job.Verbose) Console.Out.WriteLine(" done", impDescriptor.Name);

            // Progress messages to the client: "1.0" marks the download as complete, and "0.0"
            // after a successful install resets the progress value.
            m_outPipe.Send(CoreMessageType.Info, CoreMessageVerbs.Percentage, "1.0");
            m_outPipe.Send(CoreMessageType.Info, CoreMessageVerbs.Text, "Download Complete");

            if (File.Exists(localFile))
            {
                // Folder of the executing assembly, handed to the installer together with the
                // context application name.
                string hostFolder = ApplicationInfo.GetApplicationFolder(System.Reflection.Assembly.GetExecutingAssembly());

                answer = string.Format("Installing: {0} - Build {1}", impDescriptor.Name, impDescriptor.Build);

                if (m_job.Verbose) Console.Out.Write(answer);
                m_outPipe.Send(CoreMessageType.Info, CoreMessageVerbs.Text, answer);

                // Install
                ImporterInstaller installer = new ImporterInstaller(impDescriptor, localFile, m_contextAppName, hostFolder);
                if (installer.Start())
                {
                    if (m_job.Verbose) Console.Out.WriteLine("done", impDescriptor.Name);
                    m_outPipe.Send(CoreMessageType.Info, CoreMessageVerbs.Percentage, "0.0");
                    m_outPipe.Send(CoreMessageType.Info, CoreMessageVerbs.Text, "Install Complete");
                }
                else
                {
                    Console.Out.WriteLine(installer.LastErrorMessage);
                    m_outPipe.Send(CoreMessageType.Info, CoreMessageVerbs.Text, installer.LastErrorMessage);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Validates in a fixed order: instance state, destination policy, source presence,
        /// importer selection, allow/deny lists and licence maintenance. Each rejection adds an
        /// error event, closes the input pipe and returns false. On success it returns the Join
        /// result, which is false only when the time limit expired. If the watcher kills the
        /// process, this method never returns.
        /// </summary>
        public bool Run(License permissionLicense)
        {
            if (!m_isValid)
            {                
                return false;
            }

            if (m_publishingResult == null)
            {
                return false;
            }

            // start internal communication pipe
            ClientPipeReader inPipe = new ClientPipeReader(m_job.PipeInName);

            // If no client connects within the timeout, inPipe.IsConnected stays false and
            // AutodeployImporter installs without asking.
            inPipe.Connect(1000); // 1 sec timeout. For waiting forever, call Connect() without argument; it's the same as Connect(-1)
            
            // Try to remove temporary folder left by previous instances of PubCore
            CleaningUp.RemovePreviousTempFolders();
            // Stale temp folders are cleared both in the default location and under the
            // m_CENTROWorkingFolder subfolder before a new working folder is made.
            CleaningUp.RemovePreviousTempFolders(m_CENTROWorkingFolder);

            // Existing-destination policy: EXCLUSIVE and ADD reject the job, and DELETE removes
            // the file first. Any other operation leaves the file in place; for an OUT_3D
            // destination, PrepareForImport then opens it instead of creating it.
            if(File.Exists(m_job.Destination))
            {
                switch (m_job.Operation)
                {
                    case PublishingJob.PublishingOperation.EXCLUSIVE:
                        {
                            string msg = string.Format("Destination file already exists - {0}", m_job.Destination);
                            if (m_job.Verbose) Console.Out.WriteLine(msg);
                            m_publishingResult.AddEvent(PublishingResult.EventType.Error, PublishingResult.EventSource.Publisher, exitCodeCollection.ErrorsAndWarnings.ENG_OUTPUT_ALREADY_EXISTS, msg);
                            inPipe.Close();
                            return false;
                        }
                    case PublishingJob.PublishingOperation.DELETE:
                        {
                            try
                            {
                                File.Delete(m_job.Destination);
                            }
                            catch (Exception ex)
                            {
                                string msg = string.Format("Could not delete destination file: {0}", ex.Message);
                                if (m_job.Verbose) Console.Out.WriteLine(msg);
                                m_publishingResult.AddEvent(PublishingResult.EventType.Error, PublishingResult.EventSource.Publisher, exitCodeCollection.ErrorsAndWarnings.ENG_CANT_DELETE_OUTPUT, msg);
                                inPipe.Close();
                                return false;
                            }
                        }
                        // Reached only when the delete succeeded; a failed delete has already
                        // returned false.
                        break;
                    case PublishingJob.PublishingOperation.ADD:
                        {
                            string msg = string.Format("Adding to an existing .3D is not available - {0}", m_job.Destination);
                            if (m_job.Verbose) Console.Out.WriteLine(msg);
                            m_publishingResult.AddEvent(PublishingResult.EventType.Error, PublishingResult.EventSource.Publisher, exitCodeCollection.ErrorsAndWarnings.ENG_OUTPUT_ALREADY_EXISTS, msg);
                            inPipe.Close();
                            return false;
                        }
                }
            }

            // The source must exist before importer selection, since both the manager and the
            // auto-deploy check are keyed on its file name.
            if (!File.Exists(m_job.Source))
            {                
                string msg = string.Format("Could not find source file: {0}", m_job.Source);
                if (m_job.Verbose) Console.Out.WriteLine(msg);
                m_publishingResult.AddEvent(PublishingResult.EventType.Error, PublishingResult.EventSource.Publisher, exitCodeCollection.ErrorsAndWarnings.ENG_IMPORTFILE_NOT_FOUND, msg);
                
                inPipe.Close();
                return false;
            }
            else
            {
                WaitForSourceFileExclusiveAccess();
            }


            // select importer
            int reqImporterId = 0;
            string reqImporterName = string.Empty;
            string reqImporterBuild = string.Empty;

            // The manager sees installed importers, downloadable importers, default options and
            // the licence's optional component ids; its ErrorMessages feed the error or warning
            // text below.
            Manager mng = new Manager(m_job.ImportersInfo, m_job.AvailableImporterInfo, m_job.DefaultImporterOptions, permissionLicense.OptionalComponentIDs);


            // Guid.Empty means no installed importer matched the source file.
            Guid reqImporter = mng.SelectImporterByFilename(m_job.Source, out reqImporterId, out reqImporterName, out reqImporterBuild);

            // Auto-deploy runs only when nothing installed matched and the job enables it;
            // EnabledImporters serves as the licence map that filters candidates.
            if (reqImporter == Guid.Empty && m_job.AutoDeployEnabled)
            {
                AutodeployImporter(mng, inPipe, m_job.EnabledImporters, out reqImporterId, out reqImporterName, out reqImporterBuild, out reqImporter);
            }
            
            // Each manager message is appended on its own tab-indented line. Example: messages "A"
            // and "B" give "Error: Importer is not available:\r\n\tA\r\n\tB".
            if (reqImporter == Guid.Empty)
            {
                string errorMsg = "Error: Importer is not available";

                if (mng.ErrorMessages.Count > 0)
                {
                    errorMsg += ":";
                    foreach(string err in mng.ErrorMessages)
                    {
                        errorMsg += string.Format("\r\n\t{0}", err);
                    }
                }

                if (m_job.Verbose) Console.Error.WriteLine(errorMsg);
                m_publishingResult.AddEvent(PublishingResult.EventType.Error, PublishingResult.EventSource.Publisher, exitCodeCollection.ErrorsAndWarnings.ENG_DEFAULT_IMPORTER_NOT_FOUND, errorMsg);                
                inPipe.Close();
                return false;
            }
            else
            {
                // ok, importer has been found!
                // check errors
                if (mng.ErrorMessages.Count > 0)
                {
                    string warningMsg = "Warning: Importer is available, but has the following issues:";
                    foreach(string err in mng.ErrorMessages)
                    {
                        warningMsg += string.Format("\r\n\t{0}", err);
                    }

                    if (m_job.Verbose) Console.Error.WriteLine(warningMsg);
                    m_publishingResult.AddEvent(PublishingResult.EventType.Warning, PublishingResult.EventSource.Publisher, exitCodeCollection.ErrorsAndWarnings.ENG_DEFAULT_IMPORTER_NOT_FOUND, warningMsg);
                }

                if(m_job.Verbose) Console.Out.WriteLine(@"Selected importer: {0} Build:{1}", reqImporterName, reqImporterBuild);

                // A non-empty EnabledImporters map acts as an allow list: the importer id must be
                // present, and its floored build must not exceed MaxBuild. Example: build "7.9"
                // floors to 7, so it passes with MaxBuild 7 and fails with MaxBuild 6.
                if (m_job.EnabledImporters != null && m_job.EnabledImporters.Count > 0)
                {
                    if (!m_job.EnabledImporters.ContainsKey(reqImporterId))
                    {
                        string error = string.Format("Error: Importer {0} is available but is not allowed to work with PubCore. Perhaps, the importer is not licensed.", reqImporterName);
                        if (m_job.Verbose) Console.Error.WriteLine(error);
                        m_publishingResult.AddEvent(PublishingResult.EventType.Error, PublishingResult.EventSource.Publisher, exitCodeCollection.ErrorsAndWarnings.ENG_DEFAULT_IMPORTER_NOT_FOUND, error);
                        inPipe.Close();
                        return false;
                    }

                    float impBuild;

                    // Parsing uses the current culture's number format; a build string that does
                    // not parse skips the build limit entirely.
                    if (float.TryParse(reqImporterBuild, out impBuild))
                    {
                        impBuild = (float)Math.Floor(impBuild);

                        if (impBuild > m_job.EnabledImporters[reqImporterId].MaxBuild)
                        {
                            string error = string.Format("Error: Importer {0} is available but it is too recent and is not covered under the current maintenance (build {1} > {2}).",
                                                            reqImporterName, impBuild.ToString(), m_job.EnabledImporters[reqImporterId].MaxBuild.ToString());

                            if (m_job.Verbose) Console.Error.WriteLine(error);
                            m_publishingResult.AddEvent(PublishingResult.EventType.Error, PublishingResult.EventSource.Publisher, exitCodeCollection.ErrorsAndWarnings.ENG_DEFAULT_IMPORTER_NOT_FOUND, error);
                            inPipe.Close();
                            return false;
                        }
                    }
                    

                }

                // A non-empty DisabledImporters map acts as a deny list: a listed id is rejected
                // even when it passed the allow list above.
                if (m_job.DisabledImporters != null && m_job.DisabledImporters.Count > 0)
                {
                    if (m_job.DisabledImporters.ContainsKey(reqImporterId))
                    {
                        string error = string.Format("Error: Importer {0} is available but is not allowed to work with PubCore. Perhaps, the importer is not licensed.", reqImporterName);
                        if (m_job.Verbose) Console.Error.WriteLine(error);
                        m_publishingResult.AddEvent(PublishingResult.EventType.Error, PublishingResult.EventSource.Publisher, exitCodeCollection.ErrorsAndWarnings.ENG_DEFAULT_IMPORTER_NOT_FOUND, error);
                        inPipe.Close();
                        return false;
                    }

                }

                // import importer maintenance control

                if (!permissionLicense.CheckImporterMaintenance(reqImporter, reqImporterBuild))
                {
                    string error = string.Format("Error: Importer {0} is available but its maintenance date has expired. A new license is required to use this component.", reqImporterName);
                    if (m_job.Verbose) Console.Error.WriteLine(error);
                    m_publishingResult.AddEvent(PublishingResult.EventType.Error, PublishingResult.EventSource.Publisher, exitCodeCollection.ErrorsAndWarnings.ENG_DEFAULT_IMPORTER_NOT_FOUND, error);
                    inPipe.Close();
                    return false;
                }

                // at this point everything is checked: user settings and licensing.

                // set user slected import clsid
                m_convThread.SetImporterClsid(reqImporter, reqImporterName, reqImporterBuild);

                // set importer's options
                m_convThread.AddPublishingOptions(mng.GetDefaultOptions(reqImporter));

                // override setting with user values
                m_convThread.AddPublishingOptions(m_job.PublishingOptions);

                // overrid with internal values
                m_convThread.AddPublishingOption("pipeout", m_job.PipeOutName);
                // AddPublishingOption(s) replace an existing key, so the last call wins: importer
                // defaults, then job options, then the pipe names. A job option named pipeout or
                // pipein is therefore always overwritten with the job's own pipe names.
                m_convThread.AddPublishingOption("pipein", m_job.PipeInName);

                // Stays true when there is no time limit; it becomes false only when the timed
                // Join expires.
                bool       rc = true;

                if (m_job.Verbose) Console.Out.WriteLine("PubCore Publishing: Start...");

                // Query a temporary file path
                // getting the temp folder to ensure there is no conflict with another publishing session
                string tempFile = SystemTemporaryResources.GenerateTempFullFileName;
                // m_CENTROWorkingFolder /pubcore_{45...-f8...-g5g4...-dh3f}

                string workingFolder = Path.Combine(Path.GetDirectoryName(tempFile),
                                                    m_CENTROWorkingFolder,
                                                    string.Format("pubcore_{0}", Path.GetFileNameWithoutExtension(tempFile)));
                // The working folder is "<temp dir>\<m_CENTROWorkingFolder>\pubcore_<temp file
                // name without extension>". Example: temp file "C:\Temp\tmp1A2.tmp" gives
                // "C:\Temp\<m_CENTROWorkingFolder>\pubcore_tmp1A2"; CreateDirectory also creates
                // the intermediate folder.
                Directory.CreateDirectory(workingFolder);

                // A sibling "<workingFolder>.needDelete" file is held open with FileShare.None for
                // the whole conversion and released when the using block ends.
                string workingFolderAnchor = string.Format("{0}.needDelete", workingFolder);

                CleaningUp cleanup = new CleaningUp(workingFolder, m_CENTROWorkingFolder);

                using (FileStream fs = File.Open(workingFolderAnchor, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) // open anchor for opened tempfolder
                {
                    // for jobs memory control: work by thread monitoring method
                    m_convThreadHandle.Start(workingFolder);
                    // Both threads receive the working folder: the converter uses it as the host's
                    // temp folder, and the watcher deletes it if it has to abort.
                    m_abortThreadHandle.Start(workingFolder);
                    // two waitings: finish or timeout
                    if (m_job.TimeLimit.TotalSeconds > 0)
                    {
                        // The limit is converted to whole milliseconds for Join. Example: a 90 s
                        // limit waits up to 90000 ms; true means the converter finished in time.
                        rc = m_convThreadHandle.Join((int)m_job.TimeLimit.TotalMilliseconds);

                        if (!rc)
                        {
                            // Working thread aborted by timeout
                            const string timeoutMessage = "Conversion process has been aborted by time out job limit";
                            // The limit in seconds is formatted with the result's culture and
                            // attached to the warning as a <limit> element.
                            string timeoutLimit = string.Format("<limit>{0}</limit>", m_job.TimeLimit.TotalSeconds.ToString(m_publishingResult.Culture.NumberFormat));

                            m_publishingResult.AddEvent(PublishingResult.EventType.Warning, PublishingResult.EventSource.Limits, 
                                                        exitCodeCollection.ErrorsAndWarnings.ENG_TIME_LIMIT_EXCEEDED, timeoutMessage, timeoutLimit);

                            // Setting the timeout event wakes the watcher, which suspends the
                            // conversion thread, reports and terminates the process; the unbounded
                            // Join that follows waits for that.
                            m_timeoutEvent.Set();
                            m_convThreadHandle.Join(); // wait for abort thread action
                        }
                    }
                    else
                    {
                        // Without a time limit this waits until the converter finishes; the memory
                        // event can still end the process through the watcher.
                        m_convThreadHandle.Join(); // wait for thread is finished or killed
                    }

                    // sync close thread
                    m_convThreadHandle = null;
                    GC.Collect();

                    if(m_job.Verbose) Console.Out.WriteLine("PubCore Publishing: Complete");

                    fs.Close();
                }


                // Deletion is requested unless the job is a PACKAGE and the folder still exists,
                // because for PACKAGE the host's temp folder was moved to the destination. A
                // non-empty return text becomes a warning event.
                string cleanResult = cleanup.DeleteWorkingFolders(workingFolder, (m_job.DestinationType != PublishingJob.PublishingType.PACKAGE && Directory.Exists(workingFolder)));
                if (!string.IsNullOrEmpty(cleanResult))
                {
                    m_publishingResult.AddEvent(PublishingResult.EventType.Warning, PublishingResult.EventSource.Publisher,
                                                    exitCodeCollection.ErrorsAndWarnings.ENG_CANNOT_DELETE_WORK_DIR1, cleanResult);
                    
                }

                inPipe.Close();

                // After publishingg, try to remove all available temp folders create by CENTRO
                CleaningUp.RemoveCENTROTempFolders(m_CENTROWorkingFolder);

                // Only a completed run reaches here, and the cleanup after publishing has already
                // run.
                return rc;
            }
        }

        #endregion conversion members

        #region conversion thread and abort thrad types

        /// <summary>
        /// Thread class that converts files from one formate to another.
        /// </summary>
        private class ConvertorThread
        {
            /// <summary>
            /// True from the start of ConversionEngine until its end; the three setters return
            /// false while it is true, which is why Run configures everything before starting the
            /// thread.
            /// </summary>
            private bool                   m_engineRunning = false;
            private PubCoreJob             m_job;
            private LogWriter              m_log;
            private PubCoreResult          m_res;
            /// <summary>
            /// Both host objects are created inside ConversionEngine on the conversion thread, then
            /// released and set to null before the finish event is set.
            /// </summary>
            private SFErrLib.SFResult      spResult;
            private AIAHostLib.AIAHostComp spAIAHost;
            
            private AutoResetEvent         m_converterFinishEvent;

            /// <summary>
            /// Stays Guid.Empty until SetImporterClsid is called; ImportData passes it to the host
            /// in "B" format.
            /// </summary>
            private Guid m_importerClsid = Guid.Empty;
            /// <summary>
            /// Later additions overwrite earlier values with the same key, giving the layered
            /// defaults and overrides built by Run.
            /// </summary>
            protected Dictionary<string, string> m_publishingOptions = new Dictionary<string, string>();

            //------------------------------------------------------------------------------
            //           Public methods
            //------------------------------------------------------------------------------

            public ConvertorThread(PubCoreJob job, PubCoreResult res, AutoResetEvent converterFinishEvent)
            {
                // Each thread object has its own LogWriter built from the job's log settings; the
                // watcher builds a separate one when it aborts.
                this.m_job = job;
                this.m_log = new LogWriter(job.LogSupport, job.LogPath);
                this.m_res = res;
                m_converterFinishEvent = converterFinishEvent;
            }

            /// <summary>
            /// Besides storing the CLSID, this records an info event with an importer element
            /// carrying its name, build and CLSID, so the chosen importer appears in the result.
            /// </summary>
            public bool SetImporterClsid(Guid importerClsid, string importerName, string importerBuild)
            {
                if (m_engineRunning)
                {
                    return false;
                }
                else
                {
                    m_importerClsid = importerClsid;
                    m_res.AddEvent(PublishingResult.EventType.Info, PublishingResult.EventSource.Publisher, exitCodeCollection.ErrorsAndWarnings.ENG_OK,
                                        new XElement("importer", new XAttribute("name", importerName),
                                                                 new XAttribute("build", importerBuild),
                                                                 new XAttribute("clsid", m_importerClsid.ToString())));
                    return true;
                }
            }

            /// <summary>
            /// Entries are applied in the given dictionary's enumeration order; an existing key is
            /// removed and added again, so the incoming value replaces the old one.
            /// </summary>
            public bool AddPublishingOptions(Dictionary<string, string> options)
            {
                if (m_engineRunning)
                {
                    return false;
                }
                else
                {
                    foreach (KeyValuePair<string, string> opt in options)
                    {
                        if (m_publishingOptions.ContainsKey(opt.Key))
                        {
                            m_publishingOptions.Remove(opt.Key);
                        }

                        m_publishingOptions.Add(opt.Key, opt.Value);
                    }

                    return true;
                }             
            }

            /// <summary>
            /// Same replace-on-duplicate rule as AddPublishingOptions, for a single key.
            /// </summary>
            public bool AddPublishingOption(string key, string value)
            {
                if (m_engineRunning)
                {
                    return false;
                }
                else
                {
                    if (m_publishingOptions.ContainsKey(key))
                    {
                        m_publishingOptions.Remove(key);
                    }

                    m_publishingOptions.Add(key, value);

                    return true;
                }
            }

            /// <summary>
            /// Always throws an AggregateException. When the host and result objects exist, it
            /// prefers the host's LastError (if ErrorState is set) over hrID and customDetails. It
            /// adds an SFError of type 3 to spResult so the finally block's SetResult sees it, and
            /// builds a multi-line message. Without those objects, the message is just hrID and
            /// customDetails.
            /// </summary>
            private void ThrowAIAHostError(AIAHostLib.throwType hrID, string customDetails)
            {
                if (spAIAHost != null && spResult != null)
                {
                    int errorCode = -1;
                    string title = string.Empty;
                    string description = string.Empty;
                    string errorMessage = string.Empty;

                    if (spAIAHost.ErrorState && spAIAHost.LastError != null)
                    {
                        errorCode = spAIAHost.LastError.Code;
                        title = spAIAHost.LastError.Title;
                        description = spAIAHost.LastError.Description;
                    }
                    else
                    {
                        errorCode = (int)hrID;
                        title = "Unknown Exception in PubCore.exe application";
                        description = customDetails;                    
                    }

                    // Report error message
                    SFError spError = new SFError();
                    // Title and description are stored as empty strings rather than null when
                    // missing.
                    if (spError != null)
                    {
                        spError.Type = 3; // Pellenix Error Type 
                        spError.ModuleName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
                        spError.Code = errorCode;
                        spError.Title = (String.IsNullOrEmpty(title) ? string.Empty : title);
                        spError.Description = (String.IsNullOrEmpty(description) ? string.Empty : description);

                        spResult.AddError(spError);
                    }

                    // Example: code 5, empty title, description "x" and custom "FAIL:
                    // spAIAHost.Save" give "Error Details:", then "code: 5", "title: ",
                    // "description: x" and "custom: FAIL: spAIAHost.Save", each on its own line.
                    errorMessage = "Error Details:" + Environment.NewLine + 
                                   "code: {0}" + Environment.NewLine +
                                   "title: {1}" + Environment.NewLine +
                                   "description: {2}" + Environment.NewLine +
                                   "custom: {3}";
                    errorMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture, errorMessage,
                                                 errorCode.ToString(System.Globalization.CultureInfo.CurrentCulture),
                                                 String.IsNullOrEmpty(title) ? string.Empty : title,
                                                 String.IsNullOrEmpty(description) ? string.Empty : description,
                                                 customDetails);
                    throw new System.AggregateException(errorMessage);
                }

                throw new System.AggregateException(hrID.ToString() + Environment.NewLine + "custom: " + customDetails);
            }

            /// <summary>
            /// Thread entry point; data is the working folder path from Run. The order is: result
            /// header, destination rights check (fatal), output path checks (warnings only), host
            /// setup, options, outputs, create or open the destination, import and save. Every path
            /// sets the finish event and clears m_engineRunning, so the watcher and Run are
            /// released.
            /// </summary>
            public void ConversionEngine(Object data)
            {
                m_engineRunning = true;

                // write header
                m_res.ConversionStart();

                string workingFolderOriginal = (string)data;
                string libPath = string.Empty;

                // root output directory check
                bool isOk = false;
                Exception error;
                // isOk is assigned inside the condition; a destination without access rights logs
                // the exception and adds an ENG_DESTINATION_ACCESS_DENIED error.
                if (!(isOk = FileAndDirectoryMaintenance.CheckFolderAccessRights(m_job.Destination, out error)))
                {
                    m_log.Add(string.Format("Fatal Error: Could not create destination folder{0}{1}{0}Exception : {2}",
                                                            Environment.NewLine, m_job.Destination, error));
                    
                    m_res.AddEvent(PublishingResult.EventType.Error, PublishingResult.EventSource.Publisher, exitCodeCollection.ErrorsAndWarnings.ENG_DESTINATION_ACCESS_DENIED,
                                            string.Format("Could not create destination folder{0}details{0}\tDestination : {1}{0}\tException : {2}",
                                                            Environment.NewLine, m_job.Destination, error.Message));
                }

                // The early exit mirrors the finally block: it sets the finish event so the
                // watcher wakes with success, then writes the result footer through
                // ConversionStop.
                if (!isOk)
                {
                    m_log.Add("Conversion finished.");
                    
                    m_converterFinishEvent.Set();

                    // clean up - release API objects: global and current thread level
                    spAIAHost = null;
                    spResult = null;
                    
                    m_res.ConversionStop(); // write footer

                    m_engineRunning = false;

                    return;
                }
                else
                {
                    // ok, destination is good to write

                    // then check for all out 
                    foreach (string strOutPathXML in m_job.OutputsXMLs)
                    {
                        // Each OutputsXMLs entry is an XML element whose text is an output path;
                        // empty or whitespace text is skipped, and an inaccessible path is only a
                        // warning.
                        XElement outputElement = XElement.Parse(strOutPathXML);

                        if (!string.IsNullOrWhiteSpace(outputElement.Value))
                        {
                            if (!FileAndDirectoryMaintenance.CheckFolderAccessRights(outputElement.Value, out error))
                            {
                                m_log.Add(string.Format("Warning: Could not create output by path{0}{1}{0}Exception : {2}",
                                                                        Environment.NewLine, outputElement.Value, error));

                                m_res.AddEvent(PublishingResult.EventType.Warning, PublishingResult.EventSource.Publisher, exitCodeCollection.ErrorsAndWarnings.ENG_OK,
                                                        string.Format("Could not create output {0}details{0}\tPath : {1}{0}\tException : {2}",
                                                                        Environment.NewLine, outputElement.Value, error.Message));
                            }
                        }
                    }
                }

                Exception ex = null;

                try
                {
                    m_log.Add("Initialize Converter...");

                    // The host objects are created here, on this STA thread, so that all later
                    // calls on them come from the thread that created them.
                    spResult = new SFErrLib.SFResult();
                    spAIAHost = new AIAHostLib.AIAHostComp();

                    m_log.Add("Setting temp folder: " + workingFolderOriginal);
                    // Initially the per-run working folder; PrepareForImport replaces it with the
                    // destination for PACKAGE jobs.
                    spAIAHost.TempFolder = workingFolderOriginal;

                    // The host is given the product id and application key from LicenseEval before
                    // any import work.
                    spAIAHost.ProductID = LicenseEval.AppID;
                    spAIAHost.AppKey = LicenseEval.AppKey;

                    m_log.Add("Start file converting...");

                    // The host was created just above, so this call does not take its null branch,
                    // and its return value is not used.
                    SubmitImportingOptions();

                    // Preliminary write convertion options log
                    if (m_publishingOptions != null && m_publishingOptions.Count > 0)
                    {
                        // Each option becomes one option element, and all of them are attached to
                        // a single info event. Example: two options give an array of two elements.
                        XElement[] optionElements = new XElement[m_publishingOptions.Count];

                        int i = 0;
                        foreach (KeyValuePair<string, string> opt in m_publishingOptions)
                        {
                            optionElements[i++] = new XElement("option",
                                                                new XAttribute("name", opt.Key),
                                                                new XAttribute("value", opt.Value));
                        }

                        m_res.AddEvent(PublishingResult.EventType.Info, PublishingResult.EventSource.Publisher,
                                            exitCodeCollection.ErrorsAndWarnings.ENG_OK, optionElements);
                    }
                
                    m_log.Add("Setting Importer CLSID: " + m_importerClsid.ToString("B"));
                    // "B" formatting wraps the hyphenated GUID in braces, the form the host
                    // expects here and in ImportNativeByImporter.
                    spAIAHost.ImporterCLSID = m_importerClsid.ToString("B");

                    // tell AIAHost to create all outputs
                    foreach (string strOutPath in m_job.OutputsXMLs)
                    {
                        // Each raw XML string is passed to the host unchanged, including entries
                        // whose path was found inaccessible above.
                        spAIAHost.AddOutput(strOutPath);
                    }

                    // The destination must be created or opened before ImportData imports into it
                    // and saves it.
                    PrepareForImport(workingFolderOriginal, out libPath);
                    ImportData(libPath);
                }
                catch (Exception exp)
                {
                    // The exception is captured rather than rethrown, so the thread ends normally
                    // and the failure reaches the result through SetResult.
                    m_log.Add(string.Concat("Something failed in convert...", Environment.NewLine, exp.Message));
                    
                    ex = exp;
                }
                finally
                {
                    // SetResult receives any SFError added by ThrowAIAHostError, together with the
                    // captured exception, or null when the conversion succeeded.
                    m_res.SetResult(spResult, ex);

                    m_log.Add("Conversion finished.");

                    if (spAIAHost != null)
                    {
                        // The host is aborted and its COM wrapper released with
                        // FinalReleaseComObject, which drops all of the wrapper's references at
                        // once, before the finish event is signalled.
                        spAIAHost.Abort();
                        if (Marshal.IsComObject(spAIAHost))
                            Marshal.FinalReleaseComObject(spAIAHost);
                    }
                    
                    // clean up - release API objects: global and current thread level
                    spAIAHost = null;
                    spResult = null;
                    
                    // toggle convertion finish event:
                    m_converterFinishEvent.Set();
                    
                    // Cleared last, so the option and CLSID setters remain blocked until all
                    // cleanup has run.
                    m_engineRunning = false;

                }
            }

            /// <summary>
            /// Uses the plain Import call only for the s_impTdgClsid importer, and
            /// ImportNativeByImporter with the braced CLSID otherwise. A failed import throws
            /// through ThrowAIAHostError, so Save runs only after a successful import.
            /// </summary>
            private void ImportData(string workingFolder)
            {
                m_log.Add("Importing ...");
                m_log.Add(m_job.Source);

                bool success = false;
                if (m_importerClsid == s_impTdgClsid)
                {
                    success = spAIAHost.Import(m_job.Source);
                }
                else
                {
                    success = spAIAHost.ImportNativeByImporter(m_job.Source, m_importerClsid.ToString("B"));
                }

                if (!success)
                {
                    AIAHostLib.ISFError isfErr = spAIAHost.LastError;
                    // When the host reports no LastError, a generic message is used; otherwise its
                    // title and description are included.
                    string errMsg = isfErr == null ? "Fatal Error: Import failed" : string.Format("Fatal Error: Import failed - {0} - {1}", isfErr.Title, isfErr.Description);
                    
                    m_log.Add(errMsg);
                    ThrowAIAHostError(AIAHostLib.throwType.E_PUBCORE_IMPORT_ERROR, errMsg);
                }

                m_log.Add("Saving .3D file...");
                success = spAIAHost.Save();
                if (!success)
                {
                    string errMsg = "FAIL: spAIAHost.Save";
                    m_log.Add(errMsg);
                    ThrowAIAHostError(AIAHostLib.throwType.E_PUBCORE_SAVE_ERROR, errMsg);
                }
            }

            /// <summary>
            /// Passes each stored option to the host in dictionary order; returns false only when
            /// the host has not been created.
            /// </summary>
            private bool SubmitImportingOptions()
            {
                if (spAIAHost == null)
                {
                    return false;
                }
                else
                {
                    // Use the default options, as the user argument could be not correct
                    foreach (KeyValuePair<string, string> pair in m_publishingOptions)
                    {
                        spAIAHost.SetImportProperty(pair.Key, pair.Value);
                    }

                    return true;
                }
            }

            /// <summary>
            /// OUT_3D opens an existing destination file or creates a new one. PACKAGE creates the
            /// destination folder if needed, makes it the host's temp folder and returns it through
            /// workingFolder. Any other type does nothing and returns the original working folder.
            /// A failed open or create throws through ThrowAIAHostError.
            /// </summary>
            private void PrepareForImport(string workingFolderOriginal, out string workingFolder)
            {
                workingFolder = workingFolderOriginal;
                bool success = false;
                switch (m_job.DestinationType)
                {
                    case PublishingJob.PublishingType.OUT_3D:
                        success = false;
                        if (File.Exists(m_job.Destination))
                        {
                            m_log.Add("spAIAHost.Open:" + m_job.Destination);
                            success = spAIAHost.Open(m_job.Destination);
                            if (!success)
                            {
                                string errMsg = "FAIL: spAIAHost.Open";
                                m_log.Add(errMsg);
                                ThrowAIAHostError(AIAHostLib.throwType.E_PUBCORE_FILEOPEN_ERROR, errMsg);

                                return;
                            }
                        }
                        else
                        {
                            m_log.Add("spAIAHost.Create: " + m_job.Destination);
                            success = spAIAHost.Create(m_job.Destination);
                            if (!success)
                            {
                                string errMsg = "FAIL: spAIAHost.Create";
                                m_log.Add(errMsg);
                                ThrowAIAHostError(AIAHostLib.throwType.E_PUBCORE_FILEOPEN_ERROR, errMsg);

                                return;
                            }
                        }
                        break;
                    case PublishingJob.PublishingType.PACKAGE:
                        
                        if (!Directory.Exists(m_job.Destination))
                        {
                            m_log.Add("WARNING: destination folder is not exist");
                            m_log.Add("Create destination folder: " + m_job.Destination);
                            Directory.CreateDirectory(m_job.Destination);
                        }

                        // For PACKAGE the working files live in the destination itself, which is
                        // why Run and the watcher do not delete the temp working folder the same
                        // way for this type.
                        workingFolder = m_job.Destination;
                        spAIAHost.TempFolder = workingFolder;
                        m_log.Add("spAIAHost.Create: " + m_job.Destination);
                        success = spAIAHost.Create(m_job.Destination);
                        if (!success)
                        {
                            string errMsg = "FAIL: spAIAHost.Create";
                            m_log.Add(errMsg);
                            ThrowAIAHostError(AIAHostLib.throwType.E_PUBCORE_FILEOPEN_ERROR, errMsg);

                            return;
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Thread class to abort the conversion thread in case of a timeout or memory exceeded 
        /// </summary>
        private class AbortWithLimitThread
        {
            /// <summary>
            /// The enum values double as indexes into the event array and as the index returned by
            /// WaitAny: success 0, timeout 1, memory 2.
            /// </summary>
            public enum WaitType { success, timeout, memory };

            private PubCoreJob m_job;
            private PubCoreResult m_publishingResult;

            private Thread m_conversionThread;
            private AutoResetEvent[] m_convertorEvents;

            public AbortWithLimitThread(PubCoreJob job, PubCoreResult publishingResult, Thread conversionThread, AutoResetEvent converterEvent, AutoResetEvent timeoutEvent, AutoResetEvent memoryEvent)
            {
                m_job = job;
                m_publishingResult = publishingResult;

                m_conversionThread = conversionThread;

                // The array order must match WaitType. WaitAny returns the lowest signalled index,
                // so if finish and timeout are both set, success wins and nothing is aborted.
                m_convertorEvents = new AutoResetEvent[3];
                m_convertorEvents[(int)AbortWithLimitThread.WaitType.success] = converterEvent;
                m_convertorEvents[(int)AbortWithLimitThread.WaitType.timeout] = timeoutEvent;
                
                m_convertorEvents[(int)AbortWithLimitThread.WaitType.memory] = memoryEvent;
            }

            /// <summary>
            /// Waits once on the three events. On success it simply returns. On timeout or memory
            /// it suspends the conversion thread, deletes the working folder (except for PACKAGE,
            /// an empty path or a missing folder), logs the STOP reason, reports the result as
            /// UTF-16, sets exit code -1 and kills its own process. Run's pending Join and cleanup
            /// therefore never complete.
            /// </summary>
            public void AbortConversionEngine(Object data)
            {
                string tempWorkingFolder = (string)data;

                WaitType result = (WaitType)WaitHandle.WaitAny(m_convertorEvents);

                if (result == WaitType.timeout || result == WaitType.memory)
                {
                    // The conversion thread is suspended first so that it stops using the working
                    // folder before the folder is deleted.
                    m_conversionThread.Suspend();
                    string abortMessage = string.Format("conversion thread has been killed with {0} limit reason", result == WaitType.timeout ? "timeout" : "memory");
                    if (m_job.Verbose) Console.Out.WriteLine("PubCore Publishing: conversion thread has been killed with ");

                    try
                    {
                        if (m_job.DestinationType != PublishingJob.PublishingType.PACKAGE && !tempWorkingFolder.Equals(string.Empty) && Directory.Exists(tempWorkingFolder))
                        {
                            Directory.Delete(tempWorkingFolder, true);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed delete only adds a warning, so the report and termination still
                        // happen.
                        m_publishingResult.AddEvent(PublishingResult.EventType.Warning, PublishingResult.EventSource.Publisher,
                                                    exitCodeCollection.ErrorsAndWarnings.ENG_CANNOT_DELETE_WORK_DIR1,
                                                    string.Format("Could not delete temporary folder {0} because exception: {1}", tempWorkingFolder, e.Message));
                    }

                    LogWriter log = new LogWriter(m_job.LogSupport, m_job.LogPath);
                    log.Add("STOP: " + abortMessage);
                    log.EndBlock();

                    // The result is reported here because nothing runs after Kill: Run never
                    // reaches its own reporting or cleanup.
                    m_publishingResult.Report(m_job.Verbose, "utf-16");

                    System.Environment.ExitCode = -1;
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                }
            }
        }


        #endregion conversion thread type
    }
}
