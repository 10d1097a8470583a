using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Reflection;

using pellenix.system;

namespace pellenix.publisher.core
{
    /// <summary>
    /// This class writes a log file. Each entry may be prefixed with a time stamp.
    ///
    /// The data is written only if the log flag is true. 
    /// The directory of the log file is created if it does not exist.
    /// </summary>
    public class LogWriter
    {
        #region Members

        private  Boolean    m_logSupport;
        protected String    m_lastError;
        public    String    LastError   { get { return m_lastError; } }

        #endregion

        #region Properties

        /// <summary>
        /// The field initializer runs before either constructor body, so both constructors start
        /// from this default path in the application data folder.
        /// </summary>
        private  String m_logPath = Path.Combine(ApplicationInfo.GetApplicationDataFolder(Assembly.GetExecutingAssembly(), ""), "PubCore.log");


        public String LogPath
        {
            get
            {
                return m_logPath;
            }
            set
            {
                // A null or empty value is ignored and the previous path is kept. Setting a path
                // here does not create its directory, unlike the constructors.
                if (string.IsNullOrEmpty(value) == false)
                    m_logPath = value;
            }
        }

        public Boolean LogSupport
        {
            get
            {
                return m_logSupport;
            }
            set
            {
                m_logSupport = value;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logSupport">true means 
        /// logging </param>
        /// <param name="filePath">full path to log file.
        ///                        if log file is empty
        ///                         default PubCore.log file is used 
        ///                         in the application data folder</param>
        public LogWriter(Boolean logSupport, String filePath)
        {
            m_logSupport = logSupport;

            // Same rule as the LogPath setter: an empty argument keeps the default path.
            if (string.IsNullOrEmpty(filePath) == false)
                m_logPath = filePath;

            // A failure to create the directory is stored in LastError and not thrown, so
            // construction never fails on it.
            try
            {
                if (Directory.Exists(Path.GetDirectoryName(m_logPath)) == false)
                    Directory.CreateDirectory(Path.GetDirectoryName(m_logPath));
            }
            catch (Exception e)
            {
                m_lastError = e.Message;
            }
        }

        /// <summary>
        /// Constructor. Allows to create a default log file in 
        /// the application data folder 
        /// (unless LogPath is initialized) 
        /// </summary>
        public LogWriter()
        {
            m_logSupport = true;

            try
            {
                if (Directory.Exists(Path.GetDirectoryName(m_logPath)) == false)
                    Directory.CreateDirectory(Path.GetDirectoryName(m_logPath));
            }
            catch (Exception e)
            {
                m_lastError = e.Message;
            }
        }

        #endregion

        #region Functions

        /// <summary>
        /// Delete the log file
        /// </summary>
        public Boolean DeleteLog()
        {
            // When logging is off, every operation returns false without touching the file. False
            // therefore does not by itself mean an I/O error.
            if (m_logSupport == false)
                return false;

            try
            {
                // A log file that does not exist counts as successfully deleted.
                if (File.Exists(m_logPath) == true)
                    File.Delete(m_logPath);
            }
            catch (Exception e)
            {
                m_lastError = e.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes to log string - logData and using parameters
        /// </summary>
        /// <param name="logData">string to write in log</param>
        /// <param name="dateTime">user-defined date time</param>
        /// <param name="timeStamp">add timeStamp or not</param>
        /// <returns>success of opearation</returns>
        public Boolean Add(String logData, DateTime dateTime, bool timeStamp)
        {
            if (m_logSupport == false)
                return false;

            try
            {
                StringBuilder sb = new StringBuilder();

                // The stamp is the given time converted to local time, in the current culture's
                // default format. It is bracketed and followed by a space, as in "[<time>] text"
                // plus Environment.NewLine.
                if (timeStamp == true)
                {
                    String user_time;
                    if (Equals(dateTime, null))
                        user_time = '[' + DateTime.Now.ToLocalTime().ToString() + ']';
                    else
                        user_time = '[' + dateTime.ToLocalTime().ToString() + ']';
                    sb.Append(user_time + ' ');
                }
                sb.Append(logData);
                sb.AppendLine();

                // Up to 20 attempts with a 300 ms pause each, so a file held by another writer is
                // waited on for about 6 seconds. Only the last failure's message is kept in
                // LastError.
                for (int i = 0; i < 20; ++i)
                {
                    try
                    {
                        //Create text file
                        using (TextWriter tw = TextWriter.Synchronized(System.IO.File.AppendText(m_logPath)))
                        {
                            tw.Write(sb.ToString());
                        }
                        return true;
                    }
                    catch (Exception ex)
                    {
                        m_lastError = ex.Message;
                        Thread.Sleep(300);
                    }
                }
            }
            catch (Exception e)
            {
                m_lastError = e.Message;
                return false;
            }

            // Reached only when all 20 attempts failed.
            return false;
        }

        /// <summary>
        /// Writes to log string - logData and using parameters
        /// </summary>
        /// <param name="log_data">string to write in log</param>
        /// <param name="time_stamp">add timeStamp or not</param>
        /// <returns>success of opearation</returns>
        public Boolean Add(String log_data, Boolean time_stamp)
        {
            if (m_logSupport == false)
                return false;

            // This overload always stamps with the current time.
            return this.Add(log_data, DateTime.Now, time_stamp);
        }

        /// <summary>
        /// Writes to log string - logData with timeStamp added
        /// </summary>
        /// <param name="logData">string to write in log</param>
        /// <returns>success of opearation</returns>
        public Boolean Add(String logData)
        {
            if (m_logSupport == false)
                return false;

            return this.Add(logData, true);
        }

        /// <summary>
        /// Append in the log file the following line 
        /// "Conversion Log is started: [System.DateTime.Now.ToLocalTime()]" 
        /// between two separator lines
        /// </summary>
        /// <returns>success of opearation</returns>
        public Boolean StartBlock()
        {
            if (m_logSupport == false)
                return false;

            return this.AddStaticBlock("Conversion Log is started:");
        }

        /// <summary>
        /// Append in the log file the following line 
        /// "Conversion Log is ended: [System.DateTime.Now.ToLocalTime()]"  
        /// between two separator lines
        /// </summary>
        /// <returns>success of opearation</returns>
        public Boolean EndBlock()
        {
            if (m_logSupport == false)
                return false;

            return this.AddStaticBlock("Conversion Log is ended:");
        }

        /// <summary>
        /// Writes a separator line, then the message with the local time, then another separator.
        /// It uses the same 20 x 300 ms retry as Add.
        /// </summary>
        private Boolean AddStaticBlock(String conversionLogMsg)
        {
            if (m_logSupport == false)
                return false;

            DateTime date_time = System.DateTime.Now.ToLocalTime();
            StringBuilder sb = new StringBuilder();
            sb.Append("========================================================================");
            sb.AppendLine();
            // The time is formatted with the current culture through string concatenation, not
            // with the bracketed stamp used by Add.
            sb.Append(conversionLogMsg + ' ' + date_time);
            sb.AppendLine();
            sb.Append("========================================================================");
            sb.AppendLine();

            try
            {
                for (int i = 0; i < 20; ++i)
                {
                    try
                    {
                        //Create text file
                        using (TextWriter tw = TextWriter.Synchronized(System.IO.File.AppendText(m_logPath)))
                        {
                            tw.Write(sb.ToString());
                        }
                        return true;
                    }
                    catch (Exception ex)
                    {
                        m_lastError = ex.Message;
                        Thread.Sleep(300);
                    }
                }
            }
            catch (Exception e)
            {
                m_lastError = e.Message;
                return false;
            }

            return false;
        }


        #endregion
    }
}
