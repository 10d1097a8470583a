using System;
using System.Text.RegularExpressions;

namespace pellenix.publisher.system
{
    public enum CoreMessageType
    {
        CoreOutput,
        CoreData,
        State,
        Question,
        Error,
        Info,
        Progress,
        Fatal
    }

    public enum CoreMessageVerbs
    {
        NULL,
        Text,
        Percentage,
        PercentageDownloaded,
        ResultPositive,
        Done
    }

    /// <summary>
    /// A message between PubCore and the program that called it, sent on a named pipe as one line:
    /// type|id|verb|data, with the line breaks of data escaped.
    /// </summary>
    public class CoreMessage
    {
        #region Members

        private CoreMessageType m_type;
        private Int32 m_id;
        private CoreMessageVerbs m_verb = CoreMessageVerbs.NULL;
        private String m_data = String.Empty;

        #endregion

        #region Properties

        public CoreMessageVerbs Verb { get { return m_verb; } }

        #endregion

        #region Constructors

        public CoreMessage(CoreMessageType type, Int32 id, CoreMessageVerbs verb, String data)
        {
            m_type = type;
            m_id = id;
            m_verb = verb;
            m_data = data ?? String.Empty;
        }

        /// <summary>
        /// Parses a line written by ToString(); an empty or unreadable line gives a message whose Verb is NULL
        /// </summary>
        public CoreMessage(String line)
        {
            String[] parts = String.IsNullOrEmpty(line) ? new String[0] : line.Split(new Char[] { '|' }, 4);
            if (parts.Length == 4 && Enum.TryParse(parts[0], out m_type) && Int32.TryParse(parts[1], out m_id) && Enum.TryParse(parts[2], out m_verb))
                m_data = Regex.Replace(parts[3], @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value);
            else
                m_verb = CoreMessageVerbs.NULL;
        }

        #endregion

        public override String ToString()
        {
            return String.Format("{0}|{1}|{2}|{3}", m_type, m_id, m_verb, m_data.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n"));
        }
    }
}
