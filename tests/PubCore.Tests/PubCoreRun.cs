/*
 * Gives each test a folder of its own under the temp path. Write, WriteJob and Combine create
 * input files there. Run copies the built PubCore.exe, its importer list and its config into bin,
 * with the SMTP port rewritten. It then starts the program under mono, using that folder as
 * working directory, HOME and XDG_CONFIG_HOME, so that settings and results stay inside it. Events
 * and Describe read back the result XML that the run wrote.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using pellenix.publisher.core;

namespace PubCore.Tests
{
    /// <summary>
    /// A folder of its own for one run of PubCore.exe under Mono: a copy of the program and its settings,
    /// its own application-data folder, and the files that the test writes
    /// </summary>
    public class PubCoreRun
    {
        /// <summary>
        /// XML namespace of the result document's elements.
        /// </summary>
        public static readonly XNamespace Pc = "http://www.pellenix.com/namespaces/publishing";

        /// <summary>
        /// A GUID in "N" format gives 32 hex digits, so each instance gets a new folder.
        /// </summary>
        public String Folder { get; } = Path.Combine(Path.GetTempPath(), "pubcoretest_" + Guid.NewGuid().ToString("N"));
        public Int32 ExitCode { get; private set; }
        public String Out { get; private set; }
        public String Err { get; private set; }

        private String m_smtpPort;

        /// <summary>
        /// The default "25" makes Run's rewrite replace value="25" with itself, leaving the config
        /// unchanged.
        /// </summary>
        public PubCoreRun(String smtpPort = "25")
        {
            Directory.CreateDirectory(Folder);
            m_smtpPort = smtpPort;
        }

        public String Combine(String name)
        {
            return Path.Combine(Folder, name);
        }

        public String Write(String name, String content)
        {
            File.WriteAllText(Combine(name), content);
            return Combine(name);
        }

        /// <summary>
        /// A job file converting model.3D (written here) into out/model.3D, with more job elements if given
        /// </summary>
        public String WriteJob(String more = "", String operation = "EXCLUSIVE")
        {
            // Each call writes model.3D again, overwriting it.
            Write("model.3D", "solid model");
            // Example: WriteJob() gives <job><source>Folder/model.3D</source><destination
            // operation="EXCLUSIVE">Folder/out/model.3D</destination></job>. The out folder is not
            // created here.
            return Write("job.xml", String.Format("<job><source>{0}</source><destination operation=\"{1}\">{2}</destination>{3}</job>",
                                                  Combine("model.3D"), operation, Combine("out/model.3D"), more));
        }

        public Int32 Run(params String[] args)
        {
            // The files are copied on every Run with overwrite set, so one instance can run the
            // program more than once.
            String bin = Directory.CreateDirectory(Combine("bin")).FullName;
            String built = Path.GetDirectoryName(typeof(PubCoreJob).Assembly.Location);
            File.Copy(Path.Combine(built, "PubCore.exe"), Path.Combine(bin, "PubCore.exe"), true);
            File.Copy(Path.Combine(built, "PubCore.importers"), Path.Combine(bin, "PubCore.importers"), true);
            // Every occurrence of value="25" in the config text gets the test's port.
            File.WriteAllText(Path.Combine(bin, "PubCore.exe.config"),
                              File.ReadAllText(Path.Combine(built, "PubCore.exe.config")).Replace("value=\"25\"", String.Format("value=\"{0}\"", m_smtpPort)));

            // Each argument is wrapped in double quotes so that paths with spaces stay one
            // argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", String.Join(" ", new[] { "bin/PubCore.exe" }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["HOME"] = Folder;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Combine(".config");

            using (Process process = Process.Start(start))
            {
                // Standard error is read asynchronously while standard output is read to the end.
                // This avoids a deadlock when the child fills one pipe while the parent waits on
                // the other.
                var err = process.StandardError.ReadToEndAsync();
                Out = process.StandardOutput.ReadToEnd();
                Err = err.Result;
                process.WaitForExit();
                ExitCode = process.ExitCode;
            }
            return ExitCode;
        }

        /// <summary>
        /// The events of the result XML written at -res result.xml
        /// </summary>
        public XElement[] Events()
        {
            // The path is relative to the folder, so this only works for runs given "-res
            // result.xml".
            return XDocument.Load(Combine("result.xml")).Root.Element(Pc + "events").Elements().ToArray();
        }

        public static String Describe(XElement ev)
        {
            // Gives "type source exitcode: text", e.g. "Error CoreLicense GenericFailure: ..." for
            // StartsWith checks. ev.Value joins all text below the event, the exit code included.
            return String.Format("{0} {1} {2}: {3}", ev.Attribute("type").Value, ev.Attribute("source").Value, ev.Element(Pc + "exitcode").Value, ev.Value);
        }
    }
}
