/*
 * Collects the outcome of one publishing job as result XML, turns the recorded events into a
 * program exit code and writes the XML to the job's result path. The constructor reads the job,
 * checks the source file and the result folder, picks the culture used for number formatting and
 * seeds the first events. SetResult then records the conversion outcome, with GetErrorsXML turning
 * each reported SFError into an sfError element. Report runs exit-code generation, finalization
 * and saving in that order, letting a failure in a later step replace the earlier code. The same
 * file also defines throwType, a set of HRESULT-style codes packed into a ulong flags enum.
 */
using System;
using System.Xml.Linq;
using pellenix.publisher.system;
using System.Globalization;
using SFErrLib;
using pellenix.system;
using System.Collections.Generic;
using System.Linq;
using exCode = pellenix.publisher.system.exitCodeCollection.ExitCode;
using errWarn = pellenix.publisher.system.exitCodeCollection.ErrorsAndWarnings;


namespace pellenix.publisher.core
{
	/// <summary>
    /// Specific class responsible for to hold results data from process
    /// And provide exit code
    /// </summary>
	public class PubCoreResult : PublishingResult
    {
        #region Members

        /// <summary>
        /// Processing job
        /// </summary>
        protected PubCoreJob m_job;

        /// <summary>
        /// used to log code test informations
        /// </summary>
        protected LogWriter m_log;

        /// <summary>
        /// stop application time
        /// </summary>
        protected DateTime m_dtStopAppTime = DateTime.MinValue;

        /// <summary>
        /// Reference to result xml path
        /// </summary>
        protected string m_sPathXML;

        /// <summary>
        /// Result of the write-access check on the result path, made once in the constructor;
        /// SaveResultXML relies on it rather than checking again.
        /// </summary>
        protected bool m_accessibility;
        public bool Accessibility { get { return m_accessibility; } }

        #endregion // Members

        #region Constructor
        /// <summary>
        /// Class constructor...
        /// </summary>
        public PubCoreResult(PubCoreJob job, LogWriter log)
        {
            m_job = job;
            m_log = log;
            m_bResult = false;
            m_sPathXML = m_job.Result;

            // validate resources
            if (m_job != null && !string.IsNullOrEmpty(m_job.Source))
            {
                // m_bResult stays false when the job has no source; otherwise it only tells
                // whether the source file exists, and it decides which event is added below.
                m_sourceFile = m_job.Source;
                m_destinationFile = m_job.Destination;
                m_bResult = System.IO.File.Exists(m_job.Source);
            }

            // Only the boolean from the access check is kept; the exception it reports through ex
            // is dropped.
            Exception ex;
            m_accessibility = FileAndDirectoryMaintenance.CheckFolderAccessRights(m_sPathXML, out ex);

            // initialize an XML object as result for worker
            InitializeResultXML(EventSource.PUBPROC);

            PublishingJob.ResultCulture resCulture = PublishingJob.ResultCulture.Default;

            // TryParse's return value is ignored: a missing or unparsable ResXMLCulture setting
            // leaves the enum's zero value, so only the comparison below decides whether the
            // setting counts.
            PublishingJob.ResultCulture resCultureAppConfig = PublishingJob.ResultCulture.Default;
            Enum.TryParse<PublishingJob.ResultCulture>(System.Configuration.ConfigurationManager.AppSettings["ResXMLCulture"], out resCultureAppConfig);

            // Precedence is job culture, then app setting, then EnglishUS; a value counts as an
            // explicit choice only when it is ordered above Default.
            if (m_job.Culture > PublishingJob.ResultCulture.Default)
                resCulture = m_job.Culture;
            else if (resCultureAppConfig > PublishingJob.ResultCulture.Default)
                resCulture = resCultureAppConfig;
            else
                resCulture = PublishingJob.ResultCulture.EnglishUS;

            // The chosen culture only controls how numbers are formatted in the result XML, for
            // example 1234.5 becomes "1234.5" under en-US but "1234,5" under a current culture
            // that uses a decimal comma.
            switch (resCulture)
            { 
                case PublishingJob.ResultCulture.Invariant:
                    m_international = CultureInfo.InvariantCulture;
                    break;

                case PublishingJob.ResultCulture.Current:
                    m_international = CultureInfo.CurrentCulture;
                    break;

                default:
                   // useUserOverride false keeps the stock en-US formats, ignoring any user
                   // customisation of that culture on the machine.
                   m_international = new CultureInfo("en-US", false);
                   break;
            }

            //Init Events, according to the job we've got.....
            AddEvent(EventType.INFORMATION, EventSource.PUBCORE, errWarn.SUCCESS, new XElement[] { new XElement(m_pc + "culture", resCulture.ToString()) });

            // Only the first matching problem is reported: missing job, then an unreadable source,
            // then a missing destination, which is only a warning.
            if (m_job == null)
                AddEvent(EventType.ERROR, EventSource.PUBPROC, errWarn.SUCCESS, "The Publishing Job is Missing or Corrupted");
            else if (!m_bResult)
                AddEvent(EventType.ERROR, EventSource.PUBPROC, errWarn.JOB__INPUTFILE_NOT_FOUND, 
                    String.Format("The Publishing Job is Not Valid: Source file [{0}] could not be accessed. Check permissions on this file. " +
                    "PubCore is running under [{1}] privileges", m_job.Source, ApplicationInfo.GetProcessOwnerName()));
            else if (String.IsNullOrEmpty(m_destinationFile))
                AddEvent(EventType.WARNING, EventSource.PUBPROC, errWarn.JOB__NO_OUTPUT, "The Publishing Job is Not Valid: Destination is missing.");

            // add some outputs as defined by the job (if any available)
            foreach (String lEventXml in m_job.OutputsXMLs)
            {
                // Each job output string must be a well-formed single XML element; XElement.Parse
                // throws otherwise and the exception leaves the constructor.
                AddEvent(EventType.INFORMATION, EventSource.PUBRESULT, errWarn.SUCCESS, System.Xml.Linq.XElement.Parse(lEventXml));
            }
        }
        #endregion // Constructor

