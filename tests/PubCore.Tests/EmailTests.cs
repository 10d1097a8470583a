/*
 * Runs PubCore.exe from its start with a post-publishing e-mail action. The SMTP port is rewritten
 * by PubCoreRun so that it points at a loopback port owned by the test. One test answers the
 * session with a minimal SMTP responder and checks the mail and the PostPublishing event. The
 * other test gives a port where nothing listens and checks that the failure is still recorded in
 * the result XML.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace PubCore.Tests
{
    /// <summary>
    /// The post-publishing e-mail action, run from the program's start against an SMTP listener of the test
    /// </summary>
    public class EmailTests
    {
        /// <summary>
        /// Job fragment appended by WriteJob: one e-mail action named "mail result" with sender,
        /// recipient and subject.
        /// </summary>
        const String Email = "<postPublishing><email name=\"mail result\"><from>pubcore@localhost</from><to>cad@localhost</to><subject>PubCore result</subject></email></postPublishing>";

        /// <summary>
        /// Answers one SMTP session and returns the mail's data
        /// </summary>
        static Task<String> ReceiveOneMail(TcpListener listener)
        {
            // Minimal SMTP responder. It greets with 220, answers DATA with 354 and every other
            // command with 250. It collects the lines after DATA until a lone ".", and stops at
            // QUIT or at the end of the stream.
            return Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    StreamReader reader = new StreamReader(client.GetStream());
                    StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    StringBuilder data = new StringBuilder();
                    Boolean inData = false;
                    writer.WriteLine("220 localhost");
                    for (String line = reader.ReadLine(); line != null && !line.StartsWith("QUIT"); line = reader.ReadLine())
                    {
                        // A lone "." ends the data block; it falls through to the else branch,
                        // gets 250 OK and clears inData. Data lines are kept as sent, without
                        // removing leading dots.
                        if (inData && line != ".")
                            data.AppendLine(line);
                        else
                        {
                            writer.WriteLine(line.StartsWith("DATA") ? "354 go on" : "250 OK");
                            inData = line.StartsWith("DATA");
                        }
                    }
                    writer.WriteLine("221 bye");
                    return data.ToString();
                }
            });
        }

        static XElement PostPublishingEvent(PubCoreRun run)
        {
            return run.Events().Single(e => e.Attribute("source").Value == "PostPublishing");
        }

        [Fact]
        public void MailCarriesTheResultAndTheResultSaysToWhom()
        {
            // Port 0 lets the system pick a free port. The listener is started before the run so
            // that the program's connection is queued, not refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task<String> mail = ReceiveOneMail(listener);
            PubCoreRun run = new PubCoreRun(((IPEndPoint)listener.LocalEndpoint).Port.ToString());

            run.Run("-job", run.WriteJob(Email), "-res", "result.xml");

            // Waits up to 10 seconds for the session to end.
            Assert.True(mail.Wait(10000));
            String body = mail.Result;
            Assert.Contains("Subject: PubCore result", body);
            // The licence refusal happens in this environment, yet the mail is still sent and
            // carries the result events.
            Assert.Contains("<event type=\"Error\" source=\"CoreLicense\">", body);
            XElement ev = PostPublishingEvent(run);
            Assert.Equal("Notification", ev.Attribute("type").Value);
            Assert.Equal("mail result", ev.Element("name").Value);
            Assert.Contains("e-mail mail result sent to cad@localhost", ev.Value);
            Assert.StartsWith("successfully at ", ev.Element("complete").Value);
            listener.Stop();
        }

        [Fact]
        public void NoServerGivesTheFailureAndTheResultIsStillWritten()
        {
            // Takes a free port and stops listening at once, so the run's connection attempt meets
            // a closed port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            String closedPort = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            PubCoreRun run = new PubCoreRun(closedPort);

            run.Run("-job", run.WriteJob(Email), "-res", "result.xml");

            String complete = PostPublishingEvent(run).Element("complete").Value;
            Assert.StartsWith("failed at ", complete);
            // The sample string is the length of the prefix plus a timestamp, so the assertion
            // requires a reason after the timestamp.
            Assert.True(complete.Length > "failed at 12/10/2026 10:00:00 AM. ".Length, complete);
        }
    }
}
