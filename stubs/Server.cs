// Stand-in for the server that the client interfaces reach: listens on 127.0.0.1, gives each
// login the next instance id and keeps the registered applications while it runs.
namespace Himsa.Noah.ClientIF
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    public class Server
    {
        /// <summary>
        /// Registered name to its type, folder, arguments and company.
        /// </summary>
        public readonly Dictionary<string, string> Registrations = new Dictionary<string, string>();
        private readonly TextWriter output = Console.Out;
        private int lastInstanceID;

        /// <summary>
        /// Runs the server on the port of the first argument, else on DefaultPort.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = new Server().Start(args.Length > 0 ? int.Parse(args[0]) : NoahClientConnect.DefaultPort);
            Console.WriteLine("Server stand-in listening on 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts listening on port (0: a free one) and returns the port.
        /// </summary>
        public int Start(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true) ThreadPool.QueueUserWorkItem(Serve, listener.AcceptTcpClient(), false);
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private void Serve(TcpClient client)
        {
            using (client)
            try
            {
                using StreamReader reader = new StreamReader(client.GetStream());
                using StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string answer = Answer(line.Split('\t'));
                    output.WriteLine(line.Replace('\t', ' ') + " -> " + answer);
                    writer.WriteLine(answer);
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
        }

        private string Answer(string[] request)
        {
            lock (Registrations)
            {
                switch (request[0])
                {
                    case "LOGIN":
                        return "OK " + ++lastInstanceID;
                    case "REGISTER":
                        Registrations[request[1]] = string.Join(", ", request, 2, request.Length - 2);
                        return "OK";
                    case "UNREGISTER":
                        return Registrations.Remove(request[1]) ? "OK" : "ERR " + request[1] + " is not registered";
                    default:
                        return "ERR unknown request " + request[0];
                }
            }
        }
    }
}
