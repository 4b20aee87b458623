namespace NoahNetworkTool.Tests
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using HIMSA.Noah.CommonUtil;
    using Himsa.Noah.ClientIF;
    using Xunit;

    /// <summary>
    /// Runs the tool through MainClass.Main; one class, so no two runs meet at the tool's global mutex.
    /// </summary>
    public class NetworkToolTests
    {
        private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "NoahNetworkTool.log");
        /// <summary>
        /// Static, so the server starts once for the class, on a port the system picks (0), and
        /// keeps listening for every test.
        /// </summary>
        private static readonly int ServerPort = new Server().Start(0);

        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts without an old log;
        /// File.Delete does nothing if the file is absent.
        /// </summary>
        public NetworkToolTests()
        {
            // The next run opens the log file anew.
            File.Delete(LogPath);
        }

        private static (int code, string output) Run(params string[] argv)
        {
            // Console output is swapped for a StringWriter around the call and then put back, so
            // only this run's output is returned.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            int code = MainClass.Main(argv);
            Console.SetOut(console);
            return (code, output.ToString());
        }

        [Fact]
        public void Help_PrintsUsageAndExitsOk()
        {
            foreach (string help in new[] { "-?", "-h", "/?" })
            {
                // The trailing -x checks that a help switch still yields usage and exit code 0
                // despite an invalid argument after it.
                var (code, output) = Run(help, "-x");
                Assert.Equal(0, code);
                Assert.Contains("Usage", output);
            }
        }

        [Fact]
        public void OptionErrors_ExitWithOptionError()
        {
            var (code, output) = Run("-x", "-i");
            Assert.Equal((int)ExitCode.OptionError, code);
            Assert.Contains("Invalid argument at -x", output);

            (code, output) = Run("-q", "-x");
            Assert.Equal((int)ExitCode.OptionError, code);
            Assert.Equal("", output);

            (code, output) = Run("-t");
            Assert.Equal((int)ExitCode.OptionError, code);
            Assert.Contains("after -t", output);
        }

        [Fact]
        public void Run_WritesItsLinesToTheLogFile()
        {
            Run("-x");
            string log = File.ReadAllText(LogPath);
            Assert.Contains("INFO  Starting up", log);
            Assert.Contains("ERROR ErrorString: Invalid argument at -x", log);
            Assert.Contains("INFO  Shutting down", log);
        }

        [Fact]
        public void SecondCopy_ExitsWithOneInstanceOfNoah()
        {
            bool createdNew = false;
            // Holding the tool's mutex name here makes the run see an already running copy.
            using var firstCopy = Common.MutexSessionIndepend(false, "NoahNetworkTool", ref createdNew);
            Assert.Equal((int)ExitCode.OneInstanceOfNoah, Run("-option", "-t", "localhost", "-c", ServerPort.ToString()).code);
        }

        [Fact]
        public void FullTest_PingsThenTimesConnection()
        {
            var (code, output) = Run("-r2", "-t", "localhost", "-c", ServerPort.ToString());
            Assert.Equal(0, code);
            Assert.Contains("Ping of localhost", output);
            Assert.Contains("reason 2", output);
            Assert.Contains("Connection and login to localhost", output);

            Assert.Equal((0, ""), Run("-q", "-r2", "-t", "localhost", "-c", ServerPort.ToString()));
        }

        [Fact]
        public void FailedPing_ExitsWithPingErrorBeforeConnecting()
        {
            // This ping is expected to fail, and the run must stop before any connection attempt.
            var (code, output) = Run("-t", "::1", "-c", ServerPort.ToString());
            Assert.Equal((int)ExitCode.PingError, code);
            Assert.DoesNotContain("Connection", output);
        }

        [Fact]
        public void ConnectionTestOnly_TimesConnectionWithoutPing()
        {
            var (code, output) = Run("-option", "-t", "localhost", "-c", ServerPort.ToString());
            Assert.Equal(0, code);
            Assert.Contains("Connection and login to localhost", output);
            Assert.DoesNotContain("Ping", output);
        }

        [Fact]
        public void UnreachableServer_ExitsWithNoahError()
        {
            // Binding to port 0 and stopping at once yields a port with no listener on it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var (code, output) = Run("-option", "-t", "localhost", "-c", closedPort.ToString());
            Assert.Equal((int)ExitCode.NoahError, code);
            Assert.Contains("failed", output);
        }

        [Fact]
        public void InstallThenUninstall_ChangesRegistrationAtServer_AndAFailureIsOnlyLogged()
        {
            Server server = new Server();
            // Registrations are read after each run, so this server instance must be the one the
            // tool reaches.
            server.Start(NoahClientConnect.DefaultPort);
            Assert.Equal(0, Run("-i").code);
            Assert.StartsWith("Diagnostics, " + AppContext.BaseDirectory.TrimEnd('/'), server.Registrations["NoahNetworkTool"]);
            Assert.Equal(0, Run("-u").code);
            Assert.Empty(server.Registrations);

            // Uninstalling again makes the server answer ERR, yet the exit code stays 0 and the
            // error only reaches the log.
            Assert.Equal(0, Run("-u").code);
            Assert.Contains("ERROR An Error occured : ERR NoahNetworkTool is not registered", File.ReadAllText(LogPath));
        }
    }
}
