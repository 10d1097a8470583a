/*
 * Launches an importer's installer executable with elevated rights and reports whether it ended
 * with exit code zero. The constructor only stores the descriptor, installer path, product name
 * and destination. Start builds the command line from the descriptor's InstallParameters format,
 * runs the process and blocks until it exits. When it fails, it leaves a message in
 * LastErrorMessage.
 */
using System;
using System.Net.Cache;
using System.Diagnostics;

using pellenix.system;
using pellenix.licensing;
using pellenix.import;

using pellenix.publisher.system;
using pellenix.publisher.system.exitCodeCollection;

namespace pellenix.publisher.core
{
    internal class ImporterInstaller
    {
        protected ImporterDescriptor m_impDescriptor;
        protected String   m_localInstallExe;
        protected String   m_productName;
        protected String   m_destinationFolder;

        protected String   m_lastErrorMessage;
        public    String   LastErrorMessage { get { return m_lastErrorMessage; } }

        public ImporterInstaller(ImporterDescriptor impDescriptor, String localInstallExe
                                  , String productName, String destinationFolder)
        {
            m_impDescriptor    = impDescriptor;
            m_localInstallExe  = localInstallExe;
            m_productName      = productName;
            m_destinationFolder= destinationFolder;
        }

        public Boolean Start()
        {
            // Quotes are stripped, so a destination given as "C:\Imp" is passed as C:\Imp. A null
            // destination stays null, and String.Format then renders it as an empty string.
            String destFolder = m_destinationFolder == null ? null : m_destinationFolder.Replace("\"", String.Empty);

            Process process = new Process();
            // The runas verb with shell execute asks Windows to start the installer elevated.
            // InstallParameters is a format string whose {0} receives the constant 1 and whose {1}
            // receives the cleaned destination.
            ProcessStartInfo pi = new ProcessStartInfo
                                    {
                                        FileName               = m_localInstallExe,
                                        UseShellExecute        = true,
                                        Verb                   = "runas",
                                        Arguments              = String.Format(m_impDescriptor.InstallParameters, 1, destFolder),
                                        WindowStyle            = ProcessWindowStyle.Normal
                                    };   

            process.EnableRaisingEvents = true;
            process.StartInfo = pi;

            try
            {
                // A false return from Start yields false without a message. A refused elevation or
                // a missing executable instead raises an exception, which is caught below and
                // recorded as "Installation failed: ...".
                if (process.Start())
                    process.WaitForExit();
                else
                    return false;
            }
            catch (Exception ex)
            {
                m_lastErrorMessage = String.Format("Installation failed: {0}", ex.Message);
                return false;
            }

            // Only exit code zero counts as success. Any other code, e.g. 2, is reported as
            // "Installation failed - Error code: 2".
            if (process.ExitCode != 0)
            {
                m_lastErrorMessage = String.Format("Installation failed - Error code: {0}", process.ExitCode);
                process.Dispose();
                return false;
            }

            process.Dispose();
            return true;
        }
    }
}
