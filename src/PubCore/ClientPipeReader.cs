/*
 * Reads text messages, one per line, from a named pipe on the local machine as an inbound-only
 * client and wraps each line in a CoreMessage. Connect must succeed before Read does anything,
 * because it builds the pipe stream and a StreamReader over it and sets the valid flag that Read
 * checks. Close clears that flag and disposes the reader and then the pipe, and the finalizer
 * calls Close as well. Failures are not thrown: exception messages collect in ListErrorMessages,
 * and callers see false or a message built from empty text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using pellenix.publisher.system;

namespace pellenix.publisher.core
{
    public class ClientPipeReader
    {
        protected NamedPipeClientStream m_pipeReader;
        protected StreamReader m_reader;
        /// <summary>
        /// Set only by a successful Connect and cleared by Close; Read checks this flag rather than
        /// checking the streams for null.
        /// </summary>
        protected bool m_isValid;
        protected string m_pipeName = string.Empty;
        public bool IsConnected { get { return m_pipeReader == null ? false : m_pipeReader.IsConnected; } }
        public List<string> ListErrorMessages { get; private set; }

        public ClientPipeReader(string pipeName)
        {
            ListErrorMessages = new List<string>();
            m_pipeName = pipeName;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~ClientPipeReader()
        {
            Close();
        }

        /// <summary>
        /// Blocks for up to timeOut milliseconds waiting for the server end; on a timeout or any
        /// other exception the message is recorded and false is returned.
        /// </summary>
        public bool Connect(int timeOut)
        {
            try
            {
                // "." names the local machine; the pipe is opened for reading only.
                m_pipeReader = new NamedPipeClientStream(".", m_pipeName, PipeDirection.In);

                // Connect to the pipe or wait until the pipe is available.
                m_pipeReader.Connect(timeOut);
                m_reader = new StreamReader(m_pipeReader);

                m_isValid = true;
                return true;
            }
            catch (Exception e)
            {
                ListErrorMessages.Add(e.Message);
                return false;
            }
        }

        public void Close()
        {
            // Cleared first so that a later Read returns an empty message even if disposal below
            // throws.
            m_isValid = false;
            try
            {
                // The reader is disposed before the pipe it wraps, and both references are nulled
                // so a second Close, such as the finalizer's after an explicit call, does nothing
                // more.
                if (m_reader != null)
                {
                    m_reader.Dispose();
                    m_reader = null;
                }
                if (m_pipeReader != null)
                {
                    m_pipeReader.Close();
                    m_pipeReader.Dispose();
                    m_pipeReader = null;
                }
            }
            catch (Exception ex)
            {
                ListErrorMessages.Add(ex.Message);
            }
        }

        /// <summary>
        /// Blocks until a whole line arrives; when not connected, or when ReadLine throws, an empty
        /// string is wrapped, and at end of stream ReadLine's null is passed on as is.
        /// </summary>
        public CoreMessage Read()
        {
            var result = string.Empty;            
            if (!m_isValid)
            {
                return new CoreMessage(result);
            }

            try
            {
                result = m_reader.ReadLine();
            }
            catch (Exception ex)
            {
                ListErrorMessages.Add(ex.Message);
            }

            CoreMessage cmdFromUI = new CoreMessage(result);
                   
            return cmdFromUI;
        }        

    }
}
