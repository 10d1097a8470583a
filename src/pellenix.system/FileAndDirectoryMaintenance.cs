using System;
using System.IO;

namespace pellenix.system
{
    /// <summary>
    /// Result of FileAndDirectoryMaintenance.CheckPathIsValid
    /// </summary>
    public enum CheckPathResult
    {
        SUCCESS,
        FAIL_CREATE_DIR,
        FAIL_ACCESS_RIGHTS,
        FAIL_UNC_PATH,
        FAIL_FILE_LOCKED
    }

    /// <summary>
    /// Checks that files can be written at given paths
    /// </summary>
    public static class FileAndDirectoryMaintenance
    {
        #region Methods

        /// <summary>
        /// Checks that the folder of the file path exists (it is created when missing) and that a file can be written in it.
        /// On failure returns false and the reason in error; error is null on success.
        /// </summary>
        public static Boolean CheckFolderAccessRights(String path, out Exception error)
        {
            error = null;

            if (String.IsNullOrEmpty(path))
            {
                error = new ArgumentException("The path is null or empty.", "path");
                return false;
            }

            try
            {
                String folder = Path.GetDirectoryName(Path.GetFullPath(path));
                if (String.IsNullOrEmpty(folder))
                {
                    throw new ArgumentException(String.Format("The path '{0}' has no folder part.", path), "path");
                }

                Directory.CreateDirectory(folder);

                // write a probe file, deleted as soon as it is closed
                String probeFile = Path.Combine(folder, String.Format("{0}.tmp", Guid.NewGuid().ToString("N")));
                using (FileStream probe = new FileStream(probeFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                    probe.WriteByte(0);
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }

        /// <summary>
        /// Checks that a file can be written at path. Never throws.
        /// On failure returns false, the reason in exceptionMessage and the kind of failure in result.
        /// </summary>
        public static Boolean CheckPathIsValid(String path, out String exceptionMessage, out CheckPathResult result)
        {
            exceptionMessage = String.Empty;
            result = CheckPathResult.SUCCESS;

            // form of the path
            String folder;
            try
            {
                if (String.IsNullOrEmpty(path))
                {
                    throw new ArgumentException("The path is null or empty.");
                }

                if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || Path.GetFileName(path).IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    throw new ArgumentException(String.Format("The path '{0}' contains invalid characters.", path));
                }

                folder = Path.GetDirectoryName(Path.GetFullPath(path));
                if (String.IsNullOrEmpty(folder))
                {
                    throw new ArgumentException(String.Format("The path '{0}' has no folder part.", path));
                }
            }
            catch (Exception ex)
            {
                exceptionMessage = ex.Message;
                result = CheckPathResult.FAIL_UNC_PATH;
                return false;
            }

            // folder
            if (!Directory.Exists(folder))
            {
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception ex)
                {
                    exceptionMessage = ex.Message;
                    result = CheckPathResult.FAIL_CREATE_DIR;
                    return false;
                }
            }

            Exception error;
            if (!CheckFolderAccessRights(path, out error))
            {
                exceptionMessage = error.Message;
                result = CheckPathResult.FAIL_ACCESS_RIGHTS;
                return false;
            }

            // existing file
            if (File.Exists(path))
            {
                try
                {
                    using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        stream.Close();
                    }
                }
                catch (IOException ex)
                {
                    exceptionMessage = ex.Message;
                    result = CheckPathResult.FAIL_FILE_LOCKED;
                    return false;
                }
                catch (Exception ex)
                {
                    exceptionMessage = ex.Message;
                    result = CheckPathResult.FAIL_ACCESS_RIGHTS;
                    return false;
                }
            }

            return true;
        }

        #endregion Methods
    }
}
