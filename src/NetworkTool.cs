namespace NoahNetworkTool
{
    using System;
    using System.Buffers.Binary;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using Himsa.Noah.ClientIF;
    using HIMSA.Noah.CommonUtil;
    using log4net;
    using log4net.Config;
    using System.Reflection;
    using System.Net;
    using System.Net.Sockets;
    
    internal partial class MainClass
    {
        /// <summary>
        /// Entry to Network Tool.  
        /// </summary>
        /// <param name="argv"></param>
        /// <returns></returns>
        public static int Main(string[] argv)
        {
            // Set by the mutex call below; it stays false unless this process is the first to
            // create the named mutex.
            bool instanceNew = false;
            bool Quiet = false;
            int? port = null;
            string server = null;
            bool isConnectionTest = false;
              
            //if the first argument asks for help then just show the help message
            if (argv.Length != 0 && (argv[0] == "-?" || argv[0] == "-h" || argv[0] == "/?"))
            {
                Usage();
                return 0;
            }
            
            //set the starting error code to OK
            ExitCode ec = ExitCode.Ok;

            HIMSA.Noah.CommonUtil.Text.SetLanguage(CultureInfo.CurrentCulture.LCID);
            LoadConfigFile();
            Logger.log.Info("Starting up ");
            Logger.log.Debug("Application Basepath: ");
            Logger.log.DebugFormat("Start: {0}", System.Environment.CommandLine);


            // Set to the session-independent mutex below; the close paths null-check it
            // because it may stay null.
            System.Threading.Mutex mutex = null;

            try
            {
                // The mutex name is shared by every copy of the tool, so a second copy gets
                // instanceNew false and exits.
                mutex = Common.MutexSessionIndepend(false, "NoahNetworkTool", ref instanceNew);
                if (!instanceNew)
                {
                    Logger.log.Info("Exiting - more than 1 instance - Network tool requires single instance.");
                    // Closing only releases this process's handle; the running copy keeps its
                    // mutex.
                    if (mutex != null) mutex.Close();
                    mutex = null;
                    return ((Int32)ExitCode.OneInstanceOfNoah);
                }
            }
            catch (Exception ex_m)
            {
                if (mutex != null) mutex.Close();
                mutex = null;
                Logger.log.Debug("General Error : = " + ex_m.Message);
                // Any failure while creating the mutex is reported with the same exit code as a
                // second running copy.
                return ((Int32)ExitCode.OneInstanceOfNoah);
            }
            
            //arguments are there, so retrieve the options

            //single string to hold the path of the calling process(NoahNetworkTool.exe)
            string exeStartIn = null;

            //single string to hold the requested install (-i) or uninstall (-u) option
            string installOption = null;

            bool runTest = true;
            Common.NetPerfReason? nr = null;

            // Parsing stops at the first option that sets an error code, so later arguments are
            // not read.
            for (int i = 0; (i < argv.Length) && (ec == ExitCode.Ok); i++)
            {
                //-i installs and -u uninstalls the tool instead of running a test
                if (argv[i].ToLower(CultureInfo.InvariantCulture) == "-i" || 
                    argv[i].ToLower(CultureInfo.InvariantCulture) == "-u")
                {
                    // Turns off the test branch; the last of -i or -u on the line wins.
                    runTest = false;
                    installOption = argv[i].ToLower(CultureInfo.InvariantCulture);
                    exeStartIn = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }//with option -r you can define the NetPerfReason
                else if (argv[i].StartsWith("-r") && int.TryParse(argv[i].Substring("-r".Length), out int reason))
                {
                    // The digits follow "-r" directly, as in "-r3" giving reason 3; a missing or
                    // non-numeric suffix is an invalid argument below.
                    nr = (Common.NetPerfReason) reason;   
                }   
                else
                {
                    //ToLower() returns a copy of argv[i] in lower-case form
                    switch (argv[i].ToLower(CultureInfo.InvariantCulture))
                    {
                        //in quiet mode: the application will not show any message on the console
                        case "-q":
                            Quiet = true;
                            break;
                        case "-c":
                            // CheckArg must succeed before the next argument is used as the port,
                            // so argv[++i] is not read past the end.
                            ec = CheckArg(i, argv, "Server Connect test ", Quiet);
                            // The pre-increment consumes the value, so the loop does not parse it
                            // as an option; a value that is not a number is an invalid argument.
                            if (ec == ExitCode.Ok && int.TryParse(argv[++i], out int p)) port = p;
                            else if (ec == ExitCode.Ok) goto default;
                            break;
                        case "-t":
                            ec = CheckArg(i, argv, "Server ", Quiet);
                            if (ec == ExitCode.Ok) server = argv[++i];
                            break;
                        case "-option":
                            // Selects the connection test only; server and port may still be null
                            // when passed on.
                            isConnectionTest = true;
                            break;
                        default:
                            string errStr = string.Format(
                                "Invalid argument at {0} using defaults.", argv[i]);
                            if (!Quiet) Console.WriteLine(errStr);
                            Logger.log.ErrorFormat("ErrorString: {0}", errStr);
                            ec = ExitCode.OptionError;
                            break;
                    } //end of switch
                }//end of NetPerfReason option (-r)
            }

            // An option error skips both install and testing but still reaches the mutex close
            // below.
            if (ec == ExitCode.Ok)
            {
                //install or uninstall was requested
                if (!runTest)
                {
                    //if the option is either -i or -u
                    if (installOption == "-i" || installOption == "-u")
                    {
                        //install or uninstall
                        RegisterApp ra = new RegisterApp();

                        //the Disconnect() method is always called to close the server connection
                        //once we have performed install or uninstall process.
                        try
                        {
                            ra.Connect();
                            
                            //install
                            if (installOption == "-i") ra.Install(exeStartIn);
                            //uninstall
                            if (installOption == "-u") ra.Uninstall();
                        }
                        catch (Exception ex)
                        {
                            // Install and uninstall failures are only logged; the exit code stays
                            // Ok.
                            Logger.log.ErrorFormat("An Error occured : " + ex.Message);
                        }
                        finally
                        {
                            // Runs even when Connect threw, so Disconnect is called on a
                            // connection that may never have been made.
                            ra.Disconnect();
                        }
                    }
                }
                else //-- otherwise start the requested network test
                {
                    //class object created for network test
                    NetworkTest nt = new NetworkTest();
                    
                    //only the connection test was requested - so do not perform the Ping test of the named server,
                    //instead go directly to the connection test
                    if (isConnectionTest)
                    {
                        // With no -c or -t given, port and server are passed as null.
                        ec = nt.ConnectionTest(server, port, Quiet);
                    }
                    else
                    {
                        //otherwise go for the full network test with Ping test first
                        ec = nt.PerformTest(nr, server, port, Quiet);
                    }
                }
            }

            //shut down the server
            try
            {
                if (mutex != null) mutex.Close();
                mutex = null;
                Logger.log.Info("Shutting down ");

            }
            catch (Exception ex_terminate)
            {
                Logger.log.Error("General Error while terminating: of .NET application." + Environment.NewLine + ex_terminate.Message);

                // A failure while closing is reported with the single-instance code, replacing the
                // test result.
                return ((Int32)ExitCode.OneInstanceOfNoah);
            }
            // The ExitCode value becomes the process exit code; 0 is returned only from the help
            // path or when that value is Ok.
            return ((Int32)ec);
        }

        /// <summary>
        /// Loads the log4net configuration that ships next to the executable.
        /// </summary>
        private static void LoadConfigFile()
        {
            XmlConfigurator.Configure(LogManager.GetRepository(typeof(MainClass).Assembly),
                new FileInfo(Path.Combine(AppContext.BaseDirectory, "log4net.config")));
        }

        /// <summary>
        /// Prints the options.
        /// </summary>
        private static void Usage()
        {
            Console.WriteLine(
                "Usage: NoahNetworkTool [-q] [-r<n>] [-t server] [-c port] [-option] | -i | -u | -?" + Environment.NewLine +
                "  -?, -h, /?  show this help" + Environment.NewLine +
                "  -q          quiet: no messages on the console" + Environment.NewLine +
                "  -r<n>       reason n for the test, shown with the result" + Environment.NewLine +
                "  -t server   server to test (default: the client's default server)" + Environment.NewLine +
                "  -c port     port to connect to (default: the client's default port)" + Environment.NewLine +
                "  -option     connection test only, no ping" + Environment.NewLine +
                "  -i, -u      register or unregister this tool with the server");
        }

        /// <summary>
        /// Ok when argv[i] has a value after it, else OptionError.
        /// </summary>
        private static ExitCode CheckArg(int i, string[] argv, string name, bool quiet)
        {
            if (i + 1 < argv.Length) return ExitCode.Ok;
            string errStr = string.Format("{0}value missing after {1}.", name, argv[i]);
            if (!quiet) Console.WriteLine(errStr);
            Logger.log.ErrorFormat("ErrorString: {0}", errStr);
            return ExitCode.OptionError;
        }
    }

    /// <summary>
    /// The tool's logger.
    /// </summary>
    internal static class Logger
    {
        internal static readonly ILog log = LogManager.GetLogger(typeof(MainClass));
    }


    /// <summary>
    /// This class defines the ICMP packet header with Checksum and other related properties.
    /// </summary>
    public class IcmpPacket
    {
        /// <summary>
        /// Type, SubCode, CheckSum, Identifier and SequenceNumber follow the ICMP header field
        /// order.
        /// </summary>
        public byte Type;
        public byte SubCode;
        public ushort CheckSum;
        public ushort Identifier;
        public ushort SequenceNumber;
        public byte[] Data;
    }

    
    internal class PingHost
    {
        /// <summary>
        /// Sends one ICMP echo request to host over a raw IPv4 socket and returns the round-trip
        /// time in milliseconds, or -1 when no reply came within timeoutMs or none could be sent.
        /// </summary>
        public static double Ping(string host, int timeoutMs)
        {
            try
            {
                IPAddress address = Array.Find(Dns.GetHostAddresses(host),
                    a => a.AddressFamily == AddressFamily.InterNetwork);
                if (address == null) return -1;
                IcmpPacket packet = new IcmpPacket
                {
                    Type = 8, Identifier = (ushort)Environment.ProcessId, SequenceNumber = 1, Data = new byte[32]
                };
                byte[] request = ToBytes(packet);
                using Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp);
                socket.ReceiveTimeout = timeoutMs;
                byte[] reply = new byte[1024];
                Stopwatch watch = Stopwatch.StartNew();
                socket.SendTo(request, new IPEndPoint(address, 0));
                while (watch.ElapsedMilliseconds < timeoutMs)
                {
                    int length = socket.Receive(reply);
                    // After the IP header; on loopback the own request (type 8) comes first.
                    int icmp = (reply[0] & 0x0F) * 4;
                    if (length >= icmp + 8 && reply[icmp] == 0 &&
                        reply[icmp + 4] == request[4] && reply[icmp + 5] == request[5])
                        return watch.Elapsed.TotalMilliseconds;
                }
            }
            catch (SocketException ex)
            {
                Logger.log.ErrorFormat("Ping of {0} failed: {1}", host, ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// The packet in network byte order, its checksum set.
        /// </summary>
        private static byte[] ToBytes(IcmpPacket packet)
        {
            byte[] bytes = new byte[8 + packet.Data.Length];
            bytes[0] = packet.Type;
            bytes[1] = packet.SubCode;
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(4), packet.Identifier);
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(6), packet.SequenceNumber);
            packet.Data.CopyTo(bytes, 8);
            // The checksum is the one's complement of the one's complement sum of the 16-bit words.
            uint sum = 0;
            for (int i = 0; i < bytes.Length; i += 2)
                sum += (uint)(bytes[i] << 8 | (i + 1 < bytes.Length ? bytes[i + 1] : 0));
            while (sum > 0xFFFF) sum = (sum & 0xFFFF) + (sum >> 16);
            packet.CheckSum = (ushort)~sum;
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2), packet.CheckSum);
            return bytes;
        }
    }

    /// <summary>
    /// RegisterApp class object used to register NWT application to Noah Client.
    /// </summary>
    internal partial class RegisterApp
    {
        private INoahClient NoahClient;
        private NoahClientConnect NCConnect;

        private string _companyName = null;
        private int InstanceID;
        /// <summary>
        /// The name and type given to the client when this tool registers with it.
        /// </summary>
        private string UtilityName = "NoahNetworkTool";
        private NoahAppType UtilityType = NoahAppType.Diagnostics;
        private string UtilityCmdLineArgs = null;

        /// <summary>
        /// Connects to the client's default server and logs in as UtilityName.
        /// </summary>
        public void Connect()
        {
            NCConnect = new NoahClientConnect();
            NoahClient = NCConnect.Connect(null, null);
            InstanceID = NoahClient.ClientCore.Login(UtilityName);
        }

        /// <summary>
        /// Registers this tool, started in exeStartIn, with the server.
        /// </summary>
        public void Install(string exeStartIn)
        {
            _companyName ??= typeof(RegisterApp).Assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
            NoahClient.RegisterApp(UtilityName, UtilityType, exeStartIn, UtilityCmdLineArgs, _companyName);
            Logger.log.InfoFormat("Registered {0} in {1}", UtilityName, exeStartIn);
        }

        /// <summary>
        /// Removes the registration of this tool from the server.
        /// </summary>
        public void Uninstall()
        {
            NoahClient.UnregisterApp(UtilityName);
            Logger.log.InfoFormat("Unregistered {0}", UtilityName);
        }

        /// <summary>
        /// Closes the connection; does nothing when Connect never ran.
        /// </summary>
        public void Disconnect()
        {
            if (NCConnect != null) NCConnect.Disconnect();
        }
    }
}
