/*
 * Runs PubCore.exe as a separate mono process through PubCoreRun, as a user or calling program
 * would. It checks the exit code, standard error, the log file, the result events and the pipe
 * output. The licence check fails here, so each run that passes job validation ends with a
 * CoreLicense GenericFailure event and that exit code. Runs that fail validation end with a fatal
 * PubCore event and the Job code.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

using exitCodes = pellenix.publisher.system.exitCodeCollection.ErrorsAndWarnings;

namespace PubCore.Tests
{
    /// <summary>
    /// PubCore run from its start, as a user or a calling program runs it
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void NoArgumentsPrintsTheSyntaxAndExitsWithTheJobCode()
        {
            PubCoreRun run = new PubCoreRun();

            // With no arguments at all, the syntax goes to standard error and the exit code is the
            // Job code.
            Assert.Equal((Int32)exitCodes.Job, run.Run());
            Assert.Contains("Syntax: PubCore [-v] -job <jobXmlFile>", run.Err);
        }

        [Fact]
        public void ValidJobFileWritesTheResultAndTheLogAndMeetsTheLicenceRefusal()
        {
            PubCoreRun run = new PubCoreRun();
            String job = run.WriteJob("<outputs><output type=\"thumbnail\">" + run.Combine("out/thumb.png") + "</output></outputs>");

            // "result.xml" is relative; it resolves against the run folder, which is the working
            // directory.
            Int32 exitCode = run.Run("-v", "-log", run.Combine("pub.log"), "-job", job, "-res", "result.xml");

            Assert.Contains("Error - License check for PubCore failed", run.Err);
            String log = File.ReadAllText(run.Combine("pub.log"));
            Assert.Contains("Conversion Log is started:", log);
            Assert.Contains("Conversion Log is ended:", log);
            XElement[] events = run.Events();
            Assert.Contains(events, e => PubCoreRun.Describe(e).StartsWith("Error CoreLicense GenericFailure"));
            // The thumbnail path of the job appears in an event even though the licence was
            // refused.
            Assert.Contains(events, e => e.Value.Contains(run.Combine("out/thumb.png")));
            Assert.Equal((Int32)exitCodes.GenericFailure, exitCode);
        }

        [Fact]
        public void JobFromTheArgumentsAloneRuns()
        {
            PubCoreRun run = new PubCoreRun();
            run.Write("model.3D", "solid model");

            // No job file is given; -source and -dest alone make the job, and here both name the
            // same file.
            Int32 exitCode = run.Run("-source", run.Combine("model.3D"), "-dest", run.Combine("model.3D"), "-res", "result.xml");

            Assert.Equal((Int32)exitCodes.GenericFailure, exitCode);
            Assert.Contains(run.Events(), e => PubCoreRun.Describe(e).StartsWith("Error CoreLicense GenericFailure"));
        }

        [Theory]
        [InlineData("E_INVALID_ARGS", false)]
        [InlineData("E_CANNOT_OPEN_PUBLISHING_FILE", true)]
        public void InvalidJobGivesTheFatalErrorAndTheJobCode(String error, Boolean jobFile)
        {
            PubCoreRun run = new PubCoreRun();
            run.Write("model.3D", "solid model");
            // A job file that is not XML gives E_CANNOT_OPEN_PUBLISHING_FILE. -source alone,
            // without a destination, gives E_INVALID_ARGS.
            String[] job = jobFile ? new[] { "-job", run.Write("job.xml", "not XML") } : new[] { "-source", run.Combine("model.3D") };

            Int32 exitCode = run.Run(job.Concat(new[] { "-res", "result.xml" }).ToArray());

            Assert.Equal((Int32)exitCodes.Job, exitCode);
            Assert.Contains(run.Events(), e => PubCoreRun.Describe(e).StartsWith("FATALERROR PubCore " + error));
        }

        [Fact]
        public void CallingProgramReceivesTheOutputAndTheResultOnItsPipe()
        {
            PubCoreRun run = new PubCoreRun();
            String pipeName = "pubcoretest" + Guid.NewGuid().ToString("N");
            // Two server instances of one name accept up to two connections. Each reads until its
            // client closes; a reader that gets nothing within 10 seconds adds empty text.
            NamedPipeServerStream[] servers = Enumerable.Range(0, 2).Select(i => new NamedPipeServerStream(pipeName, PipeDirection.In, 2)).ToArray();
            Task<String>[] readers = servers.Select(server => Task.Run(() =>
            {
                server.WaitForConnection();
                return new StreamReader(server).ReadToEnd();
            })).ToArray();

            run.Run("-job", run.WriteJob(), "-res", "result.xml", "-pipeout", pipeName);

            // Messages are one per line, so the joined text is split on '\n'.
            String[] lines = String.Concat(readers.Select(r => r.Wait(10000) ? r.Result : String.Empty)).Split('\n');
            // Fields are separated by '|': type, -1, verb, then the text.
            Assert.Contains(lines, l => l.StartsWith("CoreOutput|-1|NULL|Start reading native CAD file ..."));
            Assert.Contains(lines, l => l.StartsWith("CoreData|-1|NULL|<publishingResult") && l.Contains("CoreLicense"));
        }
    }
}