        #region Methods
        /// <summary>
        /// To set Conversion Process progress 
        /// </summary>
        public void SetResult(SFResult spResult, Exception exConverting)
        {
            // The conversion is stopped before anything is recorded, so the result reflects the
            // finished state.
            ConversionStop();

            // Result
            bool match = spResult != null && (spResult.Errors == null || spResult.Errors.Count == 0);
            // match is true only for a non-null result with a null or empty Errors list; an
            // exception below forces it to false.
            string text = null;

            // Error Node Result is not necessarily error node
            XElement eErrorNode = GetErrorsXML(spResult);
            
            // as it could contain some additional exceptions
            if (exConverting != null)
            {
                match = false;
                text = "The Conversion process has been terminated with Exception";

                // The message is flattened to a single line so it fits into one XML text node or
                // description element.
                string strExceptionMessage = exConverting.Message.Trim();
                strExceptionMessage = strExceptionMessage.Replace("\r\n", " "); // remove multiline into one line

                // When spResult was null, eErrorNode is the placeholder with no sfError child, so
                // this is null and the else branch runs.
                XElement eFirstchild = eErrorNode.Element(m_pc + "sfError");
                int iWithInDesc = strExceptionMessage.IndexOf("description:");
                
                // add some missing stuff to GetErrorsXML
                if (eFirstchild != null && iWithInDesc >= 0) 
                {
                    // The text after the "description:" marker is attached to the first sfError,
                    // minus the text already stored in its source element; e.g. "Import failed
                    // description: bad mesh mesh.obj" with source "mesh.obj" gives description
                    // "bad mesh".
                    string strDescPart = strExceptionMessage.Substring(iWithInDesc + "description:".Length);
                    XElement eSource = eFirstchild.Element(m_pc + "source");
                    if (eSource != null && !String.IsNullOrEmpty(eSource.Value))
                        strDescPart = strDescPart.Replace(eSource.Value, " ");

                    strDescPart = strDescPart.Trim();
                    if (!String.IsNullOrEmpty(strDescPart))
                        eFirstchild.Add(new XElement(m_pc + "description", strDescPart.Trim()));
                }
                else
                {
                    // With no sfError to enrich or no marker in the message, the whole flattened
                    // message is stored as an exception element tagged with the exception's
                    // source.
                    XElement xeException = new XElement(m_pc + "exception", new XAttribute("source", exConverting.Source.Trim()));
                    xeException.Value = strExceptionMessage;
                    eErrorNode.Add(xeException);
                }

                // An exception is always logged as a critical CONVERSION_ERROR event, independent
                // of the errors reported by the converter.
                AddEvent(EventType.CRITICALERROR, EventSource.PUBRESULT, errWarn.CONVERSION_ERROR, "The Conversion process has been terminated with Exception");
            }
            else if (match) // there are no error
            {
                // state
                text = "The Conversion process has been finished successfully";
            }
            else // there are some errors 
            {
                // state
                text = "The Conversion process has been failed with some reason, please check details below";               
            }

            // The summary text and the sfResult node built above are handed to the base SetResult
            // together with the success flag.
            SetResult(EventSource.PUBRESULT, match, new XElement(m_pc + "desc", text), eErrorNode);
        }

