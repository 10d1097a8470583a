/*
 * Builds the XML result of a publishing run and adds to it as the run goes on. InitializeResultXML
 * has to be called first: it creates the root element and its events list, and every later method
 * writes through m_rootElementXML. Events go in through AddEvent, the conversion times through
 * ConversionStart and ConversionStop, and the outcome through SetResult. Finalizing then sets the
 * root's overall success, which is false when SetResult reported failure or when any event has an
 * error type.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace pellenix.publisher.system
{
    /// <summary>
    /// The result XML of a publishing run: its events, the conversion's outcome and times
    /// </summary>
    public class PublishingResult
    {
        #region Enums and nested types

        /// <summary>
        /// Some severities have more than one spelling. Finalizing counts Error, ERROR,
        /// CRITICALERROR, Critical and FATALERROR as failures, and the other five types never
        /// affect success.
        /// </summary>
        public enum EventType
        {
            Notification,
            Info,
            INFORMATION,
            Warning,
            WARNING,
            Error,
            ERROR,
            CRITICALERROR,
            Critical,
            FATALERROR
        }

        public enum EventSource
        {
            PubCore,
            PUBCORE,
            PUBPROC,
            PUBRESULT,
            Publisher,
            PrePublishing,
            PostPublishing,
            CoreLicense,
            MaxMemCheck,
            Limits
        }

        /// <summary>
        /// Engine error types (ISFError.Type)
        /// </summary>
        public enum SFSuccesType
        {
            /// <summary>
            /// Other has no explicit value, so it takes 3.
            /// </summary>
            sgstBase = 0,
            sgstWarning = 1,
            sgstError = 2,
            Other
        }

        /// <summary>
        /// Errors of the job file and of the arguments
        /// </summary>
        public enum ErrorsAndWarnings
        {
            E_NO_ERROR,
            E_INVALID_ARGS,
            E_INVALID_INI,
            E_CANNOT_OPEN_PUBLISHING_FILE,
            E_READ_PUBLISHING_FILE,
            E_CREATE_DIR_RESULT,
            E_ACCESS_RIGHT_RESULT,
            E_FILE_LOCKED_RESULT
        }

        /// <summary>
        /// An event collected before the result exists
        /// </summary>
        public class resEvent
        {
            public EventType Type { get; set; }
            /// <summary>
            /// The code is typed as Enum, so it can hold a value of any of the enums.
            /// </summary>
            public Enum Code { get; set; }
            public String Desc { get; set; }
        }

        #endregion

        #region Members

        /// <summary>
        /// Every element name is qualified with this namespace. Attributes are left unqualified.
        /// </summary>
        protected XNamespace m_pc = "http://www.pellenix.com/namespaces/publishing";
        protected XDocument m_xml;
        /// <summary>
        /// Stays null until InitializeResultXML runs, so calling any other method before it throws
        /// a NullReferenceException.
        /// </summary>
        protected XElement m_rootElementXML;
        protected Boolean m_bResult;
        protected String m_sourceFile;
        protected String m_destinationFile;
        protected CultureInfo m_international = CultureInfo.InvariantCulture;
        /// <summary>
        /// Set when the object is built, not when the XML is created. The copy constructor keeps
        /// the original time.
        /// </summary>
        protected DateTime m_dtPubTime = DateTime.Now;
        protected Int64 m_maxMemUsage;

        #endregion

        #region Properties

        public XDocument XML { get { return m_xml; } }
        public CultureInfo Culture { get { return m_international; } }
        public Int64 MaxMemUsage { get { return m_maxMemUsage; } set { m_maxMemUsage = value; } }

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves the XML null. InitializeResultXML has to follow.
        /// </summary>
        public PublishingResult()
        {
        }

        /// <summary>
        /// Copy constructor: the XML is copied deeply
        /// </summary>
        public PublishingResult(PublishingResult other)
        {
            m_pc = other.m_pc;
            m_xml = new XDocument(other.m_xml);
            // Points the root at the copy's own root. Without this, AddEvent on the copy would
            // still write into the original document.
            m_rootElementXML = m_xml.Root;
            m_bResult = other.m_bResult;
            m_sourceFile = other.m_sourceFile;
            m_destinationFile = other.m_destinationFile;
            m_international = other.m_international;
            m_dtPubTime = other.m_dtPubTime;
            m_maxMemUsage = other.m_maxMemUsage;
        }

        #endregion

        #region Functions

        /// <summary>
        /// Creates the result XML with its (empty) list of events
        /// </summary>
        public void InitializeResultXML(EventSource source)
        {
            // Reads the source and destination fields as they are at this call, and later changes
            // to them do not show. A null field gives an empty element.
            m_rootElementXML = new XElement(m_pc + "publishingResult",
                                            new XAttribute("source", source),
                                            new XAttribute("pubTime", m_dtPubTime),
                                            new XElement(m_pc + "sourceFile", m_sourceFile),
                                            new XElement(m_pc + "destinationFile", m_destinationFile),
                                            new XElement(m_pc + "events"));
            // Calling this again replaces the document, so any events already added are lost.
            m_xml = new XDocument(m_rootElementXML);
        }

        /// <summary>
        /// Adds an event; each detail is an XML fragment such as "&lt;limit&gt;300&lt;/limit&gt;"
        /// </summary>
        public void AddEvent(EventType type, EventSource source, Enum code, String desc, params String[] details)
        {
            // The description comes first, then one element per detail. XElement.Parse throws on a
            // malformed fragment or one with several roots. A fragment with no namespace stays
            // outside m_pc. If details is null, Select throws.
            AddEvent(type, source, code, new XElement[] { new XElement(m_pc + "description", desc) }.Concat(details.Select(XElement.Parse)).ToArray());
        }

        /// <summary>
        /// Adds an event with the given content
        /// </summary>
        public void AddEvent(EventType type, EventSource source, Enum code, params XElement[] content)
        {
            // Writes the code as its enum name. Finalizing later parses the type attribute back,
            // so that attribute must keep holding an EventType name.
            m_rootElementXML.Element(m_pc + "events").Add(new XElement(m_pc + "event",
                                                                        new XAttribute("type", type),
                                                                        new XAttribute("source", source),
                                                                        new XElement(m_pc + "exitcode", code),
                                                                        content));
        }

        /// <summary>
        /// Records when the conversion began
        /// </summary>
        public void ConversionStart()
        {
            // SetAttributeValue replaces any earlier value, so a second call keeps only the latest
            // local time.
            m_rootElementXML.SetAttributeValue("conversionStart", DateTime.Now);
        }

        /// <summary>
        /// Records when the conversion ended
        /// </summary>
        public void ConversionStop()
        {
            m_rootElementXML.SetAttributeValue("conversionStop", DateTime.Now);
        }

        /// <summary>
        /// Records the conversion's outcome and its details
        /// </summary>
        public void SetResult(EventSource source, Boolean success, params XElement[] content)
        {
            // Each call adds another result element, but only the last call's success is kept
            // here.
            m_bResult = success;
            m_rootElementXML.Add(new XElement(m_pc + "result", new XAttribute("source", source), new XAttribute("success", success), content));
        }

        /// <summary>
        /// Completes the XML: end time, overall success and peak memory
        /// </summary>
        public void Finalizing()
        {
            EventType[] errors = { EventType.Error, EventType.ERROR, EventType.CRITICALERROR, EventType.Critical, EventType.FATALERROR };
            // Example: if the last SetResult passed true and the events are one Warning and one
            // ERROR, the result is false. With only the Warning it would be true. An event with no
            // type attribute makes Enum.Parse throw.
            Boolean success = m_bResult && !m_rootElementXML.Element(m_pc + "events").Elements()
                                                .Any(e => errors.Contains((EventType)Enum.Parse(typeof(EventType), (String)e.Attribute("type"))));

            m_rootElementXML.SetAttributeValue("end", DateTime.Now);
            // This attribute sits on the root and is separate from the success attribute of the
            // result element. Calling Finalizing again overwrites all three attributes.
            m_rootElementXML.SetAttributeValue("success", success);
            m_rootElementXML.SetAttributeValue("maxMemUsage", m_maxMemUsage);
        }

        #endregion
    }
}
