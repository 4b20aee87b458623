namespace NoahNetworkTool
{
    using System;
    using System.Globalization;
    using System.IO;
    using Himsa.Noah.ClientIF;
    using HIMSA.Noah.CommonUtil;
    using log4net;
    using log4net.Config;
    using System.Reflection;
    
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
            l.log.Info("Starting up ");
            l.log.Debug("Application Basepath: ");
            l.log.DebugFormat("Start: {0}", System.Environment.CommandLine);


            // Replaced by the session-independent mutex below; the close paths null-check it
            // because it may end up null.
            System.Threading.Mutex mutex = new System.Threading.Mutex();

            try
            {
                // The mutex name is shared by every copy of the tool, so a second copy gets
                // instanceNew false and exits.
                mutex = Common.MutexSessionIndepend(false, "NoahNetworkTool", ref instanceNew);
                if (!instanceNew)
                {
                    l.log.Info("Exiting - more than 1 instance - Network tool requires single instance.");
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
                l.log.Debug("General Error : = " + ex_m.Message);
                // Any failure while creating the mutex is reported with the same exit code as a
                // second running copy.
                return ((Int32)ExitCode.OneInstanceOfNoah);
            }
            
            //arguments are there, so retrieve the options

            //single string to hold the path of the calling process(NoahNetworkTool.exe)
            string exeStartIn = null;

            //single string to hold the requested install (-i) or uninstall (-u) option
            string installOption = null;

            bool useThisBrand = true;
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
                    useThisBrand = false;
                    installOption = argv[i].ToLower(CultureInfo.InvariantCulture);
                    exeStartIn = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }//with option -r you can define the NetPerfReason
                else if (argv[i].StartsWith("-r"))
                {
                    // The digits follow "-r" directly, as in "-r3" giving reason 3; a missing or
                    // non-numeric suffix makes Convert throw.
                    nr = (Common.NetPerfReason) Convert.ToInt32(argv[i].Substring("-r".Length));   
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
                            // as an option.
                            if (ec == ExitCode.Ok) port = Convert.ToInt32(argv[++i]);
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
                            l.log.ErrorFormat("ErrorString: {0}", errStr);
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
                if (!useThisBrand)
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
                            l.log.ErrorFormat("An Error occured : " + ex.Message);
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
                l.log.Info("Shutting down ");

            }
            catch (Exception ex_terminate)
            {
                l.log.Error("General Error while terminating: of .NET application." + Environment.NewLine + ex_terminate.Message);

                // A failure while closing is reported with the single-instance code, replacing the
                // test result.
                return ((Int32)ExitCode.OneInstanceOfNoah);
            }
            // The ExitCode value becomes the process exit code; 0 is returned only from the help
            // path or when that value is Ok.
            return ((Int32)ec);
        }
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
    }
}
