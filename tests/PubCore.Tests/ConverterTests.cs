/*
 * Tests that run Converter.Run in-process and expect it to return false before any conversion
 * starts. Each case builds a job file with PubCoreRun and points its source at a chosen file. It
 * then reads the last event of the result XML for the expected exit code and description. The
 * theory covers the rejection cases one row each. The fact covers a job that keeps auto-deploy on
 * and has no output pipe.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

using pellenix.licensing;
using pellenix.publisher.core;

namespace PubCore.Tests
{
    /// <summary>
    /// Converter.Run's checks before the conversion thread, where Publish goes on once a licence is granted
    /// </summary>
    public class ConverterTests
    {
        [Theory]
        [InlineData("EXCLUSIVE", "model.3D", "", "ENG_OUTPUT_ALREADY_EXISTS: Destination file already exists")]
        [InlineData("ADD", "model.3D", "", "ENG_OUTPUT_ALREADY_EXISTS: Adding to an existing .3D is not available")]
        [InlineData("EXCLUSIVE", "missing.3D", "", "ENG_IMPORTFILE_NOT_FOUND: Could not find source file")]
        [InlineData("EXCLUSIVE", "part.xyz", "", "ENG_DEFAULT_IMPORTER_NOT_FOUND: Error: Importer is not available:\r\n\tNo installed importer reads '.xyz' files")]
        [InlineData("EXCLUSIVE", "model.3D", "<disabledImporters><importer id=\"1\"/></disabledImporters>", "ENG_DEFAULT_IMPORTER_NOT_FOUND: Error: Importer TDG is available but is not allowed")]
        [InlineData("EXCLUSIVE", "model.3D", "<enabledImporters><importer id=\"2\"/></enabledImporters>", "ENG_DEFAULT_IMPORTER_NOT_FOUND: Error: Importer TDG is available but is not allowed")]
        [InlineData("EXCLUSIVE", "model.3D", "<enabledImporters><importer id=\"1\" maxBuild=\"3\"/></enabledImporters>", "ENG_DEFAULT_IMPORTER_NOT_FOUND: Error: Importer TDG is available but it is too recent")]
        [InlineData("DELETE", "model.3D", "", "ENG_DEFAULT_IMPORTER_NOT_FOUND: Error: Importer TDG is available but its maintenance date has expired")]
        public void RunStopsAtTheFirstCheckThatFails(String operation, String source, String more, String expected)
        {
            PubCoreRun files = new PubCoreRun();
            files.Write("part.xyz", "solid model");
            String jobFile = files.WriteJob(more, operation);
            // Swaps the source path in the written job file. When source is "model.3D" the text
            // replaced equals the replacement, so the job is unchanged.
            File.WriteAllText(jobFile, File.ReadAllText(jobFile).Replace(files.Combine("model.3D") + "</source>", files.Combine(source) + "</source>"));
            Directory.CreateDirectory(files.Combine("out"));
            // The destination is pre-written only for rows with the plain model.3D source and no
            // extra job elements. The EXCLUSIVE, ADD and DELETE rows get it; the importer-list
            // rows do not.
            Boolean destinationExists = source == "model.3D" && more.Length == 0;
            if (destinationExists)
                files.Write("out/model.3D", "converted before");

            // -noautodeploy is given here, unlike the fact below, which asserts that auto-deploy
            // is enabled when the flag is absent.
            PubCoreJob job = new PubCoreJob(new[] { "-job", jobFile, "-res", files.Combine("result.xml"), "-noautodeploy" });
            LogWriter log = new LogWriter(job.LogSupport, job.LogPath);
            PubCoreResult res = new PubCoreResult(job, log);
            Converter conversion = new Converter(job, res, new ClientPipeSender(job.PipeOutName));
            MemChecker memCheck = new MemChecker(job, res);
            // The memory monitor is attached to the conversion's thread handle and memory event
            // before Run and is stopped by monitorBreak after it.
            memCheck.monitorRun(conversion.ThreadHandle, conversion.MemoryEvent);

            // Checked before Run so that a job that failed to parse shows its own error message
            // rather than a misleading conversion result.
            Assert.True(job.IsValid, job.LastErrorMessage);
            Assert.False(conversion.Run(new License("PubCore", true)));
            memCheck.monitorBreak();

            XElement last = res.XML.Root.Element(PubCoreRun.Pc + "events").Elements().Last();
            // StartsWith, because the description may carry more text after the expected part.
            Assert.StartsWith(expected, last.Element(PubCoreRun.Pc + "exitcode").Value + ": " + last.Element(PubCoreRun.Pc + "description").Value);
            // Example: the EXCLUSIVE row wrote out/model.3D and expects it kept (true). The DELETE
            // row also wrote it but expects it gone (false), although Run then fails on the
            // importer's maintenance date.
            Assert.Equal(operation != "DELETE" && destinationExists, File.Exists(files.Combine("out/model.3D")));
        }

        [Fact]
        public void AutoDeployWithoutAnOutputPipeReportsThatNoImporterReadsTheSource()
        {
            PubCoreRun files = new PubCoreRun();
            files.Write("part.xyz", "solid model");
            String jobFile = files.WriteJob();
            File.WriteAllText(jobFile, File.ReadAllText(jobFile).Replace(files.Combine("model.3D") + "</source>", files.Combine("part.xyz") + "</source>"));
            // Neither -noautodeploy nor -pipeout is given, and the Converter below is built
            // without a pipe sender.
            PubCoreJob job = new PubCoreJob(new[] { "-job", jobFile, "-res", files.Combine("result.xml") });
            PubCoreResult res = new PubCoreResult(job, new LogWriter(job.LogSupport, job.LogPath));

            Assert.True(job.AutoDeployEnabled);
            Assert.False(new Converter(job, res).Run(new License("PubCore", true)));
            Assert.Equal("ENG_DEFAULT_IMPORTER_NOT_FOUND", res.XML.Root.Element(PubCoreRun.Pc + "events").Elements().Last().Element(PubCoreRun.Pc + "exitcode").Value);
        }
    }
}
