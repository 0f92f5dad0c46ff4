/*
 * These tests drive a LaunchPad over TCP on localhost port 5702 and check its replies and log.
 * Each message goes as one JSON line and each reply comes back as one JSON line. xUnit builds a
 * new instance for each test, so every test starts its own LaunchPad in the constructor and closes
 * it in Dispose. Service states are files in a temp folder, which the ServiceController reads and
 * writes. Log checks see only what was written after this instance was made.
 */
namespace Keysight.LORROVIK.mmWave.Tests
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using Newtonsoft.Json.Linq;
    using Xunit;

    public class LaunchPadTests : IDisposable
    {
        private static readonly string mServicesFolder = Path.Combine(Path.GetTempPath(), "launchpad-services");
        private static readonly string mLogFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Keysight\\S9100A\\Logs\\ServiceLaunchPad.log";
        /// <summary>
        /// Field initializers run before the constructor body, so this length is taken before
        /// LaunchPad starts and logs anything. It is 0 when the log does not exist yet.
        /// </summary>
        private readonly long mLogLength = File.Exists(mLogFile) ? new FileInfo(mLogFile).Length : 0;
        /// <summary>
        /// This is not readonly because the Close test closes the LaunchPad itself and sets this to
        /// null.
        /// </summary>
        private LaunchPad mLaunchPad = new LaunchPad();

        public LaunchPadTests()
        {
            // Install writes into this folder, and File.WriteAllText throws if the folder is
            // missing.
            Directory.CreateDirectory(mServicesFolder);
            this.mLaunchPad.Start(new string[0]);
        }

        public void Dispose()
        {
            // The null check skips a second Close after
            // CloseFreesThePortAndTheLogHoldsStartAndStop has already closed and cleared the
            // LaunchPad.
            this.mLaunchPad?.Close();
        }

        #region Jobs

        [Fact]
        public void PingIsAcknowledgedWithItsIdAndSequence()
        {
            var reply = Send("Ping", 7, new JObject { ["Id"] = "probe" });
            Assert.Equal("PingAcknowledgement", (string)reply["MessageType"]);
            Assert.Equal(7, (int)reply["Sequence"]);
            Assert.Equal("probe", (string)reply["Body"]["Id"]);
            Assert.Equal("Ready", (string)reply["Body"]["ServerStatus"]);
            Assert.Equal(string.Empty, (string)reply["Body"]["InformationalMessage"]);
            Assert.Contains("Received a ping from probe", this.LogSinceStart());
        }

        [Theory]
        [InlineData("Start", "Stopped", "Running")]
        [InlineData("Start", "Running", "Running")]
        [InlineData("Stop", "Running", "Stopped")]
        [InlineData("Stop", "Stopped", "Stopped")]
        public void StartAndStopActOnlyFromTheRightStatus(string command, string before, string after)
        {
            var service = Install("TestControl", before);
            var reply = Send("SetDiagnosticProperty", 3, new JObject { ["Name"] = command, ["Value"] = service });
            Assert.Equal("SetDiagnosticPropertyAcknowledgement", (string)reply["MessageType"]);
            Assert.Equal(3, (int)reply["Sequence"]);
            Assert.Equal(after, File.ReadAllText(Path.Combine(mServicesFolder, service)).Trim());
            // This fails both ways: a refused command must log "Will not", and a command that
            // changes the status must not. For example, Stop on a Stopped service expects the file
            // unchanged and the log line present.
            Assert.Equal(before == after, this.LogSinceStart().Contains("Will not"));
        }

        [Fact]
        public void StatusIsReportedAndAMissingServiceIsAnError()
        {
            // "Paused" is never written by Start or Stop, so reading it back shows the status
            // comes straight from the file.
            var service = Install("TestStatus", "Paused");
            var reply = Send("GetDiagnosticProperty", 4, new JObject { ["Name"] = service });
            Assert.Equal("GetDiagnosticPropertyAcknowledgement", (string)reply["MessageType"]);
            Assert.Equal(service, (string)reply["Body"]["Name"]);
            Assert.Equal("Paused", (string)reply["Body"]["Value"]);

            // No file exists for this name, so reading its Status throws
            // InvalidOperationException. The reply is still expected to carry the request's
            // sequence.
            reply = Send("GetDiagnosticProperty", 5, new JObject { ["Name"] = "TestNotInstalled" });
            Assert.Equal("ErrorMessage", (string)reply["MessageType"]);
            Assert.Equal(5, (int)reply["Sequence"]);
        }

        [Fact]
        public void UnhandledMessagesAndServicesAreRefused()
        {
            // The service is installed yet refused, so the refusal cannot rest on the file being
            // missing. The unchanged "Stopped" shows nothing was started.
            var service = Install("TestNotAllowed", "Stopped");
            var reply = Send("SetDiagnosticProperty", 2, new JObject { ["Name"] = "Start", ["Value"] = service });
            Assert.Equal("ErrorMessage", (string)reply["MessageType"]);
            Assert.Equal("Stopped", File.ReadAllText(Path.Combine(mServicesFolder, service)).Trim());

            reply = Send("SetDiagnosticProperty", 6, new JObject { ["Name"] = "Pause", ["Value"] = "TestPause" });
            Assert.Equal("ErrorMessage", (string)reply["MessageType"]);
            Assert.Equal("Unhandled diagnostic message: Pause", (string)reply["Body"]["Message"]);

            reply = Send("PingAcknowledgement", 8, new JObject());
            Assert.Equal("ErrorMessage", (string)reply["MessageType"]);
            Assert.Equal(8, (int)reply["Sequence"]);
            Assert.Equal("Unhandled message type PingAcknowledgement in the Service LaunchPad", (string)reply["Body"]["Message"]);
        }

        [Fact]
        public void CloseFreesThePortAndTheLogHoldsStartAndStop()
        {
            // Close must release the port. TcpListener.Start throws a SocketException, failing the
            // test, if 5702 is still bound.
            this.mLaunchPad.Close();
            this.mLaunchPad = null;
            var listener = new TcpListener(IPAddress.Loopback, 5702);
            listener.Start();
            listener.Stop();

            var log = this.LogSinceStart();
            Assert.Contains("Starting the Service LaunchPad.", log);
            // EndsWith requires this line to be the last one logged since this instance was made.
            Assert.EndsWith("Stopping the reply channel" + Environment.NewLine, log);
        }

        [Fact]
        public void ABusyPortIsLoggedAndTheServiceKeepsRunning()
        {
            // The first LaunchPad still holds 5702 here. The test expects the second to log the
            // bind error and the first to keep answering pings.
            var second = new LaunchPad();
            second.Start(new string[0]);
            second.Close();
            Assert.Contains("An error occurred opening the socket connection.", this.LogSinceStart());
            Assert.Equal("PingAcknowledgement", (string)Send("Ping", 9, new JObject { ["Id"] = "busy" })["MessageType"]);
        }

        #endregion

        #region Helpers

        private string LogSinceStart()
        {
            // FileShare.ReadWrite allows the log to be opened while LaunchPad may still hold it
            // open for writing.
            using (var reader = new StreamReader(new FileStream(mLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // The seek happens before any read, so the reader's buffer holds no earlier bytes.
                // mLogLength counts bytes, which matches the stream position.
                reader.BaseStream.Seek(this.mLogLength, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        private static string Install(string service, string status)
        {
            // The text must be a ServiceControllerStatus name, because the status is parsed with
            // Enum.Parse.
            File.WriteAllText(Path.Combine(mServicesFolder, service), status);
            return service;
        }

        /// <summary>
        /// Each call opens a new connection, sends one message, reads exactly one reply line and
        /// closes on dispose. It blocks until the reply arrives.
        /// </summary>
        private static JObject Send(string messageType, int sequence, JObject body)
        {
            using (var client = new TcpClient("localhost", 5702))
            {
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                // Formatting.None keeps the message on one line. JObject.ToString() without it
                // indents across several lines, which a line-by-line reader would take as separate
                // messages.
                writer.WriteLine(new JObject { ["MessageType"] = messageType, ["Sequence"] = sequence, ["Body"] = body }.ToString(Newtonsoft.Json.Formatting.None));
                return JObject.Parse(new StreamReader(client.GetStream()).ReadLine());
            }
        }

        #endregion
    }
}
