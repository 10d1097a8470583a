// Stand-in for Pellenix's licensing library (pellenix.licensing), which asks a licence server.
// No licence server can be had here: this stand-in refuses every licence, whatever the arguments,
// files, dates or settings. Credentials and OptionalComponent are the plain data types of the library.
using System;
using System.Collections.Generic;

namespace pellenix.licensing
{
    public enum LicenseStatus
    {
        OK,
        REFUSED
    }

    /// <summary>
    /// Credentials of the client application that starts PubCore
    /// </summary>
    public class Credentials
    {
        public Guid AppID { get; set; }
        public String Signature { get; set; }
        public Int64 Timestamp { get; set; }
        public String AppName { get; set; }

        /// <summary>
        /// True when the application id, the signature and the timestamp are all given
        /// </summary>
        public Boolean IsComplete
        {
            get { return AppID != Guid.Empty && String.IsNullOrEmpty(Signature) == false && Timestamp > 0; }
        }
    }

    /// <summary>
    /// A licensed optional component (an importer), up to a maximum build
    /// </summary>
    public class OptionalComponent
    {
        public Int32 MaxBuild { get; set; }
    }

    /// <summary>
    /// The licence of an application: always refused
    /// </summary>
    public class License
    {
        #region Members

        private String m_lastErrorMsg;

        #endregion

        #region Properties

        public LicenseStatus Status { get { return LicenseStatus.REFUSED; } }
        public String LastErrorMsg { get { return m_lastErrorMsg; } }
        public List<Int32> OptionalComponentIDs { get { return new List<Int32>(); } }

        #endregion

        #region Constructors

        public License(String appName, Boolean checkIntegrity)
            : this(appName, String.Empty, checkIntegrity, false)
        {
        }

        public License(String appName, String licenseName, Boolean checkIntegrity, Boolean isContextOverridden)
        {
            m_lastErrorMsg = String.Format("No license server granted a license for {0} {1}", appName, licenseName).Trim();
        }

        #endregion

        #region Functions

        public Boolean Check(Credentials credentials)
        {
            return false;
        }

        public Boolean CheckImporterMaintenance(Guid clsid, String build)
        {
            return false;
        }

        #endregion
    }
}
