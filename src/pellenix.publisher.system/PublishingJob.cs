/*
 * Holds the settings of a publishing run: source and destination, time and memory limits, SMTP and
 * credentials, options, importer licence lists, outputs and the e-mail actions before and after
 * the conversion. Fields start with defaults and are exposed through read-only properties; the
 * collections are the live objects, so callers can fill them. ParseJobXml overlays the job file on
 * these values and reports whether both a source and a destination are known. AddResEvent collects
 * events before a publishing result exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

using pellenix.licensing;

namespace pellenix.publisher.system
{
    /// <summary>
    /// Errors of the job's external resources
    /// </summary>
    public class ExternalJob
    {
        /// <summary>
        /// No explicit values, so these number from 0 in declaration order.
        /// </summary>
        public enum ErrorsAndWarnings
        {
            E_CREATE_DIR_DEST,
            E_ACCESS_RIGHT_DEST,
            E_INVALID_DESTINATION_FORMAT
        }
    }

    /// <summary>
    /// A publishing job: what to convert, where, under which limits, and the actions before and after it.
    /// The values come from the command line and from the job file (ParseJobXml).
    /// </summary>
    public class PublishingJob
    {
        #region Enums

        public enum ResultCulture
        {
            Default,
            Invariant,
            Current,
            EnglishUS
        }

        /// <summary>
        /// What the conversion does when the destination exists
        /// </summary>
        public enum PublishingOperation
        {
            EXCLUSIVE,
            DELETE,
            ADD
        }

        /// <summary>
        /// OUT_3D: the destination is a .3D file; PACKAGE: the destination is a folder
        /// </summary>
        public enum PublishingType
        {
            OUT_3D,
            PACKAGE
        }

        #endregion

        #region Members

        protected String m_sourcePath = String.Empty;
        protected String m_destPath = String.Empty;
        protected String m_resultPath;
        protected String m_logPath;
        protected String m_jobDescXmlFile;
        protected String m_lastErrMsg;
        protected Boolean m_isValid;
        protected Boolean m_verbose;
        protected Boolean m_testOnly;
        protected Boolean m_logSupport;
        /// <summary>
        /// True by default; ParseJobXml does not change it.
        /// </summary>
        protected Boolean m_autoDeploy = true;
        /// <summary>
        /// Stays TimeSpan.Zero unless the job file has a timelimit element.
        /// </summary>
        protected TimeSpan m_maxTime = TimeSpan.Zero;
        protected Double m_maxMem;
        protected ResultCulture m_resultCulture = ResultCulture.Default;
        protected Credentials m_clientCredentials;
        protected String m_smtpServerName;
        protected Int32 m_smtpPortNumber;
        /// <summary>
        /// Filled from option elements; a repeated name keeps the last value.
        /// </summary>
        protected Dictionary<String, String> m_publishingOptions = new Dictionary<String, String>();
        protected XDocument m_importersInfoXml;
        protected XDocument m_availableImporterInfoXml;
        protected PublishingType m_destinationType = PublishingType.OUT_3D;
        protected PublishingOperation m_operation = PublishingOperation.EXCLUSIVE;
        /// <summary>
        /// Each output element is kept as its XML text, not as parsed values.
        /// </summary>
        protected List<String> m_outputsXMLs = new List<String>();
        /// <summary>
        /// Keyed by importer id, so a repeated id in the job file keeps the last entry.
        /// </summary>
        protected Dictionary<Int32, OptionalComponent> m_enabledImporters = new Dictionary<Int32, OptionalComponent>();
        protected Dictionary<Int32, OptionalComponent> m_disabledImporters = new Dictionary<Int32, OptionalComponent>();
        protected List<ActionBase> m_prePublishingActions = new List<ActionBase>();
        protected List<ActionBase> m_postPublishingActions = new List<ActionBase>();
        protected List<PublishingResult.resEvent> m_events = new List<PublishingResult.resEvent>();

        #endregion

        #region Properties

        public String Source { get { return m_sourcePath; } }
        public String Destination { get { return m_destPath; } }
        public String Result { get { return m_resultPath; } }
        public String LogPath { get { return m_logPath; } }
        public Boolean LogSupport { get { return m_logSupport; } }
        public Boolean Verbose { get { return m_verbose; } }
        public TimeSpan TimeLimit { get { return m_maxTime; } }
        /// <summary>
        /// Memory limit in MB, 0 when none
        /// </summary>
        public Double MemoryLimit { get { return m_maxMem; } }
        public ResultCulture Culture { get { return m_resultCulture; } }
        public Credentials ClientCredentials { get { return m_clientCredentials; } }
        public String SMTPServerName { get { return m_smtpServerName; } }
        public Int32 SMTPServerPort { get { return m_smtpPortNumber; } }
        public Boolean AutoDeployEnabled { get { return m_autoDeploy; } }
        public Dictionary<String, String> PublishingOptions { get { return m_publishingOptions; } }
        public XDocument ImportersInfo { get { return m_importersInfoXml; } }
        public XDocument AvailableImporterInfo { get { return m_availableImporterInfoXml; } }
        public List<String> OutputsXMLs { get { return m_outputsXMLs; } }
        public PublishingType DestinationType { get { return m_destinationType; } }
        public PublishingOperation Operation { get { return m_operation; } }
        public Dictionary<Int32, OptionalComponent> EnabledImporters { get { return m_enabledImporters; } }
        public Dictionary<Int32, OptionalComponent> DisabledImporters { get { return m_disabledImporters; } }
        public List<ActionBase> PrePublishingActions { get { return m_prePublishingActions; } }
        public List<ActionBase> PostPublishingActions { get { return m_postPublishingActions; } }
        /// <summary>
        /// Settable by callers; nothing in this class reads it.
        /// </summary>
        public ActionBase CurrentAction { get; set; }
        public Boolean IsValid { get { return m_isValid; } }
        public String LastErrorMessage { get { return m_lastErrMsg; } }
        public List<PublishingResult.resEvent> Events { get { return m_events; } }

        /// <summary>
        /// The licence check is always in force
        /// </summary>
        public Boolean BypassLicense { get { return false; } }

        #endregion

        #region Functions

        /// <summary>
        /// Collects an event that is added to the publishing result once it exists
        /// </summary>
        public void AddResEvent(PublishingResult.EventType type, Enum code, String desc)
        {
            // Code is typed as Enum so codes of either ErrorsAndWarnings enum, the exit codes or
            // ExternalJob's, can be stored.
            m_events.Add(new PublishingResult.resEvent { Type = type, Code = code, Desc = desc });
        }

        /// <summary>
        /// Reads the job file. Returns whether the job is valid: a source and a destination are known.
        /// </summary>
        public Boolean ParseJobXml(XDocument jobDoc)
        {
            // jobDoc itself must not be null because this line is outside the try; a document
            // without root fails inside the try and returns false.
            XElement job = jobDoc.Root;

            try
            {
                // A missing source element casts to null, so a source set earlier is kept.
                m_sourcePath = (String)job.Element("source") ?? m_sourcePath;

                XElement dest = job.Element("destination");
                if (dest != null)
                {
                    // A present destination element replaces the destination even when its text is
                    // empty, which then fails the check below.
                    m_destPath = dest.Value;
                    // Names are parsed ignoring case, so "package" works; an unknown name throws
                    // and is caught below. A missing attribute resets to OUT_3D or EXCLUSIVE.
                    m_destinationType = (PublishingType)Enum.Parse(typeof(PublishingType), (String)dest.Attribute("type") ?? "OUT_3D", true);
                    m_operation = (PublishingOperation)Enum.Parse(typeof(PublishingOperation), (String)dest.Attribute("operation") ?? "EXCLUSIVE", true);
                }

                if (job.Element("timelimit") != null)
                    m_maxTime = TimeSpan.FromSeconds(Double.Parse(job.Element("timelimit").Value, CultureInfo.InvariantCulture));
                if (job.Element("memlimit") != null)
                    m_maxMem = Double.Parse(job.Element("memlimit").Value, CultureInfo.InvariantCulture);

                foreach (XElement output in job.Elements("outputs").Elements("output"))
                    m_outputsXMLs.Add(output.ToString(SaveOptions.DisableFormatting));

                foreach (XElement option in job.Elements("options").Elements("option"))
                    m_publishingOptions[(String)option.Attribute("name")] = (String)option.Attribute("value");

                foreach (XElement importer in job.Elements("enabledImporters").Elements("importer"))
                    m_enabledImporters[(Int32)importer.Attribute("id")] = new OptionalComponent { MaxBuild = (Int32?)importer.Attribute("maxBuild") ?? Int32.MaxValue };

                foreach (XElement importer in job.Elements("disabledImporters").Elements("importer"))
                    m_disabledImporters[(Int32)importer.Attribute("id")] = new OptionalComponent();

                // Only email elements become actions, in document order, appended after any
                // actions already in the lists; the lists are not cleared, so parsing twice adds
                // the actions twice.
                m_prePublishingActions.AddRange(job.Elements("prePublishing").Elements("email").Select(ActionEMail.FromXml));
                m_postPublishingActions.AddRange(job.Elements("postPublishing").Elements("email").Select(ActionEMail.FromXml));
            }
            catch (Exception ex)
            {
                // Values read before the failing element stay set.
                m_lastErrMsg = String.Format("The job file could not be read: {0}", ex.Message);
                return false;
            }

            // Checked after the try, so a source or destination set before parsing satisfies it
            // even when the job file omits it.
            if (String.IsNullOrEmpty(m_sourcePath) || String.IsNullOrEmpty(m_destPath))
            {
                m_lastErrMsg = "The job file must give both a source and a destination";
                return false;
            }

            return true;
        }

        #endregion
    }
}
