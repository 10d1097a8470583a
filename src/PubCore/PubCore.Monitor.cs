/*
 * Watches the process's private memory while a conversion runs and steps in when a configured
 * limit is crossed. MemChecker starts a MemThread loop on its own STA thread and later stops it
 * through the Break flag and a Join. The loop samples memory once a second and records each new
 * peak in the result's MaxMemUsage. Once the limit is exceeded while the conversion thread is
 * alive, it adds a critical event, sets the memory event shared with the converter and waits for
 * the conversion thread to finish. In every other case the loop ends only when monitorBreak is
 * called.
 */
using System;
using System.Diagnostics;
using System.Threading;
using pellenix.publisher.system;
using pellenix.publisher.system.exitCodeCollection;

namespace pellenix.publisher.core
{
    internal class MemChecker
    {
        #region Members

        protected PubCoreJob  m_job;
        protected Thread      m_monitorThreadHandle;
        protected MemThread   m_monitorThread;
        protected PubCoreResult m_res;

        #endregion

        public MemChecker(PubCoreJob job, PubCoreResult res)
        {
            m_job = job;
            m_res = res;
        }

        /// <summary>
        /// Start the monitor thread 
        /// </summary>
        /// <param name="conversionThread">the conversion thread</param>
        /// <param name="memoryEvent">event set when the memory limit is reached</param>
        public void monitorRun(Thread conversionThread, AutoResetEvent memoryEvent)
        {
            try
            {
                if (m_job != null)
                {
                    m_monitorThread = new MemThread(m_job, conversionThread, m_res, memoryEvent);
                    // The monitor thread shares the job, result and memory event with the
                    // converter. With a null job no thread is started, and monitorBreak later does
                    // nothing.
                    m_monitorThreadHandle = new Thread(m_monitorThread.monitorEngine);
                    m_monitorThreadHandle.SetApartmentState(ApartmentState.STA);
                    m_monitorThreadHandle.Start();
                }
            }
            catch (Exception e)
            {
                // Any failure creating or starting the thread is rethrown as an AggregateException
                // that carries only the inner message text.
                throw new AggregateException("Exception Error in MemChecker.monitorRun ...\r\n" + e.Message);
            }
        }

        /// <summary>
        /// Break the monitor thread.
        /// </summary>
        public void monitorBreak()
        {
            // If the loop already ended on its own, the thread is no longer alive and nothing
            // happens. Otherwise Join returns once the loop sees the flag, which can take up to
            // one sleep of about a second.
            if (m_monitorThreadHandle != null && m_monitorThreadHandle.IsAlive == true)
            {
                m_monitorThread.Break = true;
                m_monitorThreadHandle.Join();
            }
        }

        /// <summary>
        /// Nested thread class. This class monitors the work done on the main conversion thread
        /// </summary>
        public class MemThread
        {
            #region Members

            private Boolean       m_isBreak;
            private PubCoreJob    m_job;
            private Thread        m_conversionThread;
            private LogWriter     m_log;
            private PubCoreResult m_res;
            /// <summary>
            /// Peak private bytes seen so far. It starts at zero, so the first nonzero sample
            /// becomes the peak.
            /// </summary>
            private Int64         m_maxMemUsage;
            private AutoResetEvent m_memoryEvent;

            #endregion

            #region Properties

            /// <summary>
            /// Set by monitorBreak from another thread and polled by monitorEngine once per loop
            /// pass.
            /// </summary>
            public Boolean Break { get { return m_isBreak; } set { m_isBreak = value; } }

            #endregion

            #region Constructors

            /// <summary>
            /// Constructor. Create a memory checking thread to monitor the work done on the main conversion thread
            /// </summary>
            /// <param name="job">Conversion job, holds several high level information for the conversion</param>
            /// <param name="conversionThread">Conversion thread, this thread is monitored for memory consumption </param>
            public MemThread(PubCoreJob job, Thread conversionThread, PubCoreResult result, AutoResetEvent memoryEvent)
            {
                // A missing job throws at once, before any other field is stored.
                if (job == null)
                {
                    throw new AggregateException("Exception Error in MonitorThread constructor. job==null..");
                }

                m_isBreak = false;
                m_job = job;
                m_conversionThread = conversionThread;
                m_res = result;

                m_log = new LogWriter(job.LogSupport, job.LogPath);

                if (m_log == null)
                {
                    throw new AggregateException("Exception Error in MonitorThread constructor. m_log==null..");
                }

                m_memoryEvent = memoryEvent;
            }

            ~MemThread()
            {
                m_log = null;
            }
            #endregion

            #region Functions
            /// <summary>
            /// Method converted into seperate thread that execute that monitors memory usage
            /// </summary>
            public void monitorEngine()
            {
                Process currentProcess;
                Int64 memory_used;

                do
                {
                    currentProcess = Process.GetCurrentProcess();
                    // PrivateMemorySize64 is in bytes, while the job's limit is in megabytes and
                    // is scaled in the loop condition.
                    memory_used = currentProcess.PrivateMemorySize64;
                    if (memory_used > m_maxMemUsage)
                    {
                        m_maxMemUsage = memory_used;
                        m_res.MaxMemUsage = m_maxMemUsage;
                    }

                    // Break is read after the sample is recorded, so the stored peak includes the
                    // last reading taken before stopping.
                    if (m_isBreak)
                        return;

                    // Sampling continues while no limit is set (zero or less), while the
                    // conversion thread is missing or finished, or while usage stays within the
                    // limit. The loop therefore ends only through Break or an overrun during a
                    // live conversion. For a limit of 512 the bound is 512 × 1024 × 1024 =
                    // 536,870,912 bytes, so a sample of 600,000,000 bytes ends the loop.
                    Thread.Sleep(1000);
                }
                while (m_job.MemoryLimit <= 0 || m_conversionThread == null || m_conversionThread.IsAlive==false || memory_used <= (long)(m_job.MemoryLimit * 1024 * 1024));


                String errorMsg = "The Conversion process reached the maximum allowed memory usage.";
                // Limit and peak go into the event as tagged megabyte values, formatted with the
                // result's culture and at most four decimals. For example, 600,000,000 bytes gives
                // a peak of 572.2046.
                String limit = "<limit>" + m_job.MemoryLimit.ToString("0.####", m_res.Culture.NumberFormat) + "</limit>";
                String peak = "<peak>" + (memory_used / (1024f * 1024)).ToString("0.####", m_res.Culture.NumberFormat) + "</peak>";
                m_res.AddEvent(PublishingResult.EventType.Critical, PublishingResult.EventSource.MaxMemCheck, ErrorsAndWarnings.MaxMemHasBeenReached, errorMsg, limit, peak);

                // The converter is told through the memory event, and this thread then blocks
                // until the conversion thread ends. A concurrent monitorBreak therefore waits for
                // that as well.
                if (m_conversionThread != null && m_conversionThread.IsAlive == true)
                {
                    m_memoryEvent.Set();
                    m_conversionThread.Join();
                }
            }

            #endregion
        }
    }
}
