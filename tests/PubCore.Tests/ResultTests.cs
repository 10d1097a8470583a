/*
 * In-process tests of PubCoreResult, PublishingResult, CoreMessage and ClientPipeReader. NewResult
 * builds a valid job and its result from -source, -dest and -res arguments. The tests then add
 * events and check the derived exit code and the difference between two result documents. They
 * also check that a message survives a round trip as one line, that a named pipe is read message
 * by message, the events added when the result is built, and the result culture.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

using pellenix.publisher.core;
using pellenix.publisher.system;
using pellenix.publisher.system.exitCodeCollection;

namespace PubCore.Tests
{
    /// <summary>
    /// The rules of the result XML, the exit code and the pipe messages
    /// </summary>
    public class ResultTests
    {
        /// <summary>
        /// The job and the result of a valid job, built as Main builds them
        /// </summary>
        public static PubCoreResult NewResult(params String[] args)
        {
            // Each call gets a new folder, so the results of different tests share no files.
            PubCoreRun files = new PubCoreRun();
            files.Write("model.3D", "solid model");
            // Extra arguments come after the fixed ones.
            PubCoreJob job = new PubCoreJob(new[] { "-source", files.Combine("model.3D"), "-dest", files.Combine("out/model.3D"), "-res", files.Combine("result.xml") }.Concat(args).ToArray());
            return new PubCoreResult(job, new LogWriter(job.LogSupport, job.LogPath));
        }

        [Fact]
        public void ExitCodeKeepsTheMostSeriousCodeOfTheEventsAndIgnoresOtherCodes()
        {
            PubCoreResult res = NewResult();
            // Events with codes from three enums: exitCodeCollection's, PublishingResult's and
            // ExternalJob's.
            res.AddEvent(PublishingResult.EventType.Error, PublishingResult.EventSource.CoreLicense, ErrorsAndWarnings.GenericFailure, "refused");
            // The last argument adds XML content to the event.
            res.AddEvent(PublishingResult.EventType.Warning, PublishingResult.EventSource.Limits, ErrorsAndWarnings.ENG_TIME_LIMIT_EXCEEDED, "late", "<limit>3</limit>");
            res.AddEvent(PublishingResult.EventType.FATALERROR, PublishingResult.EventSource.PubCore, PublishingResult.ErrorsAndWarnings.E_FILE_LOCKED_RESULT, "locked");
            res.AddEvent(PublishingResult.EventType.FATALERROR, PublishingResult.EventSource.PubCore, ExternalJob.ErrorsAndWarnings.E_INVALID_DESTINATION_FORMAT, "format");

            // The assertions expect GenericFailure here. That code outranks the time-limit
            // warning, and the two FATALERROR events whose codes come from the other enums leave
            // it unchanged.
            ExitCode exitCode = res.GeneratePubExitCode();

            Assert.False(exitCode.Success());
            Assert.Equal((Int32)ErrorsAndWarnings.GenericFailure, exitCode.ToInt32());
            // A result with no added events gives a successful code.
            Assert.True(NewResult().GeneratePubExitCode().Success());
        }

        [Fact]
        public void NewElementsAreOnlyTheEventsThatAnActionAdded()
        {
            PubCoreResult res = NewResult();
            // Both are built from res; only current receives the new event.
            PublishingResult previous = new PublishingResult(res);
            PublishingResult current = new PublishingResult(res);

            current.AddEvent(PublishingResult.EventType.Notification, PublishingResult.EventSource.PostPublishing, ErrorsAndWarnings.NoError, "mail sent");

            // Comparing previous against current yields just the one added event.
            Assert.Equal("mail sent", res.GetNewElements(previous.XML, current.XML).Single().Element(PubCoreRun.Pc + "description").Value);
            // res itself did not receive current's event, so it shows nothing new against
            // previous.
            Assert.Empty(res.GetNewElements(previous.XML, res.XML));
        }

        [Fact]
        public void MessageSurvivesItsLineWithLineBreaksInData()
        {
            // The text holds CR LF, a tab, backslashes and a '|', which would otherwise break the
            // line format.
            CoreMessage message = new CoreMessage(CoreMessageType.Error, -1, CoreMessageVerbs.Text, "Error: import\r\n\tC:\\models\\n.3D | end");

            String line = message.ToString();

            // ToString gives a single line without '\n'.
            Assert.DoesNotContain("\n", line);
            // Parsing the line and formatting it again gives the same line.
            Assert.Equal(line, new CoreMessage(line).ToString());
            Assert.Equal(CoreMessageVerbs.Text, new CoreMessage(line).Verb);
            // Empty or unparsable text yields the NULL verb rather than an exception.
            Assert.Equal(CoreMessageVerbs.NULL, new CoreMessage(String.Empty).Verb);
            Assert.Equal(CoreMessageVerbs.NULL, new CoreMessage("not a message").Verb);
        }

        [Fact]
        public void PipeReaderReadsEachMessageOfTheCallingProgram()
        {
            String pipeName = "pubcoretest" + Guid.NewGuid().ToString("N");
            using (NamedPipeServerStream server = new NamedPipeServerStream(pipeName, PipeDirection.Out))
            {
                // WaitForConnection blocks until the client connects, so it runs on a task while
                // Connect waits up to 5000 ms.
                Task connected = Task.Run(() => server.WaitForConnection());
                ClientPipeReader reader = new ClientPipeReader(pipeName);
                Assert.True(reader.Connect(5000));
                connected.Wait();
                // WriteLine writes each message's ToString line; Flush pushes the messages through
                // the pipe before they are read.
                StreamWriter writer = new StreamWriter(server);
                writer.WriteLine(new CoreMessage(CoreMessageType.Question, -1, CoreMessageVerbs.ResultPositive, "install"));
                writer.WriteLine(new CoreMessage(CoreMessageType.Question, -1, CoreMessageVerbs.Done, "done"));
                writer.Flush();

                Assert.Equal(CoreMessageVerbs.ResultPositive, reader.Read().Verb);
                Assert.Equal(CoreMessageVerbs.Done, reader.Read().Verb);
                reader.Close();
            }
        }

        [Fact]
        public void JobWithoutDestinationIsWarnedOfAndAResultThatCannotBeSavedGivesItsCode()
        {
            PubCoreRun files = new PubCoreRun();
            files.Write("model.3D", "solid model");
            String notAFolder = files.Write("plain.txt", "not a folder");
            // There is no -dest, and the result path lies beneath a plain file, so its folder
            // cannot be created.
            PubCoreJob job = new PubCoreJob(new[] { "-source", files.Combine("model.3D"), "-res", Path.Combine(notAFolder, "result.xml") });

            PubCoreResult res = new PubCoreResult(job, new LogWriter(job.LogSupport, job.LogPath));

            // Building the result has already added events. JOB__NO_OUTPUT is expected for the
            // missing destination; no not-found event is expected, because model.3D exists.
            String[] codes = res.XML.Root.Element(PubCoreRun.Pc + "events").Elements().Select(e => e.Element(PubCoreRun.Pc + "exitcode").Value).ToArray();
            Assert.Contains("JOB__NO_OUTPUT", codes);
            Assert.DoesNotContain("JOB__INPUTFILE_NOT_FOUND", codes);
            // Saving fails because the result folder cannot be made, which gives
            // SAVING_OUTPUTFILES_DENIED.
            Assert.Equal((Int32)ErrorsAndWarnings.SAVING_OUTPUTFILES_DENIED, res.SaveResultXML(false).ToInt32());
        }

        [Theory]
        [InlineData("Invariant", "")]
        [InlineData("Default", "en-US")]
        public void ResultCultureIsTheArgumentsBeforeTheDefault(String culture, String expected)
        {
            // "Invariant" gives the invariant culture, whose Name is empty. "Default" is expected
            // to give en-US here.
            Assert.Equal(expected, NewResult("-resculture", culture).Culture.Name);
        }
    }
}
