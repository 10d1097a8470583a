/*
 * Decides whether the publisher may run by building a License for the job and checking it against
 * the client credentials, all inside the constructor. Callers then read IsGranted, and use
 * LastError or Report to surface the reason for a refusal. LastError falls back to the License's
 * own message when none was set here and the license status is not OK.
 */
using System;
using pellenix.import;
using pellenix.licensing;
using pellenix.system;

using pellenix.publisher.system;
using pellenix.publisher.system.exitCodeCollection;

namespace pellenix.publisher.core
{
    /// <summary>
    /// Evaluate the validity of the license associated with application name
    /// </summary>
    public class LicenseEval
    {
        /// <summary>
        /// Name passed to every License constructed here. AppKey and AppID expose the other two
        /// constants statically.
        /// </summary>
        protected const String m_appName    = "PubCore";

        // AppKey associated with the appName entry in the license server configuration DB.
        protected const String	m_appKey		= "Pellenix PubCore";
        protected const Int32	m_productID		= 5;

        protected                  PubCoreJob     m_job;
        protected                  License        m_license;
        protected                  String         m_lastErrorMsg;
        protected                  PubCoreResult  m_res;

        protected                  Boolean        m_isGranted = false;
        public    Boolean        IsGranted   { get { return m_isGranted; } }

        public    String         LastError
        {
            get
            {
                    // When either null check in the constructor fired, the message is already set.
                    // The short-circuit then keeps the unset m_license from being read.
                    if (string.IsNullOrEmpty(m_lastErrorMsg) && m_license.Status != LicenseStatus.OK)
                        m_lastErrorMsg = m_license.LastErrorMsg;

                    return m_lastErrorMsg;
            }
        }

        public static         String         AppKey      { get { return m_appKey;    } }
        public static         Int32          AppID       { get { return m_productID; } }
        public                License        License     { get { return m_license; } }

        /// <summary>
        /// Constructor
        /// </summary>
        public LicenseEval(PubCoreJob job, PubCoreResult res)
        {
            m_job     = job;
            m_res     = res;

            // The result is checked before the job. On either failure no License is created and
            // IsGranted stays false.
            if (m_res == null)
            {
                m_lastErrorMsg = "PubCore License Evaluation Failed: Publishing result could not be applied";
                return;
            }
            if (m_job == null)
            {
                m_lastErrorMsg = "PubCore License Evaluation Failed: Publishing job not available";
                return;
            }

            // Without a custom license name, the license for the application name is used.
            // Otherwise the custom name and the job's context-override flag are passed as well.
            if (string.IsNullOrEmpty(m_job.CustomLicenseName))
                m_license = new License(m_appName, m_job.CheckLicenseIntegrity);
            else
                m_license = new License(m_appName, m_job.CustomLicenseName, m_job.CheckLicenseIntegrity, m_job.IsContextOverridden);

            // A license whose status is not OK is never checked. IsGranted stays false, and
            // LastError later copies the license's message.
            if (m_license.Status != LicenseStatus.OK)
                return;

            m_isGranted = m_license.Check(job.ClientCredentials);
            // With BypassLicense set no message is stored, because Publish runs the conversion
            // regardless of the grant in that case.
            if (m_isGranted == false && job.BypassLicense == false && string.IsNullOrEmpty(m_lastErrorMsg) == true)
                m_lastErrorMsg = String.Format("Client application license check failed. {0}", m_license.LastErrorMsg);
        }

        /// <summary>
        /// Report any publishing error encountered in the Publishing Result
        /// </summary>
        internal void Report(PubCoreResult res)
        {
            // Posts m_lastErrorMsg as it stands. The license's own message is copied into it only
            // once LastError has been read.
            res.AddEvent(PublishingResult.EventType.Error, PublishingResult.EventSource.CoreLicense, ErrorsAndWarnings.GenericFailure, m_lastErrorMsg, new String[0]);
        }
    }
}
