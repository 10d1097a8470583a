/*
 * Builds a publishing job from a command-line argument array plus configuration settings, then
 * prepares the importer data the job relies on. The constructor reads SMTP and update settings
 * from the application configuration first and then walks the arguments with one shared index that
 * each switch case advances, so arguments override configuration. It then overlays per-context
 * settings from a per-user XML file, opens the output pipe if one is named, and loads an optional
 * job description. After that it loads importer info, which may refresh a cached
 * available-importers file by download with a backup and fallback copy, and finally checks the
 * destination and result paths. Most failures are recorded as result events and by clearing the
 * inherited validity flag rather than thrown, so callers should inspect validity after
 * construction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;

using pellenix.licensing;
using pellenix.system;
using pellenix.publisher.system;
using System.Configuration;

namespace pellenix.publisher.core
{
    /// <summary>
    /// A publishing job configured entirely in its constructor; the fields declared here hold
    /// context, pipe and importer-file state that the private loaders below read and update in
    /// sequence.
    /// </summary>
    public class PubCoreJob : PublishingJob
    {
        #region public members
        /// <summary>
        /// Set only by -pipein and empty when that flag is absent; the constructor copies it into
        /// the publishing options under the key "pipein".
        /// </summary>
        public string PipeInName
        {
            get { return m_pipeNameIn; }
        }

        /// <summary>
        /// Set only by -pipeout; when non-empty the constructor also builds the out-pipe sender
        /// from this name.
        /// </summary>
        public string PipeOutName
        {
            get { return m_pipeNameOut; }
        }

        /// <summary>
        /// Derives the license file name. An explicit -license value wins, e.g. "-license foo"
        /// gives "foo.al". Without it, a context set by -app gives the fixed prefix followed by the
        /// context name, e.g. "-app Foo" gives the prefix plus "Foo.al". A context name taken only
        /// from configuration does not count, because m_isContextOverridden is set only by -app, so
        /// that case returns an empty string.
        /// </summary>
        public string CustomLicenseName
        {
            get
            {
                if (string.IsNullOrEmpty(m_customLicenseName) && m_isContextOverridden)
                {
                    return string.Format("PubCore{0}.al", m_contextApplicationName);
                }
                else if (!string.IsNullOrEmpty(m_customLicenseName))
                {
                    return string.Format("{0}.al", m_customLicenseName);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Read from the SMTPServerPassword app setting and null when that key is missing. It stays
        /// empty when SMTPServerPort is missing or not numeric, because int.Parse throws before
        /// this setting is read.
        /// </summary>
        public string SMTPServerPassword
        {
            get { return m_smtpPwd; }
        }

        /// <summary>
        /// Starts as a document holding only a UTF-8 declaration; GetDefaultImporterOptions
        /// replaces it with the loaded options file or adds an empty root element to it.
        /// </summary>
        public XDocument DefaultImporterOptions
        {
            get
            {
                return m_defaultImporterOptions;
            }
        }
        #endregion

        #region protected members
        /// <summary>
        /// Becomes true only when -app appears on the command line, even if that flag has no value
        /// after it.
        /// </summary>
        protected bool m_isContextOverridden = false;
        /// <summary>
        /// Exists only when -pipeout was given; every send in this class first checks it for null,
        /// so progress reporting is optional.
        /// </summary>
        protected ClientPipeSender m_pipeOut;
        protected XDocument m_defaultImporterOptions = new XDocument(new XDeclaration("1.0", "UTF-8", null));
        /// <summary>
        /// Cleared by -nolicenseintegritycheck and only exposed through CheckLicenseIntegrity;
        /// nothing in this class reads it otherwise.
        /// </summary>
        protected bool m_checkLicenseIntegrity = true;
        protected string m_smtpPwd = string.Empty;

        /// <summary>
        /// Full path of the cached available-importers XML; it is recomputed from the context name
        /// and version each time LoadAndValidateImporterInfo runs.
        /// </summary>
        protected string m_availableImporterFile = string.Empty;
        /// <summary>
        /// URL template whose first placeholder receives the context name joined with its version
        /// and whose second receives the role.
        /// </summary>
        protected string m_availableImporterInfoUrlSchema = "http://updates.vendor.example/importers/latest/{0}?role={1}&format=xml";
        protected string m_availableImporterInfoUrl = string.Empty;
        /// <summary>
        /// Age limit in days for the cached available-importers file; a value of zero or less makes
        /// DownloadAvailableImporterInfo return false without downloading.
        /// </summary>
        protected Int32 m_availableImporterUpdateInterval = 7;
        /// <summary>
        /// The context name and version are always used concatenated: in the per-user settings
        /// folder and element name, in the download URL and in the cached file name.
        /// </summary>
        protected string m_contextApplicationName = string.Empty;
        protected string m_contextApplicationVersion = string.Empty;
        protected string m_applicationDataFolder;
        protected string m_importersInfoFilename;
        protected string m_importerDefaultOptionsFilename;
        protected string m_hostApplicationConfigFilename;
        /// <summary>
        /// Sent as the role query value in the download URL; it comes from the Role setting or
        /// -approle.
        /// </summary>
        protected string m_role = "release";
        protected string m_customLicenseName = string.Empty;
        protected string m_pipeNameIn = string.Empty;
        protected string m_pipeNameOut = string.Empty;
        #endregion

        /// <summary>
        /// Order matters: configuration is read before the argument loop so flags override it,
        /// context settings are read after the loop so -app and -appversion pick the file, and the
        /// out-pipe sender must exist before the job description is loaded so that progress message
        /// can be sent.
        /// </summary>
        public PubCoreJob(string[] args)
        {
            Int32 argIdx = 0;
            string applicationName = ApplicationInfo.GetAppName(Assembly.GetExecutingAssembly());
            string binFolder = ApplicationInfo.GetApplicationFolder(Assembly.GetExecutingAssembly());
            // The installed importer list defaults to the binary folder, while the options and
            // cached files live in the per-user application data folder.
            m_applicationDataFolder = ApplicationInfo.GetApplicationDataFolder(Assembly.GetExecutingAssembly(), string.Empty);
            m_importersInfoFilename = Path.Combine(binFolder, applicationName + ".importers");
            // Only a default; GetDefaultImporterOptions later rebuilds this path with the context
            // name included.
            m_importerDefaultOptionsFilename = Path.Combine(m_applicationDataFolder, applicationName + ".options");

            try
            {
                // A missing or non-numeric SMTPServerPort makes int.Parse throw, which leaves the
                // server name assigned but the password still empty; only an error event is
                // recorded.
                m_smtpServerName = ConfigurationManager.AppSettings["SMTPServerName"];
                m_smtpPortNumber = int.Parse(ConfigurationManager.AppSettings["SMTPServerPort"]);
                m_smtpPwd = ConfigurationManager.AppSettings["SMTPServerPassword"];
            }
            catch (Exception)
            {
                AddResEvent(PublishingResult.EventType.ERROR, PublishingResult.ErrorsAndWarnings.E_NO_ERROR, "Could not read SMTP info from configuration file. Sending email has been disabled");
            }

            try
            {
                m_contextApplicationName = ConfigurationManager.AppSettings["ContextAppName"] ?? string.Empty;
                m_contextApplicationVersion = ConfigurationManager.AppSettings["ContextAppVersion"] ?? ApplicationInfo.GetVersion(Assembly.GetExecutingAssembly()).Replace(".", "");
                m_role = ConfigurationManager.AppSettings["Role"] ?? "release";
                // TryParse writes zero into the field when it fails, so the field has to be set
                // back to 7 days here.
                if (!int.TryParse(ConfigurationManager.AppSettings["UpdateDayInterval"], out m_availableImporterUpdateInterval))
                {
                    m_availableImporterUpdateInterval = 7;
                }
            }
            catch (Exception ex)
            {
                AddResEvent(PublishingResult.EventType.ERROR, PublishingResult.ErrorsAndWarnings.E_NO_ERROR, string.Format("Could not read Update info from configuration file. Automatic importer update has been disabled. {0}", ex.Message));
            }

            // Credentials start with a default signature; -clientid, -signature and -timestamp
            // overwrite their parts.
            m_clientCredentials = new Credentials();
            m_clientCredentials.Signature = "signature";
            // Every case must advance argIdx by at least one or the loop never ends; flags that
            // take a value advance it twice. For example ["-source","a","-v"] reads "a" at index
            // 1, jumps to 2, and -v moves to 3, which ends the loop.
            while (argIdx < args.Length)
            {
                // Flags match case-insensitively, so "-SOURCE" and "-source" are the same.
                switch (args[argIdx].ToLowerInvariant())
                {
                    case "-source":
                        {
                            argIdx++;
                            // When the flag is the last argument, ReadParameterValue returns the
                            // current value and argIdx moves past the end, which ends the loop.
                            m_sourcePath = ReadParameterValue(args, argIdx++, m_sourcePath);
                        }
                        break;
                    case "-dest":
                        {
                            argIdx++;
                            m_destPath = ReadParameterValue(args, argIdx++, m_destPath);
                        }
                        break;
                    case "-timelimit":
                        {
                            argIdx++;
                            // The value is in seconds, e.g. "90" becomes 1 minute 30 seconds. A
                            // missing value makes the array access throw after argIdx has already
                            // moved past the end, so the loop ends after the warning; a
                            // non-numeric value keeps the previous limit.
                            try
                            {
                                String maxtime = args[argIdx++];
                                m_maxTime = TimeSpan.FromSeconds(double.Parse(maxtime));
                            }
                            catch (Exception ex)
                            {
                                AddResEvent(PublishingResult.EventType.WARNING, PublishingResult.ErrorsAndWarnings.E_INVALID_ARGS, string.Format("The time limit could not be read and is ignored. {0}", ex.Message));
                            }
                        }
                        break;
                    case "-memlimit":
                        {
                            argIdx++;
                            try
                            {
                                String maxMem = args[argIdx++];
                                // The value must be an integer; otherwise a warning is recorded
                                // and the previous limit is kept.
                                m_maxMem = Int32.Parse(maxMem);
                            }
                            catch (Exception ex)
                            {
                                AddResEvent(PublishingResult.EventType.WARNING, PublishingResult.ErrorsAndWarnings.E_INVALID_ARGS, string.Format("The memory limit could not be read and is ignored. {0}", ex.Message));
                            }
                        }
                        break;
                    case "-nolicenseintegritycheck":
                        {
                            m_checkLicenseIntegrity = false;
                            argIdx++;
                        }
                        break;
                    case "-impinfo":
                        {
                            argIdx++;
                            m_importersInfoFilename = ReadParameterValue(args, argIdx++, m_importersInfoFilename);
                        }
                        break;
                    case "-pipein":
                        {
                            argIdx++;
                            m_pipeNameIn = ReadParameterValue(args, argIdx++, m_pipeNameIn);
                        }
                        break;
                    case "-pipeout":
                        {
                            argIdx++;
                            m_pipeNameOut = ReadParameterValue(args, argIdx++, m_pipeNameOut);
                        }
                        break;
                    case "-noautodeploy":
                        {
                            m_autoDeploy = false;
                            argIdx++;
                        }
                        break;
                    case "-clientid":
                        {
                            // An invalid GUID is ignored without any event, but its token is still
                            // consumed.
                            Guid appId = Guid.Empty;
                            argIdx++;
                            if (Guid.TryParse(ReadParameterValue(args, argIdx++, null), out appId))
                            {
                                m_clientCredentials.AppID = appId;
                            }
                        }
                        break;
                    case "-signature":
                        {
                            argIdx++;
                            m_clientCredentials.Signature = ReadParameterValue(args, argIdx++, m_clientCredentials.Signature);
                        }
                        break;
                    case "-timestamp":
                        {
                            long ts = -1;
                            argIdx++;
                            // A non-numeric timestamp is ignored without any event, but its token
                            // is still consumed.
                            if (long.TryParse(ReadParameterValue(args, argIdx++, null), out ts))
                            {
                                m_clientCredentials.Timestamp = ts;
                            }
                        }
                        break;
                    case "-log":
                        {
                            // Log support is turned on even when no path follows; ReadLogParameter
                            // decides whether the next token is consumed.
                            m_logSupport = true;
                            argIdx = ReadLogParameter(args, argIdx);
                        }
                        break;
                    case "-res":
                        {
                            // ReadResultParameter and ReadJobParameter both return the index of
                            // the next flag to process.
                            argIdx = ReadResultParameter(args, argIdx);
                        }
                        break;
                    case "-job":
                        {
                            argIdx = ReadJobParameter(args, argIdx);
                        }
                        break;
                    case "-v":
                        {
                            m_verbose = true;
                            argIdx++;
                        }
                        break;
                    case "-t":
                        {
                            m_testOnly = true;
                            argIdx++;
                        }
                        break;
                    case "-resculture":
                        {
                            argIdx++;
                            ResultCulture culture;
                            // Enum.TryParse is case-sensitive in this overload and also accepts
                            // numeric strings; unparsable values leave the culture unchanged.
                            if (Enum.TryParse<ResultCulture>(ReadParameterValue(args, argIdx++, null), out culture))
                            {
                                m_resultCulture = culture;
                            }
                        }
                        break;
                    case "-license":
                        {
                            argIdx++;
                            m_customLicenseName = ReadParameterValue(args, argIdx++, m_customLicenseName);
                        }
                        break;
                    case "-app":
                        {
                            //Reset the context paramaters
                            argIdx++;
                            // Marks the context as overridden even when the value is missing, in
                            // which case the configured name is kept; this changes
                            // CustomLicenseName.
                            m_contextApplicationName = ReadParameterValue(args, argIdx++, m_contextApplicationName);
                            m_isContextOverridden = true;
                        }
                        break;
                    case "-appversion":
                        {
                            argIdx++;
                            m_contextApplicationVersion = ReadParameterValue(args, argIdx++, m_contextApplicationVersion);
                        }
                        break;
                    case "-approle":
                        {
                            argIdx++;
                            m_role = ReadParameterValue(args, argIdx++, m_role);
                        }
                        break;
                    default:
                        {
                            // Only one token is skipped, so "-foo bar" records two separate
                            // unrecognized-argument events.
                            this.AddResEvent(PublishingResult.EventType.ERROR, PublishingResult.ErrorsAndWarnings.E_NO_ERROR, string.Format("Unrecognized argument {0} is ignored", args[argIdx]));
                            argIdx++;
                        }
                        break;
                }
            }

            // Must follow the loop so that -app and -appversion select which per-user settings
            // file is read.
            ReadContextAppSettings();
            
            
            if (!string.IsNullOrEmpty(m_pipeNameIn))
            {
                // Both pipe names are passed on through the publishing options for later stages of
                // the job.
                m_publishingOptions.Add("pipein", m_pipeNameIn);
            }
            if (!string.IsNullOrEmpty(m_pipeNameOut))
            {
                m_publishingOptions.Add("pipeout", m_pipeNameOut);
                // Created before LoadAndParseJobDescription runs so its "Begin importing" progress
                // message can be sent.
                m_pipeOut = new ClientPipeSender(this.PipeOutName);
            }
            XDocument jobDoc = LoadAndParseJobDescription(applicationName);
            // With no job document, validity is recomputed from -source and -dest alone, and both
            // must be non-empty.
            if (jobDoc == null)
            {
                m_isValid = !m_sourcePath.Equals(string.Empty) && !m_destPath.Equals(string.Empty);
                if (!m_isValid)
                {
                    string errMsg = string.Format("{1} Error - The Publishing Job is Not Valid.{0}both [-source] and [-dest] command line arguments must be defined for valid job", Environment.NewLine, applicationName);
                    m_lastErrMsg = errMsg;
                    AddResEvent(PublishingResult.EventType.FATALERROR, PublishingResult.ErrorsAndWarnings.E_INVALID_ARGS, errMsg);
                    return;
                }
            }
            // An unreadable installed importer list or default options file ends construction
            // before the path checks.
            if (!LoadAndValidateImporterInfo(applicationName))
            {
                return;
            }
            // Its return value is not used; it reports failures through m_isValid, m_lastErrMsg
            // and result events.
            CheckPaths();
            // Keeps the output name distinct from the input when both paths are equal, e.g.
            // "a.step" becomes "a.step.3D"; the extension test is case-sensitive, so ".3d" still
            // gets the suffix.
            if (m_isValid && m_destPath.Equals(m_sourcePath) && !Path.GetExtension(m_destPath).Equals(".3D"))
            {
                m_destPath += ".3D";
            }
        }

        /// <summary>
        /// Reads per-context overrides from an XML file under the user's local application data, in
        /// a fixed vendor folder and a subfolder named after the context name plus version. The
        /// root element must carry that same combined name and contain a child element named after
        /// the class prefix, which holds CheckForUpdates (days) and EnableAutoDeploy (true or
        /// false). Any element that is missing is skipped.
        /// </summary>
        private void ReadContextAppSettings()
        {
            // Tries to find the application context information
            if (string.IsNullOrEmpty(m_contextApplicationName))
            {
                return;
            }
            // Stored even when the file does not exist; nothing further happens in that case.
            m_hostApplicationConfigFilename = Path.Combine(
                                                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                            @"Pellenix",
                                                            m_contextApplicationName + m_contextApplicationVersion,
                                                            "PubCore.xml"
                                                            );
            if (File.Exists(m_hostApplicationConfigFilename))
            {
                XDocument config;
                try
                {
                    // A parse failure is recorded and the values from configuration and arguments
                    // remain in force.
                    config = XDocument.Load(m_hostApplicationConfigFilename);
                }
                catch (Exception ex)
                {
                    AddResEvent(PublishingResult.EventType.ERROR, PublishingResult.ErrorsAndWarnings.E_NO_ERROR, string.Format("Could not read the context application settings {0}. {1}", m_hostApplicationConfigFilename, ex.Message));
                    return;
                }
                // Element on a document returns the root only when its name matches, so a root
                // with any other name leaves every setting untouched.
                XElement appElement = config.Element(m_contextApplicationName + m_contextApplicationVersion);
                {
                    if (appElement != null)
                    {
                        XElement pubCoreElement = appElement.Element("PubCore");
                        if (pubCoreElement != null)
                        {
                            //Self Upgrading settings
                            XElement autoUpgradeElement = pubCoreElement.Element("CheckForUpdates");
                            if (autoUpgradeElement != null)
                            {
                                int updateInterval;
                                if (int.TryParse(autoUpgradeElement.Value, out updateInterval))
                                {
                                    // Overrides UpdateDayInterval from configuration; zero or less
                                    // later disables the download.
                                    m_availableImporterUpdateInterval = updateInterval;
                                }
                            }
                            XElement autoDeployElement = pubCoreElement.Element("EnableAutoDeploy");
                            if (autoDeployElement != null)
                            {
                                bool autoDeploy;
                                if (bool.TryParse(autoDeployElement.Value, out autoDeploy))
                                {
                                    // Combined with AND, so this file can only switch auto-deploy
                                    // off: -noautodeploy together with "true" here still gives
                                    // false.
                                    m_autoDeploy = m_autoDeploy && autoDeploy;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the whole importer load again with the current context fields, including the age
        /// check, a possible download and the default options, and returns its result.
        /// </summary>
        public bool ReloadAndValidateImporterInfo()
        {
            string applicationName = ApplicationInfo.GetAppName(Assembly.GetExecutingAssembly());
            return LoadAndValidateImporterInfo(applicationName);
        }

        /// <summary>
        /// Collects the root importer element of every *.ImporterInfo file in the folder, ignoring
        /// subfolders, into one importers document and saves it. A file that fails to load only
        /// overwrites m_lastErrMsg, so just the last failure is kept and the method still returns
        /// true; an exception from Save propagates to the caller.
        /// </summary>
        private bool MergeImporterInfoFiles(string importersInfoFolder, string destinationImporterMergedFile)
        {
            XNamespace xnsImporters = "http://www.pellenix.com/namespaces/importers";
            DirectoryInfo dirInfo = new DirectoryInfo(importersInfoFolder);
            IEnumerable<FileInfo> eiFiles = dirInfo.EnumerateFiles("*.ImporterInfo", SearchOption.TopDirectoryOnly);
            XDocument importersDoc = new XDocument();
            // Declares the prefix "ai" for the namespace so the saved document writes element
            // names with that prefix.
            importersDoc.Add(new XElement(xnsImporters + "importers", new XAttribute(XNamespace.Xmlns + "ai", "http://www.pellenix.com/namespaces/importers")));
            XElement importersElt = importersDoc.Element(xnsImporters + "importers");
            foreach (FileInfo file in eiFiles)
            {
                try
                {

                    XDocument importerInfoDoc = XDocument.Load(file.FullName);
                    // Files whose root is not an importer element in this namespace are skipped
                    // silently.
                    XElement importerElt = importerInfoDoc.Element(xnsImporters + "importer");
                    if (importerElt != null)
                    {
                        // The element still belongs to its loaded document, so LINQ to XML adds a
                        // clone of it.
                        importersElt.Add(importerElt);
                    }
                }
                catch (Exception ex)
                {
                    m_lastErrMsg = ex.Message;
                }
            }

            importersDoc.Save(destinationImporterMergedFile);
            return true;
        }

        /// <summary>
        /// Has the shape of an asynchronous-completion handler. On cancellation it only reports and
        /// pauses. Otherwise it creates an empty file (and its folder) when none exists, or stamps
        /// the existing file with the current time so the age check in LoadAndValidateImporterInfo
        /// treats it as fresh.
        /// </summary>
        protected void DownloadInfoComplete(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                if (m_pipeOut != null)
                {
                    m_pipeOut.Send(CoreMessageType.Progress, 
                                    CoreMessageVerbs.Done,
                                    "Download Cancelled. ");
                }
                Thread.Sleep(1300);
                if (Verbose)
                {
                    Console.Out.WriteLine("done.");
                }
                return;
            }
            try
            {
                try
                {
                    if (!File.Exists(m_availableImporterFile))
                    {
                        //Checks if the directory exsists. If not, create it.
                        if (!Directory.Exists(Path.GetDirectoryName(m_availableImporterFile)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(m_availableImporterFile));
                        }
                        // File.Create returns an open stream, which is closed at once to release
                        // the handle. The empty file has length zero, so the next
                        // LoadAndValidateImporterInfo asks for a download again.
                        File.Create(m_availableImporterFile).Close();
                        if (m_pipeOut != null)
                        {
                            m_pipeOut.Send(CoreMessageType.Progress,
                                                CoreMessageVerbs.Done,
                                                "There was no available importer info data available.");
                        }
                    }
                    else
                    {
                        // Resets the file's age used by the update-interval check.
                        File.SetLastWriteTime(m_availableImporterFile, System.DateTime.Now);
                        if (m_pipeOut != null)
                        {
                            m_pipeOut.Send(CoreMessageType.Progress,
                                                CoreMessageVerbs.Done,
                                                "Download complete. ");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The full exception text goes to standard error and the result event, while
                    // the pipe receives only the short message.
                    string errMsg = string.Format("Could not update the available importers file: {0}. Exception occurs: {1}", m_availableImporterFile, ex);
                    if (m_pipeOut != null)
                    {
                        m_pipeOut.Send(CoreMessageType.Progress, 
                                        CoreMessageVerbs.Done, 
                                        string.Format("Could not update the available importers file: {0}", m_availableImporterFile));
                    }
                    Console.Error.WriteLine(errMsg);
                    AddResEvent(PublishingResult.EventType.ERROR, PublishingResult.ErrorsAndWarnings.E_NO_ERROR, errMsg);
                }
            }
            finally
            {
                //This prevents a thread abort error to be reported when attempting to write the message on the Collector's pipe
                Thread.Sleep(300);
                if (Verbose)
                {
                    Console.Out.WriteLine("done.");
                }
            }
        }

        /// <summary>
        /// Returns false without any network access when the interval is zero or less or no context
        /// name is set. Otherwise it fills the URL template, blocks until the downloader completes,
        /// and returns the downloader's success flag; attempt appears only in the progress message.
        /// </summary>
        protected bool DownloadAvailableImporterInfo(int attempt)
        {
            bool success = false;
            if (m_availableImporterUpdateInterval <= 0 || string.IsNullOrEmpty(m_contextApplicationName))
            {
                return false;
            }
            // For example, name "Foo", version "12" and role "release" put "Foo12" and "release"
            // into the template.
            m_availableImporterInfoUrl = string.Format(m_availableImporterInfoUrlSchema, m_contextApplicationName + m_contextApplicationVersion, m_role);
            if (Verbose)
            {
                Console.Out.Write("Downloading upgrades info ... ");
            }
            if (m_pipeOut != null)
            {
                m_pipeOut.Send(CoreMessageType.Progress, CoreMessageVerbs.Done, string.Format("[{0}] Downloading available importer info ({1})...", attempt, m_role));
            }
            // The downloader is disposed when the using block ends, after it has completed and its
            // result has been read.
            using (ImporterDownloader download = new ImporterDownloader(m_availableImporterInfoUrl, m_availableImporterFile, m_pipeOut))
            {
                download.StartDownload();
                download.WaitForComplete();
                success = download.DownloadSuccess;
            }
            return success;
        }

        /// <summary>
        /// The cached file name embeds the context name and version, e.g. "Foo" and "12" give
        /// "availableImporterInfoFoo12.xml". When auto-deploy is on, a missing, empty or
        /// out-of-date file is refreshed first. The cached file is then read, but a failure there
        /// does not stop the load; only the installed importer list and the default options decide
        /// the result.
        /// </summary>
        private bool LoadAndValidateImporterInfo(string applicationName)
        {
            bool success = false;
            m_availableImporterFile = Path.Combine(m_applicationDataFolder, string.Format("availableImporterInfo{0}{1}.xml", m_contextApplicationName, m_contextApplicationVersion));

            //Update of the available importers if it was requested (-autoDeploy enabled)
            if (AutoDeployEnabled)
            {
                bool updateIsNeeded = false;
                if (File.Exists(m_availableImporterFile))
                {
                    FileInfo availableImportersInfo = new FileInfo(m_availableImporterFile);
                    availableImportersInfo.Refresh();
                    //If the file is empty, lets update it
                    if (availableImportersInfo.Length == 0)
                    {
                        updateIsNeeded = true;
                    }
                    else
                    {
                        // The cast truncates, so 7.9 days counts as 7; with an interval of 7 an
                        // update needs at least 8 full days. With an interval of zero or less, any
                        // age triggers GetAvailableImporterInfo, whose attempts then return false
                        // at once and the file is restored from its backup.
                        Int32 daysSinceLastUpdate = (int)(DateTime.Now - availableImportersInfo.LastWriteTime).TotalDays;
                        //If we are past the update interval, lets update it
                        if (daysSinceLastUpdate > m_availableImporterUpdateInterval)
                        {
                            updateIsNeeded = true;
                        }
                    }
                }
                else
                {
                    updateIsNeeded = true;
                }
                if (updateIsNeeded)
                {
                    //Force creation of a new importer file if it is empty or if it is not the same date/time as the original one
                     GetAvailableImporterInfo();
                }
            }
            //Read available importer info
            try
            {
                // On failure the cached document is set to null and the file is deleted, as the
                // following comment explains.
                m_availableImporterInfoXml = XDocument.Load(m_availableImporterFile);
            }
            catch (Exception e)
            {
                this.AddResEvent(PublishingResult.EventType.ERROR, PublishingResult.ErrorsAndWarnings.E_NO_ERROR, string.Format("Could not read the available importers file. Exception: {0}", e.Message));
                m_availableImporterInfoXml = null;
                //Delete the file so we don't endup with a ghost file that would be later used by the Deployer
                if (File.Exists(m_availableImporterFile))
                {
                    File.Delete(m_availableImporterFile);
                }
            }
            //Get importer definitions
            success = GetImporterDefinitions(applicationName);
            if (!success)
            {
                return false;
            }

            //Get default Importer options
            success = GetDefaultImporterOptions(applicationName);
            if (!success)
            {
                return false;
            }

            return success;
        }

        /// <summary>
        /// Backs up the current cached file under the same name with "_old" added, e.g. "x.xml"
        /// becomes "x_old.xml". It then tries the download up to three times, deleting any partial
        /// file after a failed try. If the result is missing or empty, it restores the backup, or
        /// otherwise copies the installed importer list, and stamps the current time so the next
        /// age check counts from now.
        /// </summary>
        private void GetAvailableImporterInfo()
        {
            const Int32 DownloadRetry = 3;
            Int32 attempt = 0;
            string previousImporterFile = Path.Combine(Path.GetDirectoryName(m_availableImporterFile), string.Format("{0}_old{1}", Path.GetFileNameWithoutExtension(m_availableImporterFile), Path.GetExtension(m_availableImporterFile)));
            if (File.Exists(m_availableImporterFile))
            {
                //In case something happens, we do not want to loose the current importers information file
                //This file will be renamed to the previous version (if the download fails)
                try
                {
                    if (File.Exists(previousImporterFile))
                    {
                        File.Delete(previousImporterFile);
                    }
                    // Only IOException is swallowed, so the backup can be missing afterwards;
                    // other exceptions, such as denied access, propagate to the caller.
                    File.Copy(m_availableImporterFile, previousImporterFile);
                }
                catch (IOException)
                {

                }
            }
            do
            {
                attempt++;
                if (DownloadAvailableImporterInfo(attempt))
                {
                    if (m_pipeOut != null)
                    {
                        m_pipeOut.Send(CoreMessageType.Progress, CoreMessageVerbs.Done, "Downloading complete.");
                    }
                    // Leaving here skips the retry message and the remaining attempts.
                    break; // No Need to do any more retry, the file is downloaded.
                }
                else if (File.Exists(m_availableImporterFile))
                {
                    try
                    {
                        File.Delete(m_availableImporterFile);
                    }
                    catch (IOException)
                    {

                    }
                }
                if (m_pipeOut != null)
                {
                    m_pipeOut.Send(CoreMessageType.Progress, CoreMessageVerbs.Done, "Downloading incomplete. Trying again ... ");
                }
            }
            while (attempt < DownloadRetry);

            //Recopy default installed information file 
            FileInfo availableImportersInfo = new FileInfo(m_availableImporterFile);
            // The File.Exists test comes first because reading Length of a missing file throws;
            // the || stops before that read.
            availableImportersInfo.Refresh();
            if (!File.Exists(m_availableImporterFile) || availableImportersInfo.Length == 0)
            {
                try
                {
                    // Deleting a path that does not exist does not throw, so this clears a
                    // zero-length file before the overwriting copy.
                    File.Delete(m_availableImporterFile);
                    //In case the download file has failed, or if the downloaded file is incorrect, use the existing one
                    if (File.Exists(previousImporterFile))
                    {
                        File.Copy(previousImporterFile, m_availableImporterFile, true);
                    }
                    else
                    {
                        File.Copy(m_importersInfoFilename, m_availableImporterFile, true);
                    }
                    // Without this stamp the copied file would keep its source's write time and
                    // could count as out of date on the next run.
                    File.SetLastWriteTime(m_availableImporterFile, System.DateTime.Now);
                }
                catch (Exception ex)
                {
                    string errMsg = string.Format("Could not copy {0} to the available importers file: {1} Exception: {2}", m_importersInfoFilename, m_availableImporterFile, ex.Message);
                    this.AddResEvent(PublishingResult.EventType.ERROR, PublishingResult.ErrorsAndWarnings.E_NO_ERROR, errMsg);
                }
            }
        }

        /// <summary>
        /// Loads the installed importer list from the binary folder or the -impinfo path. A missing
        /// file records an ERROR event and returns false but leaves m_isValid as it was. A parse
        /// failure also writes to standard error and the pipe, records a fatal event and clears
        /// m_isValid.
        /// </summary>
        private bool GetImporterDefinitions(string applicationName)
        {
            bool success = false;
            if (File.Exists(m_importersInfoFilename))
            {
                try
                {
                    m_importersInfoXml = XDocument.Load(m_importersInfoFilename);
                    success = true;
                }
                catch (Exception ex)
                {
                    m_lastErrMsg = string.Format("Error: {0} could not read {1}. {2}", applicationName, m_importersInfoFilename, ex);
                    Console.Error.WriteLine(m_lastErrMsg);
                    if (m_pipeOut != null)
                    {
                        m_pipeOut.Send(CoreMessageType.Fatal, CoreMessageVerbs.Done, m_lastErrMsg);
                    }
                    // Generate event in publishing result
                    this.AddResEvent(PublishingResult.EventType.FATALERROR, PublishingResult.ErrorsAndWarnings.E_INVALID_INI, string.Format("Could not read importers description file{0}details{0}\tfile : {1}{0}\texception : {2}", Environment.NewLine, m_importersInfoFilename, ex.Message));
                    m_isValid = false;
                }
            }
            else
            {
                this.AddResEvent(PublishingResult.EventType.ERROR, PublishingResult.ErrorsAndWarnings.E_NO_ERROR, string.Format("{0}  Could not locate {1} in {2} folder\nThis file is required to retrieve information on Pellenix Importers",
                                                                                            applicationName, Path.GetFileName(m_importersInfoFilename), Path.GetDirectoryName(m_importersInfoFilename)));
            }
            return success;
        }

        /// <summary>
        /// The path is rebuilt with the context name, e.g. application "Core" and context "Foo"
        /// give "CoreFoo.options". A missing file is not fatal: an empty importers root carrying
        /// the application name and version is saved in its place and success is returned. Only a
        /// load or create failure returns false.
        /// </summary>
        private bool GetDefaultImporterOptions(string applicationName)
        {
            bool success = true;
            m_importerDefaultOptionsFilename = Path.Combine(m_applicationDataFolder, applicationName + m_contextApplicationName + ".options");
            if (File.Exists(m_importerDefaultOptionsFilename))
            {
                try
                {
                    m_defaultImporterOptions = XDocument.Load(m_importerDefaultOptionsFilename);
                }
                catch (Exception ex)
                {
                    string errMsg = string.Format("{0} could not read the default importer option file {1}. {2}", applicationName, m_importerDefaultOptionsFilename, ex);
                    Console.Error.WriteLine(errMsg);
                    this.AddResEvent(PublishingResult.EventType.ERROR, PublishingResult.ErrorsAndWarnings.E_NO_ERROR, errMsg);
                    m_isValid = false;
                    success = false;
                }
            }
            else
            {
                string errMsg = string.Format("{0} could not find the default importer file {1}, an empty default importer file is being created.", applicationName, m_importerDefaultOptionsFilename);
                Console.Error.WriteLine(errMsg);
                this.AddResEvent(PublishingResult.EventType.ERROR, PublishingResult.ErrorsAndWarnings.E_NO_ERROR, errMsg);
                //Creating the default importers file
                try
                {
                    XNamespace xnsImporters = "http://www.pellenix.com/namespaces/importers";
                    //Create the Empty default importers file
                    m_defaultImporterOptions.Add(new XElement(xnsImporters + "importers",
                                                                    new XAttribute(XNamespace.Xmlns + "ai", xnsImporters.NamespaceName),
                                                                    new XAttribute("application", applicationName),
                                                                    new XAttribute("version", ApplicationInfo.GetVersion(System.Reflection.Assembly.GetExecutingAssembly()))));
                    //Creating the Application Location Folder so the default file can be created
                    if (!Directory.Exists(m_applicationDataFolder))
                    {
                        Directory.CreateDirectory(m_applicationDataFolder);
                    }
                    //Creating the default file
                    FileStream fs = File.Create(m_importerDefaultOptionsFilename);
                    // Releases the handle from File.Create before Save reopens the same path for
                    // writing.
                    fs.Close(); //Closes right away so the file can be saved hereafter
                    m_defaultImporterOptions.Save(m_importerDefaultOptionsFilename);
                    success = true;
                }
                catch (Exception ex)
                {
                    this.AddResEvent(PublishingResult.EventType.ERROR, PublishingResult.ErrorsAndWarnings.E_NO_ERROR, string.Format("{0} Could not create the default importer file {1} because: {2}",
                                                                                                                                    applicationName, m_importerDefaultOptionsFilename, ex.Message));
                    success = false;
                }
            }
            return success;
        }

        /// <summary>
        /// Runs three checks in order, each of which can clear m_isValid: a result path must be
        /// given, the destination must be usable, and the result path must be usable and writable.
        /// The first and third run only while the job is still valid. Each failure sets
        /// m_lastErrMsg and, for the result codes listed, records a fatal event; other result codes
        /// record no event but still invalidate the job.
        /// </summary>
        private bool CheckPaths()
        {
            bool success = true;
            Exception ex;
            string exceptionMessage = string.Empty;
            //test result path is supplied
            if (m_isValid && string.IsNullOrEmpty(m_resultPath))
            {
                m_lastErrMsg = "Missing full path to XML file with publishing result from command line";
                // Generate event in publishing result
                this.AddResEvent(PublishingResult.EventType.FATALERROR, PublishingResult.ErrorsAndWarnings.E_INVALID_INI, string.Format("The Publishing Job is Not Valid{0}Missing full path to XML file with publishing result from command line", Environment.NewLine));
                success = false;
                m_isValid = false;
            }
            CheckPathResult res;
            // Test destPath
            if (!FileAndDirectoryMaintenance.CheckPathIsValid(m_destPath, out exceptionMessage, out res))
            {
                string evMsg = string.Format("Could not create destination folder{0}details{0}\tDestination : {1}{0}\tException : {2}", Environment.NewLine, m_destPath, exceptionMessage);
                switch (res)
                {
                    case CheckPathResult.FAIL_CREATE_DIR:
                        AddResEvent(PublishingResult.EventType.FATALERROR, ExternalJob.ErrorsAndWarnings.E_CREATE_DIR_DEST, evMsg);
                        break;
                    case CheckPathResult.FAIL_ACCESS_RIGHTS:
                        AddResEvent(PublishingResult.EventType.FATALERROR, ExternalJob.ErrorsAndWarnings.E_ACCESS_RIGHT_DEST, evMsg);
                        break;
                    case CheckPathResult.FAIL_UNC_PATH:
                        AddResEvent(PublishingResult.EventType.FATALERROR, ExternalJob.ErrorsAndWarnings.E_INVALID_DESTINATION_FORMAT, evMsg);
                        break;
                }

                m_lastErrMsg = string.Format("Fatal Error: Could not create destination folder{0}{1}{0}Exception : {2}", Environment.NewLine, m_destPath, exceptionMessage);
                m_isValid = false;
                success = false;
            }
            // Test result path
            if (m_isValid)
            {
                // The path check comes first; folder access rights are tested only when it passes,
                // and the exception from that test supplies the message.
                if (!FileAndDirectoryMaintenance.CheckPathIsValid(m_resultPath, out exceptionMessage, out res))
                {
                    string evMsg = string.Format("The Publishing Job is Not Valid{0}details{0}\terror : result XML file could not be created{0}\tpath : {1}{0}\texception : {2}", Environment.NewLine, m_resultPath, exceptionMessage);
                    switch (res)
                    {
                        case CheckPathResult.FAIL_CREATE_DIR:
                            AddResEvent(PublishingResult.EventType.FATALERROR, PublishingResult.ErrorsAndWarnings.E_CREATE_DIR_RESULT, evMsg);
                            break;
                        case CheckPathResult.FAIL_ACCESS_RIGHTS:
                            AddResEvent(PublishingResult.EventType.FATALERROR, PublishingResult.ErrorsAndWarnings.E_ACCESS_RIGHT_RESULT, evMsg);
                            break;
                        case CheckPathResult.FAIL_FILE_LOCKED:
                            AddResEvent(PublishingResult.EventType.FATALERROR, PublishingResult.ErrorsAndWarnings.E_FILE_LOCKED_RESULT, evMsg);
                            break;
                    }

                    m_lastErrMsg = string.Format("Fatal Error: Result XML file could not be created{0}{1}{0}Exception : {2}", Environment.NewLine, m_resultPath, exceptionMessage);
                    success = false;
                    m_isValid = false;
                }
                else if (!FileAndDirectoryMaintenance.CheckFolderAccessRights(m_resultPath, out ex))
                {
                    m_lastErrMsg = string.Format("Fatal Error: Result XML file could not be created{0}{1}{0}Exception : {2}", Environment.NewLine, m_resultPath, ex.ToString());
                    AddResEvent(PublishingResult.EventType.FATALERROR, PublishingResult.ErrorsAndWarnings.E_ACCESS_RIGHT_RESULT,
                        string.Format("The Publishing Job is Not Valid{0}details{0}\terror : result XML file could not be created{0}\tpath : {1}{0}\texception : {2}", Environment.NewLine, m_resultPath, ex.ToString()));
                    success = false;
                    m_isValid = false;
                }
            }
            return success;
        }

        // Read job description (parameters from file)
        private XDocument LoadAndParseJobDescription(string applicationName)
        {
            // Sent before the job file is read, which is why the constructor creates the out-pipe
            // sender first.
            if (m_pipeOut != null)
            {
                m_pipeOut.Send(CoreMessageType.Progress, CoreMessageVerbs.Done, "Begin importing ...");
            }

            XDocument jobDoc = null;
            // Filled only by -job, and only when that file existed while the arguments were
            // parsed.
            if (!string.IsNullOrEmpty(m_jobDescXmlFile))
            {
                try
                {
                    jobDoc = XDocument.Load(m_jobDescXmlFile);
                }
                catch (Exception ex)
                {
                    string errMsg = string.Format("{1} Error - PublishingJob file ({2}) is incorrect.{0}{3}", Environment.NewLine, applicationName, m_jobDescXmlFile, ex.Message);
                    m_lastErrMsg = errMsg;
                    // Generate event in publishing result
                    this.AddResEvent(PublishingResult.EventType.FATALERROR, PublishingResult.ErrorsAndWarnings.E_CANNOT_OPEN_PUBLISHING_FILE, string.Format("The Publishing Job XML file is incorrect{0}details{0}\tfile : {1}{0}\texception : {2}", Environment.NewLine, m_jobDescXmlFile, ex.Message));
                    m_isValid = false;
                }
                if (jobDoc != null)
                {
                    // Validity comes from the inherited ParseJobXml, which is expected to leave
                    // its reason in m_lastErrMsg.
                    m_isValid = base.ParseJobXml(jobDoc);
                }
                // A load failure therefore produces two fatal events: the specific one above and
                // this summary.
                if (!m_isValid)
                {
                    this.AddResEvent(PublishingResult.EventType.FATALERROR, PublishingResult.ErrorsAndWarnings.E_READ_PUBLISHING_FILE, string.Format("The Publishing Job is Not Valid{0}{1}", Environment.NewLine, m_lastErrMsg));
                }
            }
            // Null when no job file was given or it failed to load.
            return jobDoc;
        }

        /// <summary>
        /// A relative path is resolved against the current directory at parse time, e.g.
        /// "out\r.xml" in "C:\w" becomes "C:\w\out\r.xml". When no value follows, the path is
        /// unchanged and the index just moves past the flag.
        /// </summary>
        protected Int32 ReadResultParameter(String[] args, Int32 argIdx)
        {
            Int32 idx = argIdx + 1;
            if (idx >= args.Length)
            {
                return argIdx + 1;
            }
            m_resultPath = args[idx];
            if (!Path.IsPathRooted(m_resultPath))
            {
                m_resultPath = Path.Combine(Directory.GetCurrentDirectory(), m_resultPath);
            }
            return idx + 1;
        }

        /// <summary>
        /// The log path is optional. A following token that is empty or starts with '-' is treated
        /// as the next flag. For example ["-log","-v"] at index 0 looks at index 1, steps back to 0
        /// and returns 1, so -v is still processed; ["-log","l.txt"] returns 2.
        /// </summary>
        protected Int32 ReadLogParameter(String[] args, Int32 argIdx)
        {
            Int32 idx = argIdx + 1;
            if (idx >= args.Length)
            {
                return argIdx + 1;
            }
            string logArg = args[idx];
            if (!string.IsNullOrEmpty(logArg) && logArg[0] != '-')
            {
                m_logPath = logArg;
            }
            else
            {
                idx--;
            }
            return idx + 1;
        }

        /// <summary>
        /// Does not move the index; callers increment it themselves, and a missing value returns
        /// the given default.
        /// </summary>
        protected String ReadParameterValue(String[] args, Int32 idx, String defaultValue)
        {
            return idx < args.Length ? args[idx] : defaultValue;
        }

        /// <summary>
        /// The value is consumed even when the file does not exist; the job file is then silently
        /// left unset and validity depends on -source and -dest.
        /// </summary>
        protected Int32 ReadJobParameter(String[] args, Int32 argIdx)
        {
            Int32 idx = argIdx + 1;
            if (idx >= args.Length)
            {
                return argIdx + 1;
            }
            string jobArg = args[idx];
            if (File.Exists(jobArg))
            {
                m_jobDescXmlFile = jobArg;
            }
            return idx + 1;
        }

        /// <summary>
        /// Reflects -nolicenseintegritycheck; true unless that flag was given.
        /// </summary>
        public bool CheckLicenseIntegrity
        {
            get { return m_checkLicenseIntegrity; }
        }

        /// <summary>
        /// True only when -app was given; CustomLicenseName relies on the same flag.
        /// </summary>
        public bool IsContextOverridden
        {
            get { return m_isContextOverridden; }
        }
    }
}