        /// <summary>
        /// Get result about single file, time, duration
        /// </summary>
        protected XElement GetErrorsXML(SFResult spResult)
        {
             //We dont have an sr result, so report error
            XElement ErrorXMLNode = new XElement(m_pc + "sfResult", new XAttribute("Success", "-1"));
            // Placeholder returned unchanged when there is no result: Success="-1" with a fixed
            // status text and no statistics.
            ErrorXMLNode.Value = "Unknown File Published Status";
            //Just exit to avoid an exception later down the track
            if (spResult == null)
                return ErrorXMLNode;

            // Statistics are formatted with the chosen culture; "0.####" keeps at most four
            // decimals, so 2.123456 becomes "2.1235" and 3.0 becomes "3".
            ErrorXMLNode = new XElement(m_pc + "sfResult", 
                    new XAttribute("pubTime", m_dtPubTime), 
                    new XAttribute("filesProcessed", spResult.ProcessedFiles.ToString(m_international.NumberFormat)), 
                    new XAttribute("avgModelSizeIn", spResult.AvgSizeModelIn.ToString("0.####", m_international.NumberFormat)), 
                    new XAttribute("avgModelSizeOut", spResult.AvgSizeModelOut.ToString("0.####", m_international.NumberFormat)), 
                    new XAttribute("storageSize", spResult.StorageSize.ToString("0.####", m_international.NumberFormat)), 
                    new XAttribute("totalModelSizeIn", spResult.SizeModelIn.ToString("0.####", m_international.NumberFormat)), 
                    new XAttribute("totalModelSizeOut", spResult.SizeModelOut.ToString("0.####", m_international.NumberFormat))
            );

            if (spResult.Errors != null)
            {
                foreach (SFError error in spResult.Errors)
                {
                    // The title may span several lines; each non-blank line is trimmed (which also
                    // drops a trailing carriage return) and loses one leading "(" and one trailing
                    // ")".
                    string[] lines = error.Title.Trim().Split(new string[] { "\n" }, StringSplitOptions.None);
                    List<string> titles = new List<string>();
                    foreach (string line in lines)
                    {
                        if (String.IsNullOrEmpty(line.Trim()))
                            continue;
                        
                        string newLine  = line.Trim();
                        if (newLine[0] == '(')
                            newLine = newLine.Remove(0,1);

                        // The length check is needed because removing "(" can leave an empty
                        // string, as for a line that is just "(".
                        if (newLine.Length > 0 && newLine[newLine.Length - 1] == ')')
                            newLine = newLine.Remove(newLine.Length - 1, 1); 

                        titles.Add(newLine);
                    }

                    string description = error.Description;

                    string title = string.Empty;
                    if (titles.Count > 0)
                        title = titles[0];
                    if (String.IsNullOrEmpty(description) && titles.Count > 1)
                    {
                        description = titles[1];
                    }
                    else if (titles.Count > 1)
                    {
                        title += "; ";
                        title += titles[1];
                    }
                    for (int t = 2; t < titles.Count; t++)
                    {
                        title += "; ";
                        title += titles[t];
                    }

                    // Error types not defined in SFSuccesType are written as Other rather than as
                    // a raw number.
                    string sErrParam = Enum.IsDefined(typeof(PublishingResult.SFSuccesType), error.Type) ?
                            ((PublishingResult.SFSuccesType)error.Type).ToString() :
                            PublishingResult.SFSuccesType.Other.ToString();

                    // Note the mapping: the description goes into the source element and the
                    // joined title into errordesc; the code is written as unsigned hex, so
                    // -2147467259 becomes "0x80004005".
                    ErrorXMLNode.Add(
                        new XElement(m_pc + "sfError", 
                            new XAttribute("type", sErrParam), 
                            new XElement(m_pc + "module", error.ModuleName),
                            new XElement(m_pc + "source", description),
                            new XElement(m_pc + "errorcode", "0x" + error.Code.ToString("X")), // hex
                            new XElement(m_pc + "errordesc", title)
                        )
                    );
                }
            }

            return ErrorXMLNode;
        }

