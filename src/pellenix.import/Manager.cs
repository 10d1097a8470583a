/*
 * Picks the importer for a file from XML lists of importers and reads an importer's default
 * options. The constructor takes three optional documents (installed importers, available
 * importers, default options) and the licensed importer ids. SelectImporterByFilename and
 * CheckAvailableImporter both reduce the file to its extension and call FindImporters, which scans
 * a list's importer elements in document order; only selection then applies the licence filter and
 * fills ErrorMessages. Reset swaps the installed list, so later selections see the new one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace pellenix.import
{
    /// <summary>
    /// Selects the importer of a file from the installed and available importers lists,
    /// and gives the default options of an importer
    /// </summary>
    public class Manager
    {
        #region Constants

        /// <summary>
        /// Importer and option element names are looked up in this namespace, so elements in no
        /// namespace or another one are not found; attributes are read without a namespace.
        /// </summary>
        private static readonly XNamespace s_xnsImporters = "http://www.pellenix.com/namespaces/importers";

        #endregion Constants

        #region Members

        protected XDocument     m_importersInfo;
        protected XDocument     m_availableImporterInfo;
        protected XDocument     m_defaultImporterOptions;
        protected List<Int32>   m_optionalComponentIDs;
        /// <summary>
        /// The same list object is returned by ErrorMessages, and only SelectImporterByFilename
        /// clears and fills it, so a caller holding the reference sees its contents change on the
        /// next selection.
        /// </summary>
        protected List<String>  m_errorMessages = new List<String>();

        #endregion Members

        #region Properties

        /// <summary>
        /// Reasons of the last failed importer selection
        /// </summary>
        public List<String> ErrorMessages { get { return m_errorMessages; } }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// Constructor. Any document may be null (not read); optionalComponentIDs lists the licensed importer ids
        /// (null or empty: every importer is allowed)
        /// </summary>
        public Manager(XDocument importersInfo, XDocument availableImporterInfo, XDocument defaultImporterOptions, List<Int32> optionalComponentIDs)
        {
            m_importersInfo             = importersInfo;
            m_availableImporterInfo     = availableImporterInfo;
            m_defaultImporterOptions    = defaultImporterOptions;
            m_optionalComponentIDs      = optionalComponentIDs;
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Returns the CLSID of the first licensed installed importer reading the file, with its id, name and build;
        /// otherwise Guid.Empty, and the reason in ErrorMessages
        /// </summary>
        public Guid SelectImporterByFilename(String file, out Int32 id, out String name, out String build)
        {
            // Cleared first so the messages describe only this call.
            m_errorMessages.Clear();

            id = 0;
            name = String.Empty;
            build = String.Empty;

            if (m_importersInfo == null || m_importersInfo.Root == null)
            {
                m_errorMessages.Add("The list of installed importers is not available");
                return Guid.Empty;
            }

            // Path.GetExtension keeps the leading dot, e.g. "part.STP" gives ".STP", so the
            // extensions attribute entries need the dot. A file without an extension gives an
            // empty string, which FindImporters turns into an empty list.
            String extension = Path.GetExtension(file);
            List<ImporterDescriptor> importers = FindImporters(m_importersInfo, extension);
            if (importers.Count == 0)
            {
                m_errorMessages.Add(String.Format("No installed importer reads '{0}' files", extension));
                return Guid.Empty;
            }

            // The first matching importer in list order that is licensed wins; a null or empty id
            // list licenses all of them. Example: matches with ids 7 then 9 and licensed ids {9}
            // return importer 9.
            foreach (ImporterDescriptor importer in importers)
            {
                if (m_optionalComponentIDs == null || m_optionalComponentIDs.Count == 0 || m_optionalComponentIDs.Contains(importer.Id))
                {
                    id = importer.Id;
                    name = importer.Name;
                    build = importer.Build;
                    return importer.Clsid;
                }
            }

            // Reached only when no matching importer is licensed; one message per matching
            // importer.
            foreach (ImporterDescriptor importer in importers)
            {
                m_errorMessages.Add(String.Format("Importer {0} is not licensed", importer.Name));
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Whether the available importers list offers an importer for the file; descriptor is that importer (null when none)
        /// </summary>
        public Boolean CheckAvailableImporter(String file, out ImporterDescriptor descriptor)
        {
            descriptor = null;

            // No licence filter and no error messages here; a null available list gives an empty
            // list and so false.
            List<ImporterDescriptor> importers = FindImporters(m_availableImporterInfo, Path.GetExtension(file));
            if (importers.Count > 0)
            {
                descriptor = importers[0];
            }

            return descriptor != null;
        }

        /// <summary>
        /// Takes the installed importers list again (after an install)
        /// </summary>
        public void Reset(XDocument importersInfo)
        {
            // Only the installed list is replaced; the available list, default options and
            // licensed ids stay as constructed.
            m_importersInfo = importersInfo;
        }

        /// <summary>
        /// Default options (name, value) of the importer; empty when none
        /// </summary>
        public Dictionary<String, String> GetDefaultOptions(Guid clsid)
        {
            Dictionary<String, String> options = new Dictionary<String, String>();

            if (m_defaultImporterOptions == null || m_defaultImporterOptions.Root == null)
            {
                return options;
            }

            // Every importer element with the requested clsid contributes, so repeated elements
            // merge and a later option with the same name overwrites an earlier one; an unparsable
            // clsid just does not match.
            foreach (XElement importerElement in m_defaultImporterOptions.Root.Elements(s_xnsImporters + "importer"))
            {
                Guid importerClsid;
                if (Guid.TryParse(GetAttribute(importerElement, "clsid"), out importerClsid) && importerClsid == clsid)
                {
                    foreach (XElement optionElement in importerElement.Elements(s_xnsImporters + "option"))
                    {
                        String optionName = GetAttribute(optionElement, "name");
                        // Options without a name attribute are skipped; a missing value is stored
                        // as an empty string.
                        if (optionName.Length > 0)
                        {
                            options[optionName] = GetAttribute(optionElement, "value");
                        }
                    }
                }
            }

            return options;
        }

        /// <summary>
        /// The importers of the list reading the extension, in the list order
        /// </summary>
        private static List<ImporterDescriptor> FindImporters(XDocument importersDocument, String extension)
        {
            List<ImporterDescriptor> importers = new List<ImporterDescriptor>();

            // A null document, a document without root or an empty extension gives an empty list,
            // which callers treat as no importer.
            if (importersDocument == null || importersDocument.Root == null || String.IsNullOrEmpty(extension))
            {
                return importers;
            }

            foreach (XElement importerElement in importersDocument.Root.Elements(s_xnsImporters + "importer"))
            {
                Guid clsid;
                // Entries without a parsable, non-empty clsid are ignored.
                if (!Guid.TryParse(GetAttribute(importerElement, "clsid"), out clsid) || clsid == Guid.Empty)
                {
                    continue;
                }

                String extensions = GetAttribute(importerElement, "extensions");
                // Entries are split on ';' and trimmed, and compared ignoring case, so ".stp;
                // .step" matches ".STEP". A missing attribute gives "", which never equals the
                // non-empty extension.
                foreach (String importerExtension in extensions.Split(';'))
                {
                    if (String.Equals(importerExtension.Trim(), extension, StringComparison.OrdinalIgnoreCase))
                    {
                        Int32 id;
                        // A missing or unparsable id leaves 0, so such an importer passes the
                        // licence check only when the id list is null, empty or contains 0.
                        Int32.TryParse(GetAttribute(importerElement, "id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out id);

                        ImporterDescriptor importer = new ImporterDescriptor();
                        importer.Id                 = id;
                        importer.Name               = GetAttribute(importerElement, "name");
                        importer.DisplayName        = GetAttribute(importerElement, "displayName");
                        importer.Build              = GetAttribute(importerElement, "build");
                        importer.Clsid              = clsid;
                        importer.DownloadUrl        = GetAttribute(importerElement, "downloadUrl");
                        importer.InstallParameters  = GetAttribute(importerElement, "installParameters");

                        importers.Add(importer);
                        // Stops at the first matching entry so an importer listing the extension
                        // twice is added once.
                        break;
                    }
                }
            }

            return importers;
        }

        private static String GetAttribute(XElement element, String name)
        {
            XAttribute attribute = element.Attribute(name);
            // A missing attribute becomes an empty string, so callers never get null from this
            // helper.
            return attribute == null ? String.Empty : attribute.Value;
        }

        #endregion Methods
    }
}
