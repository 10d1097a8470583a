/*
 * Downloads one URL to a local file in the background with WebClient, can report progress over a
 * ClientPipeSender, and lets a caller block until the download ends. StartDownload creates the
 * client, attaches the progress and completion handlers and begins the asynchronous transfer.
 * WaitForComplete then checks a ManualResetEvent once a second and returns when the completion
 * handler sets it or when TerminateDownload has raised the break flag. DownloadComplete decides
 * the outcome: a cancellation, a transfer error, a missing file or a file under 100 bytes all
 * count as failure. Dispose stops any running transfer, detaches the handlers and closes the
 * event.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Threading;
using pellenix.publisher.system;

namespace pellenix.publisher.core
{
    public class ImporterDownloader : IDisposable
    {
        protected string m_downloadURL = string.Empty;
        protected string m_filePath = string.Empty;
        /// <summary>
        /// Starts unset and is signalled only in DownloadComplete's finally block, so every
        /// completion path, failures included, releases WaitForComplete.
        /// </summary>
        protected ManualResetEvent m_downloadComplete = new ManualResetEvent(false);

        protected ClientPipeSender m_dataSender;
        /// <summary>
        /// Checked by WaitForComplete between one-second waits, so termination takes effect within
        /// about a second; setting it does not stop the transfer itself.
        /// </summary>
        protected bool m_isNeedBreak;
        protected bool m_success;
        protected string m_lastErrorMessage;
        protected double m_lastPercentage;
        protected WebClient m_webClient;

        public bool DownloadSuccess { get { return m_success; } }
        public string LastError { get { return m_lastErrorMessage; } }

        public ImporterDownloader(string downloadURL, string filePath, ClientPipeSender dataSender = null)
        {
            m_isNeedBreak = false;
            m_downloadURL = downloadURL;
            m_filePath = filePath;
            m_dataSender = dataSender;
        }

        public void Dispose()
        {
            DisposeDownload();
            m_downloadComplete.Close();
        }

        public void TerminateDownload()
        {
            m_isNeedBreak = true;
        }

        public void StartDownload()
        {
            m_webClient = new WebClient();
            // CacheIfAvailable lets a cached copy answer the request instead of fetching it again.
            m_webClient.CachePolicy = new RequestCachePolicy(RequestCacheLevel.CacheIfAvailable);
            m_webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadProgressChanged);
            m_webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadComplete);
            // Returns at once; progress and completion arrive later through the two handlers
            // attached above.
            m_webClient.DownloadFileAsync(new Uri(m_downloadURL), m_filePath);
        }

        public void WaitForComplete()
		{
			// wait until download is completed or until break is required
			while (!m_downloadComplete.WaitOne(1000))
            {
                if (m_isNeedBreak)
                {
                    break;
                }
            }
		}

        private void DisposeDownload()
        {
            if (m_webClient != null)
            {
                // Stops a transfer that is still running before the handlers are detached and the
                // client is disposed.
                if (m_webClient.IsBusy)
                {
                    m_webClient.CancelAsync();
                }
                m_webClient.DownloadProgressChanged -= new DownloadProgressChangedEventHandler(DownloadProgressChanged);
                m_webClient.DownloadFileCompleted -= new AsyncCompletedEventHandler(DownloadComplete);
                m_webClient.Dispose();
            }
        }

        public void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Converts the whole percentage to a fraction, for example 37 to 0.37, which is sent
            // only if it is more than 0.01 above the last stored fraction: a repeated 0.35 is
            // dropped, while 0.37 after 0.35 is sent.
            double percent = e.ProgressPercentage / 100.0;
            if (percent <= (m_lastPercentage + 0.01))
            {
                return;
            }
            if (m_dataSender != null)
            {
                m_dataSender.Send(CoreMessageType.State, CoreMessageVerbs.PercentageDownloaded, percent.ToString());
            }

            // track progress each 10%
            if (e.ProgressPercentage % 10 == 0)
            {
                m_lastPercentage = e.ProgressPercentage;
                System.Console.Out.Write("({0}%)", e.ProgressPercentage);
            }
            // Stored as a fraction so that the next comparison is between fractions.
            m_lastPercentage = percent;
        }

        public void DownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                // Success is assumed first, and each check below can clear it; a cancellation
                // leaves LastError as it was.
                m_success = true;
                if (e.Cancelled)
                {
                    m_success = false;
                    return;
                }
                if (e.Error != null)
                {
                    m_success = false;
                    m_lastErrorMessage = e.Error.Message;
                    return;
                }
                if (!File.Exists(m_filePath))
                {
                    m_success = false;
                    m_lastErrorMessage = "Download failed";
                    return;
                }
                FileInfo fi = new FileInfo(m_filePath);
                // Files shorter than 100 bytes are reported with the same message as a missing
                // file.
                if (fi == null || fi.Length < 100)
                {
                    m_success = false;
                    m_lastErrorMessage = "Download failed";
                    return;
                }
                m_success = true;
                m_lastErrorMessage = String.Empty;
            }
            finally
            {
                // Placed in finally so that the early returns above still release WaitForComplete.
                m_downloadComplete.Set(); // SET EVENT           
            }
        }
    }
}
