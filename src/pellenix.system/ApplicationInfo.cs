using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace pellenix.system
{
    /// <summary>
    /// Information about the running application: version, name and folders
    /// </summary>
    public static class ApplicationInfo
    {
        #region Constants

        private const String c_companyFolder = "Pellenix";

        #endregion Constants

        #region Methods

        /// <summary>
        /// Version of the assembly, formatted as "a.b.c.d"
        /// </summary>
        public static String GetVersion(Assembly assembly)
        {
            return assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Name of the assembly (e.g. "PubCore")
        /// </summary>
        public static String GetAppName(Assembly assembly)
        {
            return assembly.GetName().Name;
        }

        /// <summary>
        /// Folder the assembly has been loaded from
        /// </summary>
        public static String GetApplicationFolder(Assembly assembly)
        {
            return Path.GetDirectoryName(assembly.Location);
        }

        /// <summary>
        /// Folder of the application data: [ApplicationData]\Pellenix\[application name]\[subFolder]
        /// </summary>
        public static String GetApplicationDataFolder(Assembly assembly, String subFolder)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                c_companyFolder, GetAppName(assembly), subFolder);
        }

        /// <summary>
        /// Account the process runs under, as "DOMAIN\user"
        /// </summary>
        public static String GetProcessOwnerName()
        {
            return String.Format("{0}\\{1}", Environment.UserDomainName, Environment.UserName);
        }

        #endregion Methods
    }

    /// <summary>
    /// Identifier of this machine, the same on every run on the same machine
    /// </summary>
    public class ComputerID
    {
        #region Members

        protected Guid m_id;

        #endregion Members

        #region Constructor

        /// <summary>
        /// Computes the identifier from the machine name
        /// </summary>
        public ComputerID()
        {
            using (MD5 md5 = MD5.Create())
            {
                m_id = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant())));
            }
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// The identifier, formatted as a Guid
        /// </summary>
        public override String ToString()
        {
            return m_id.ToString("D").ToUpperInvariant();
        }

        #endregion Methods
    }
}
