using System;
using System.IO;

namespace pellenix.system
{
    /// <summary>
    /// Temporary resources of the system
    /// </summary>
    public static class SystemTemporaryResources
    {
        #region Properties

        /// <summary>
        /// A new unique file name in the temporary folder; the file is not created
        /// </summary>
        public static String GenerateTempFullFileName
        {
            get { return Path.Combine(Path.GetTempPath(), String.Format("{0}.tmp", Guid.NewGuid().ToString("B"))); }
        }

        #endregion Properties
    }

    /// <summary>
    /// Housekeeping of the temporary working folders: each working folder pubcore_[id] has beside it
    /// an anchor file [folder].needDelete, held open while the folder is in use
    /// </summary>
    public class CleaningUp
    {
        #region Constants

        private const String c_anchorExtension  = ".needDelete";
        private const String c_workingFolders   = "pubcore_*";

        #endregion Constants

        #region Members

        protected String m_workingFolder;
        protected String m_folderName;

        #endregion Members

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public CleaningUp(String workingFolder, String folderName)
        {
            m_workingFolder = workingFolder;
            m_folderName    = folderName;
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Deletes the anchor file of the working folder, and the folder itself when deleteFolder is true.
        /// Returns String.Empty on success, otherwise the error message.
        /// </summary>
        public String DeleteWorkingFolders(String workingFolder, Boolean deleteFolder)
        {
            String errorMessage = String.Empty;
            String anchor = String.Format("{0}{1}", workingFolder, c_anchorExtension);

            try
            {
                if (File.Exists(anchor))
                {
                    File.Delete(anchor);
                }
            }
            catch (Exception ex)
            {
                errorMessage = String.Format("Could not delete file {0} because exception: {1}", anchor, ex.Message);
            }

            if (deleteFolder)
            {
                try
                {
                    Directory.Delete(workingFolder, true);
                }
                catch (Exception ex)
                {
                    if (errorMessage.Length > 0)
                    {
                        errorMessage += Environment.NewLine;
                    }

                    errorMessage += String.Format("Could not delete temporary folder {0} because exception: {1}", workingFolder, ex.Message);
                }
            }

            return errorMessage;
        }

        /// <summary>
        /// Removes the working folders left in the temporary folder that are not in use any more
        /// </summary>
        public static void RemovePreviousTempFolders()
        {
            RemoveUnusedFolders(Path.GetTempPath());
        }

        /// <summary>
        /// Removes the working folders left in the temporary sub folder folderName that are not in use any more
        /// </summary>
        public static void RemovePreviousTempFolders(String folderName)
        {
            RemoveUnusedFolders(Path.Combine(Path.GetTempPath(), folderName));
        }

        /// <summary>
        /// Removes the working folders not in use any more in the temporary sub folder folderName,
        /// then the sub folder itself when none of its working folders is in use
        /// </summary>
        public static void RemoveCENTROTempFolders(String folderName)
        {
            RemovePreviousTempFolders(folderName);

            try
            {
                String parentFolder = Path.Combine(Path.GetTempPath(), folderName);
                if (Directory.Exists(parentFolder) && Directory.GetFiles(parentFolder, String.Format("*{0}", c_anchorExtension)).Length == 0)
                {
                    Directory.Delete(parentFolder, true);
                }
            }
            catch (Exception)
            {
            }
        }

        private static void RemoveUnusedFolders(String parentFolder)
        {
            if (!Directory.Exists(parentFolder))
            {
                return;
            }

            String[] folders;
            try
            {
                folders = Directory.GetDirectories(parentFolder, c_workingFolders);
            }
            catch (Exception)
            {
                return;
            }

            foreach (String folder in folders)
            {
                try
                {
                    String anchor = String.Format("{0}{1}", folder, c_anchorExtension);
                    if (File.Exists(anchor))
                    {
                        if (IsAnchorHeld(anchor))
                        {
                            continue;
                        }

                        File.Delete(anchor);
                    }

                    Directory.Delete(folder, true);
                }
                catch (Exception)
                {
                }
            }
        }

        private static Boolean IsAnchorHeld(String anchor)
        {
            try
            {
                using (FileStream stream = File.Open(anchor, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    stream.Close();
                }

                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        #endregion Methods
    }
}
