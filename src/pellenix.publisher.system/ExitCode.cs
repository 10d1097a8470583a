using System;

namespace pellenix.publisher.system.exitCodeCollection
{
    /// <summary>
    /// Exit codes of PubCore. The success codes are 0; a more serious code has a bigger value.
    /// </summary>
    public enum ErrorsAndWarnings
    {
        NoError = 0,
        SUCCESS = 0,
        ENG_OK = 0,
        ENG_CANNOT_DELETE_WORK_DIR1 = 1,
        JOB__NO_OUTPUT = 2,
        ENG_TIME_LIMIT_EXCEEDED = 3,
        MaxMemHasBeenReached = 4,
        ENG_OUTPUT_ALREADY_EXISTS = 5,
        ENG_CANT_DELETE_OUTPUT = 6,
        ENG_DESTINATION_ACCESS_DENIED = 7,
        ENG_IMPORTFILE_NOT_FOUND = 8,
        JOB__INPUTFILE_NOT_FOUND = 9,
        ENG_DEFAULT_IMPORTER_NOT_FOUND = 10,
        ENG_LICENSE_IS_NOT_ALLOWED = 11,
        CONVERSION_ERROR = 12,
        ConversionError = 13,
        SAVING_OUTPUTFILES_DENIED = 14,
        GenericFailure = 15,
        Job = 16,
        INTERNAL_ERROR = 17
    }

    /// <summary>
    /// Exit code of a run: keeps the most serious code it has been given
    /// </summary>
    public class ExitCode
    {
        #region Members

        private ErrorsAndWarnings m_code = ErrorsAndWarnings.NoError;

        #endregion

        #region Functions

        /// <summary>
        /// Keeps the bigger of the current and the new code
        /// </summary>
        public void SetCode(ErrorsAndWarnings code)
        {
            if (code > m_code)
                m_code = code;
        }

        /// <summary>
        /// True while the code is the success code
        /// </summary>
        public Boolean Success()
        {
            return m_code == ErrorsAndWarnings.NoError;
        }

        /// <summary>
        /// The value returned by the program
        /// </summary>
        public Int32 ToInt32()
        {
            return (Int32)m_code;
        }

        #endregion
    }
}
