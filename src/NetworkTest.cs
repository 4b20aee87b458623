/*
 * Checks whether a server can be reached, in two steps: PerformTest pings it with a 2000 ms
 * timeout and stops with PingError when no reply comes, otherwise it hands over to ConnectionTest.
 * ConnectionTest times a connect plus login and returns Ok, or NoahError on any exception. Both
 * methods first set Quiet and serverName, the shared state that Report and the messages depend on,
 * and every outcome goes through Report to the console and the log.
 */
namespace NoahNetworkTool
{
    using System;
    using System.Diagnostics;
    using HIMSA.Noah.CommonUtil;
    using Himsa.Noah.ClientIF;
    using log4net;

    public partial class NetworkTest
    {
        int InstanceID;
        Int64 TimeStamp;
        Int64 Frequency;

        NoahClientConnect NCConnect;
        INoahClient NoahClient;
        IClientCore icc;

        private double TimeInSeconds;

        private string serverName;
        private bool Quiet;

        /// <summary>
        /// Pings the server (-t, else the client's default server), then runs the connection test.
        /// </summary>
        internal ExitCode PerformTest(Common.NetPerfReason? nr, string server, int? port, bool quiet)
        {
            Quiet = quiet;
            serverName = server ?? NoahClientConnect.DefaultServer;
            double ms = PingHost.Ping(serverName, 2000);
            // Ping returns -1 both when no reply came and when no request could be sent.
            if (ms < 0)
            {
                Report("Ping of " + serverName + " failed: no reply.", true);
                return ExitCode.PingError;
            }
            Report(string.Format("Ping of {0}: {1:F3} ms (reason {2})", serverName, ms, nr), false);
            return ConnectionTest(server, port, quiet);
        }

        /// <summary>
        /// Times a connection and login to the server.
        /// </summary>
        internal ExitCode ConnectionTest(string server, int? port, bool quiet)
        {
            Quiet = quiet;
            // Set again here because Main calls this method directly for -option, skipping
            // PerformTest.
            serverName = server ?? NoahClientConnect.DefaultServer;
            NCConnect = new NoahClientConnect();
            try
            {
                TimeStamp = Stopwatch.GetTimestamp();
                Frequency = Stopwatch.Frequency;
                // The raw server argument, possibly null, goes to Connect; in this method
                // serverName only labels the messages.
                NoahClient = NCConnect.Connect(server, port);
                icc = NoahClient.ClientCore;
                InstanceID = icc.Login("NoahNetworkTool");
                // Tick difference over ticks per second; 5,000,000 ticks at a frequency of
                // 10,000,000 gives 0.500 s.
                TimeInSeconds = (double)(Stopwatch.GetTimestamp() - TimeStamp) / Frequency;
                Report(string.Format("Connection and login to {0}: {1:F3} s (instance {2})",
                    serverName, TimeInSeconds, InstanceID), false);
                return ExitCode.Ok;
            }
            catch (Exception ex)
            {
                Report("Connection to " + serverName + " failed: " + ex.Message, true);
                return ExitCode.NoahError;
            }
            finally
            {
                // Runs on success and failure alike; NCConnect cannot be null here because it is
                // assigned before the try.
                NCConnect.Disconnect();
            }
        }

        /// <summary>
        /// Prints msg unless Quiet and logs it.
        /// </summary>
        private void Report(string msg, bool error)
        {
            if (!Quiet) Console.WriteLine(msg);
            // The message is logged even in quiet mode.
            if (error) Logger.log.Error(msg); else Logger.log.Info(msg);
        }
    }
}