        /// <summary>
        /// Generates the exit code, finalizes and stores the result XML
        /// </summary>
        public exCode Report(bool outStdOut, string encoding = "utf-16")
        {
            // generate program exit code – based on internal results XML
            exCode exitCode = GeneratePubExitCode();

            // finalization of results + conversion into external format (based on internal results XML) 
            exCode fnExitCode = FinalizeResultAndRefactorXML();
            // The code from the events is computed before finalizing; a failed finalize replaces
            // it, and a failed save below replaces whatever code stands at that point.
            exitCode = fnExitCode.Success() ? exitCode : fnExitCode;

            // Publishing result XML storage
            exCode srExitCode = SaveResultXML(outStdOut, encoding);
            exitCode = srExitCode.Success() ? exitCode : srExitCode;

            return exitCode;
        }

        /// <summary>
        /// Program Exit Code is calculated – based on internal results XML
        /// </summary>
        public exCode GeneratePubExitCode()
        {
            // Starts from a fresh exCode, and each parsable event code is then passed to SetCode
            // in document order.
            exCode exitCode = new exCode();

            //Process the Ouput and Enter the valid exit code for the process
            try
            {
                // Call into the Result XML and then retrieve the Publishing exit code.
                XElement eventsElement = m_rootElementXML.Element(m_pc + "events");

                // No events element means no codes are applied and the fresh exCode is returned.
                if (eventsElement != null)
                {
                    IEnumerable<XElement> innerevents = eventsElement.Elements();

                    // Loop through the events identified above and identify what has happened in the conversion
                    foreach (XElement eventElement in innerevents)
                    {
                        // Only events carrying an exitcode child contribute; others are skipped.
                        XElement eventforExitCode = eventElement.Element(m_pc + "exitcode");

                        if (eventforExitCode != null)
                        {

                            try
                            {
                                // The exitcode text is parsed as an ErrorsAndWarnings name or
                                // number; a value that cannot be parsed is silently ignored by the
                                // empty catch so the remaining events are still counted.
                                errWarn exitCodeValue = (errWarn)Enum.Parse(typeof(errWarn), eventforExitCode.Value);
                                // compare with bigger
                                exitCode.SetCode(exitCodeValue);
                            }
                            catch { }
                        }
                    }
                }

            }
            catch (Exception ex) // set all to 0 errors
            {
                // Any other failure, for instance a missing root element, is logged and reported
                // as INTERNAL_ERROR.
                m_log.Add("Exception happens on generating exit code ... " + Environment.NewLine + ex.Message);
                exitCode.SetCode(errWarn.INTERNAL_ERROR);
            }

            return exitCode;
        }

        /// <summary>
        /// Finalization of results + conversion into external format (based on internal results XML)
        /// </summary>
        public exCode FinalizeResultAndRefactorXML()
        {
            // Returns a fresh exCode unless Finalizing throws, in which case the failure is logged
            // and INTERNAL_ERROR is set.
            exCode exitCode = new exCode();

            try
            {
                // set Finalize progress as it is completed
                Finalizing();
            }
            catch (Exception ex)
            {
                m_log.Add("Exception happens on Finalizing Results to XML file ... " + Environment.NewLine + ex.Message);
                exitCode.SetCode(errWarn.INTERNAL_ERROR);
            }

            return exitCode;
        }

