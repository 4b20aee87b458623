// Stand-in for the Himsa.Noah.ClientIF client interfaces, which cannot be had: only the members
// the tool calls. They talk to the server stand-in (Server.cs) over TCP, a line a request.
namespace Himsa.Noah.ClientIF
{
    using System;
    using System.IO;
    using System.Net.Sockets;

    public enum NoahAppType { Diagnostics }

    public interface IClientCore
    {
        /// <summary>
        /// Returns the server's instance id for this login.
        /// </summary>
        int Login(string appName);
    }

    public interface INoahClient
    {
        IClientCore ClientCore { get; }
        void RegisterApp(string name, NoahAppType type, string startIn, string cmdLineArgs, string company);
        void UnregisterApp(string name);
    }

    public class NoahClientConnect
    {
        public const string DefaultServer = "localhost";
        public const int DefaultPort = 47110;

        private Client client;

        /// <summary>
        /// Connects to server and port, DefaultServer and DefaultPort where they are null.
        /// </summary>
        public INoahClient Connect(string server, int? port)
        {
            client = new Client(new TcpClient(server ?? DefaultServer, port ?? DefaultPort));
            return client;
        }

        public void Disconnect()
        {
            if (client != null) client.Tcp.Close();
            client = null;
        }
    }

    internal class Client : INoahClient, IClientCore
    {
        internal readonly TcpClient Tcp;
        private readonly StreamReader reader;
        private readonly StreamWriter writer;

        internal Client(TcpClient tcp)
        {
            Tcp = tcp;
            reader = new StreamReader(tcp.GetStream());
            writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
        }

        public IClientCore ClientCore => this;

        public int Login(string appName) => int.Parse(Call("LOGIN", appName));

        public void RegisterApp(string name, NoahAppType type, string startIn, string cmdLineArgs, string company)
            => Call("REGISTER", name, type, startIn, cmdLineArgs, company);

        public void UnregisterApp(string name) => Call("UNREGISTER", name);

        /// <summary>
        /// Sends one request line and returns what follows "OK" in the answer; an error answer
        /// becomes an exception.
        /// </summary>
        private string Call(params object[] parts)
        {
            writer.WriteLine(string.Join("\t", parts));
            string answer = reader.ReadLine() ?? "ERR the server closed the connection";
            if (!answer.StartsWith("OK")) throw new InvalidOperationException(answer);
            return answer.Substring(2).Trim();
        }
    }
}
