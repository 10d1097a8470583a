/*
 * Writes messages, one line each, to a named pipe on the local machine as an outbound-only client.
 * Unlike the reader, it connects in the constructor with a fixed 100 millisecond wait, so a sender
 * works only if the server end is already listening when it is built; otherwise the error is
 * recorded and every Send returns 0. Send formats a CoreMessage, writes it as a line and flushes,
 * and Close releases the writer and then the pipe. Errors are kept in ListErrorMessages rather
 * than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using pellenix.publisher.system;

namespace pellenix.publisher.core
{
    public class ClientPipeSender
    {
        protected NamedPipeClientStream m_pipeOut;
        protected StreamWriter m_pipeOutStream;
        /// <summary>
        /// Counts successful sends; Send returns the incremented value, so the first success
        /// returns 1 and the second returns 2.
        /// </summary>
        protected int m_msgCounter;
		protected bool m_isValid;
        public bool IsConnected { get { return m_pipeOut == null ? false : m_pipeOut.IsConnected; } }
        public List<string> ListErrorMessages { get; private set; }

        public ClientPipeSender(string pipeName)
        {          
            ListErrorMessages = new List<string>();
            // A null or blank name leaves the sender unconnected, with m_isValid false and no
            // error recorded.
            if (string.IsNullOrWhiteSpace(pipeName))
            {
                return;
            }
            try
            {
                m_pipeOut = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);

                // Connect to the pipe or wait until the pipe is available.
                m_pipeOut.Connect(100);

                m_pipeOutStream = new StreamWriter(m_pipeOut);
				// Reached only when both the connection and the writer were created, which is the
				// only way Send can write.
				m_isValid = true;
            }
            catch (Exception e)
            {
                ListErrorMessages.Add(e.Message);               
            }
        }

        public void Close()
        {
            try
            {
                if (m_pipeOutStream != null)
                {
                    // Closing the writer flushes any pending text before the pipe goes away, and
                    // nulling both references makes a repeated Close harmless.
                    m_pipeOutStream.Close();
                    m_pipeOutStream.Dispose();
                    m_pipeOutStream = null;
                }
                if (m_pipeOut != null)
                {
                    m_pipeOut.Close();
                    m_pipeOut.Dispose();
                    m_pipeOut = null;
                }
            }
            catch (Exception ex)
            {
                ListErrorMessages.Add(ex.Message);
            }
        }

        /// <summary>
        /// Returns 0 when the sender never connected, -1 when writing or flushing throws, with the
        /// message recorded, and otherwise the running count of sent messages.
        /// </summary>
        public int Send(CoreMessageType type, CoreMessageVerbs verbs, string data)
		{
			if (!m_isValid)
			{
                return 0;
			}

            try
            {
                CoreMessage cmdToUI = new CoreMessage(type, -1, verbs, data);
                m_pipeOutStream.WriteLine(cmdToUI.ToString());
                // Flushing pushes the line into the pipe at once, so the reader's ReadLine on the
                // other end can return without waiting for the buffer to fill.
                m_pipeOutStream.Flush();
                return ++m_msgCounter;
            }
            catch (Exception ex)
            {
                ListErrorMessages.Add(ex.Message);
            }
            return -1;
        }
    }
}