        /// <summary>
        /// Publishing result XML
        /// </summary>
        public exCode SaveResultXML(bool outStdOut, string encoding = "utf-16")
        {
            // Three outcomes: with a path and write access the XML is saved; with a path but no
            // access a SAVING_OUTPUTFILES_DENIED code is returned; with no path nothing is written
            // and the fresh exCode is returned.
            exCode exitCode = new exCode();   
            // check if result is available and accessible
            if (!String.IsNullOrEmpty(m_sPathXML) && Accessibility)
            {
                try
                {
                    // The encoding argument is written into the XML declaration, with standalone
                    // set to "yes".
                    XDocument xResult = new XDocument(new XDeclaration("1.0", encoding, "yes"), XML.Root);
                    xResult.Save(m_sPathXML);
                    // The stdout copy is the document's ToString form, which leaves out the XML
                    // declaration.
                    if (outStdOut)
                        Console.Out.WriteLine(xResult);
                }
                catch (Exception ex)
                {
                    // Any save failure, such as a locked file or a bad path, is logged and
                    // reported as SAVING_OUTPUTFILES_DENIED rather than thrown.
                    m_log.Add("Exception happens on store Results to XML file ... " + Environment.NewLine + ex.Message);
                    exitCode.SetCode(errWarn.SAVING_OUTPUTFILES_DENIED);
                }
            }
            else if (!String.IsNullOrEmpty(m_sPathXML))
            {
                m_log.Add("Results could not be stored, the XML file is not accessible ... " + Environment.NewLine + m_sPathXML);
                exitCode.SetCode(errWarn.SAVING_OUTPUTFILES_DENIED);
            }

            return exitCode;
        }

        /// <summary>
        /// Compare every single xelement component in xdOriginalDocument and the one in xdModifiedDocument
        /// and list all the components that repersentative in xdModifiedDocument only
        /// </summary>
        /// <param name="xdOriginalDocument"></param>
        /// <param name="xdModifiedDocument"></param>
        /// <returns></returns>
        public List<XElement> GetNewElements(XDocument xdOriginalDocument, XDocument xdModifiedDocument)
        {
            //Declare a XElement list and pass the newly added XElements to it
            List<XElement> results = xdOriginalDocument.Root.Element(m_pc + "events").Elements().ToList();
            // Both documents must have an events element directly under the root, otherwise a
            // NullReferenceException is thrown.
            List<XElement> modifiedResults = xdModifiedDocument.Root.Element(m_pc + "events").Elements().ToList();
            // Works as a multiset difference on the serialized text: each original event removes
            // at most one identical modified event, so original [A, B] against modified [A, A, C]
            // leaves [A, C], in modified order.
            foreach (var item in results)
            {
                var originalComponents = item.ToString();
                for (int nCount = 0; nCount < modifiedResults.Count; nCount++)
                {
                    var modifiedComponent = modifiedResults[nCount].ToString();

                    if (originalComponents == modifiedComponent)
                    {
                        modifiedResults.RemoveAt(nCount);
                        break;
                    }
                }
            }

            // we need to return the XELEMENT, i.e. the repersentative of the unique event node in xdModifiedDocument
            return modifiedResults;
        }
        #endregion // Methods
    }
}

namespace AIAHostLib
{
    /// <summary>
    /// Each member packs a 32-bit HRESULT-style code into the ulong: severity in the top two bits,
    /// facility from bit 16 and a sequence number in the low 16 bits.
    /// </summary>
    [Flags]
    public enum throwType : ulong
    {
        /// <summary>
        /// Facility number shared by every E_PUBCORE code below.
        /// </summary>
        FACILITY_CONVFILE = 0xA,
        STATUS_SEVERITY_SUCCESS = 0x0,
        STATUS_SEVERITY_INFORMATIONAL = 0x1,
        STATUS_SEVERITY_WARNING = 0x2,
        STATUS_SEVERITY_ERROR = 0x3,

        /// <summary>
        /// Shifts bind tighter than |, so this is 0xC0000000 | 0xA0000 | 0x1 = 0xC00A0001; the
        /// shifts are done in ulong, so the set top bit does not overflow.
        /// </summary>
        E_PUBCORE_INVALID_PARAMETERS =  STATUS_SEVERITY_ERROR       << 30 |
                                        FACILITY_CONVFILE           << 16 | 0x0001, 

