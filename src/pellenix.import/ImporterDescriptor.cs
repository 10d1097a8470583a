using System;
using System.Globalization;

namespace pellenix.import
{
    /// <summary>
    /// Description of an importer, as read from an importers list
    /// </summary>
    public class ImporterDescriptor
    {
        #region Properties

        /// <summary>
        /// Importer id (the optional component id of the licence)
        /// </summary>
        public Int32 Id { get; set; }

        public String Name { get; set; }

        /// <summary>
        /// Name shown to the user
        /// </summary>
        public String DisplayName { get; set; }

        /// <summary>
        /// Build, as written in the list (e.g. "4.1")
        /// </summary>
        public String Build { get; set; }

        /// <summary>
        /// Build parsed as a number (invariant culture), 0 when it does not parse
        /// </summary>
        public Double BuildNumber
        {
            get
            {
                Double buildNumber;
                return Double.TryParse(Build, NumberStyles.Float, CultureInfo.InvariantCulture, out buildNumber) ? buildNumber : 0;
            }
        }

        /// <summary>
        /// CLSID of the importer component
        /// </summary>
        public Guid Clsid { get; set; }

        /// <summary>
        /// Address of the installer
        /// </summary>
        public String DownloadUrl { get; set; }

        /// <summary>
        /// Format string of the installer arguments: {0} is filled with 1, {1} with the install folder
        /// </summary>
        public String InstallParameters { get; set; }

        #endregion Properties
    }
}
