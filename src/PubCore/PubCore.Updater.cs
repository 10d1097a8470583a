/*
 * Fetches an importer list as XML from an update server. Perform stores the base URI, query
 * template, list type and message format. GetImportersList then fills the placeholders, downloads
 * and parses the document on a worker thread, and blocks until it ends. The text is left in
 * ImportersListXML.
 */
using System;
using System.IO;
using System.Net.Cache;
using System.Xml;
using System.Xml.Linq;
using System.Threading;
using System.Linq;

using pellenix.system;
using pellenix.licensing;
using pellenix.import;

using pellenix.publisher.system;
using pellenix.publisher.system.exitCodeCollection;

namespace pellenix.publisher.core
{
    internal class ImporterListUpdater
    {
        public enum ImporterListType
        {
              RELEASE
            , BETA
        }

        public enum MessageFormat
        {
              JSON
            , XML
        }

        private Uri            m_updaterUri;
        private String         m_updaterUriFormatString;
        private ImporterListType m_listType;
        private MessageFormat  m_msgFormat;

        private Thread         m_xmlListDownloadThread;
        private String         m_importersListXML = String.Empty;
        public string ImportersListXML { get { return m_importersListXML; } }

        public void Perform(String serverAddress, String contextAppName, ImporterListType listType = ImporterListType.BETA, MessageFormat msgFormat = MessageFormat.XML, String updaterFormatString = "{BaseUri}?role={role}&result={result}")
        {
            // The server address and context name are joined with no separator. The Uri
            // constructor throws at once if the result is not an absolute URI.
            Perform_Internal(new Uri(serverAddress + contextAppName, UriKind.Absolute), updaterFormatString, listType, msgFormat);
        }

        private void Perform_Internal(Uri updaterUri, String updaterFormatString, ImporterListType listType, MessageFormat msgFormat)
        {
            m_updaterUri = updaterUri;
            m_updaterUriFormatString = updaterFormatString;

            m_listType = listType;
            m_msgFormat = msgFormat;

            m_xmlListDownloadThread = null;
        }

        /// <summary>
        /// Replaces every case-insensitive occurrence of {key}, resuming the search at the position
        /// of the last replacement. With key role and value beta, "x?role={ROLE}" becomes
        /// "x?role=beta".
        /// </summary>
        private static String ReplaceUriVariable(String uri, String key, Object value)
        {
            key = "{" + key + "}";
            
            Int32 index = 0;
            while (index != -1)
            {
                index = uri.IndexOf(key, index, uri.Length - index, StringComparison.InvariantCultureIgnoreCase);
                
                if (index != -1)
                {
                    uri = uri.Substring(0, index) + value + uri.Substring(index + key.Length);
                }
            }

            return uri;
        }

        public void GetImportersList()
        {
            // The worker thread is joined right away, so the caller waits for the whole download.
            m_xmlListDownloadThread = new Thread(new ThreadStart(UpdateImporterListEngine));
            m_xmlListDownloadThread.Start();
            m_xmlListDownloadThread.Join();
        }

        private void UpdateImporterListEngine()
        {
            // Any failure is swallowed, leaving ImportersListXML at its previous value, which is
            // empty until a download succeeds.
            try
            {
                String uriString = m_updaterUriFormatString;

                // With the default template, list type BETA and format XML, a base B yields
                // B?role=beta&result=xml.
                uriString = ReplaceUriVariable(uriString, "BaseUri", m_updaterUri.OriginalString);
                uriString = ReplaceUriVariable(uriString, "role", m_listType.ToString().ToLower());
                uriString = ReplaceUriVariable(uriString, "result", m_msgFormat.ToString().ToLower());

                // DTDs are refused and whitespace nodes dropped. XmlReader.Create fetches the URI
                // itself, and the parsed document is stored as indented text.
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, IgnoreWhitespace = true };
                using (XmlReader reader = XmlReader.Create(uriString, settings))
                    m_importersListXML = XDocument.Load(reader).ToString();
            }
            catch (Exception)
            {
            }
        }
    }
}