        /// <summary>
        /// Each following code keeps the same severity and facility and only the low 16-bit number
        /// increases by one, here 0xC00A0002.
        /// </summary>
        E_PUBCORE_INVALID_CERTIFICATES = STATUS_SEVERITY_ERROR      << 30 |
                                         FACILITY_CONVFILE          << 16 | 0x0002, 

        E_PUBCORE_INVALID_PASSWORD =     STATUS_SEVERITY_ERROR      << 30 |
                                         FACILITY_CONVFILE          << 16 | 0x0003, 

        E_PUBCORE_SERVERS_INITIALIZATION = STATUS_SEVERITY_ERROR    << 30 |
                                           FACILITY_CONVFILE        << 16 | 0x0004, 

        E_PUBCORE_COM_INITIALIZATION = STATUS_SEVERITY_ERROR         << 30 |
                                       FACILITY_CONVFILE             << 16 | 0x0005,

        E_PUBCORE_OVERTIME_REACHED = STATUS_SEVERITY_ERROR         << 30 |
                                       FACILITY_CONVFILE             << 16 | 0x0006,

        E_PUBCORE_CONVERSION_THREAD = STATUS_SEVERITY_ERROR         << 30 |
                                       FACILITY_CONVFILE             << 16 | 0x0007, 

        E_PUBCORE_MAX_MEM_USAGE = STATUS_SEVERITY_ERROR         << 30 |
                                       FACILITY_CONVFILE             << 16 | 0x0008,
        E_PUBCORE_IMPORTER_ERROR = STATUS_SEVERITY_ERROR         << 30 |
                                       FACILITY_CONVFILE             << 16 | 0x0009, 

        /// <summary>
        /// Low word 0x000A here only coincides numerically with the facility number and is
        /// unrelated to it.
        /// </summary>
        E_PUBCORE_EXCEPTION_IMPORTING = STATUS_SEVERITY_ERROR       <<30 |
                                        FACILITY_CONVFILE           <<16 | 0x000A,

        E_PUBCORE_EXCEPTION_SAVING_3DG = STATUS_SEVERITY_ERROR      <<30 |
                                         FACILITY_CONVFILE          <<16 | 0x000B,

        E_PUBCORE_SPINFAST_EXCEPTION = STATUS_SEVERITY_ERROR        <<30 |
                                       FACILITY_CONVFILE            <<16 | 0x000C,

        E_PUBCORE_CREATE_SG2 = STATUS_SEVERITY_ERROR                <<30 |
                               FACILITY_CONVFILE                    <<16 | 0x000D,

        E_PUBCORE_CREATE_IMPORTER = STATUS_SEVERITY_ERROR           << 30 |
                                    FACILITY_CONVFILE               << 16 | 0x000E,

        E_PUBCORE_CREATE_SPINFAST_OBJ = STATUS_SEVERITY_ERROR       << 30 |
                                        FACILITY_CONVFILE           << 16 | 0x000F,

        E_PUBCORE_FILEOPEN_ERROR = STATUS_SEVERITY_ERROR            << 30 |
                                   FACILITY_CONVFILE                << 16 | 0x0010,

        E_PUBCORE_IMPORT_ERROR = STATUS_SEVERITY_ERROR              << 30 |
                                 FACILITY_CONVFILE                  << 16 | 0x0011,

        E_PUBCORE_SAVE_ERROR = STATUS_SEVERITY_ERROR                << 30 |
                               FACILITY_CONVFILE                    << 16 | 0x0012,

        E_PUBCORE_INVALID_PRODUCTLICENSE = STATUS_SEVERITY_ERROR    << 30 |
                                           FACILITY_CONVFILE        << 16 | 0x0013,

        E_PUBCORE_DEMOMARKUPCREATE_ERROR = STATUS_SEVERITY_ERROR    << 30 |
                                           FACILITY_CONVFILE        << 16 | 0x0014,

        /// <summary>
        /// Last code in the sequence, 0xC00A0015.
        /// </summary>
        E_PUBCORE_EXPORT_ERROR = STATUS_SEVERITY_ERROR              << 30 |
                                 FACILITY_CONVFILE                  << 16 | 0x0015,


    }
}
