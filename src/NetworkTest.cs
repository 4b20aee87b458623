namespace NoahNetworkTool
{
    using System;
    using HIMSA.Noah.CommonUtil;
    using Himsa.Noah.ClientIF;
    using log4net;

    public partial class NetworkTest
    {
        int InstanceID;
        Int64 TimeStamp;
        /// <summary>
        /// Ticks per second, which would convert a TimeStamp tick difference into TimeInSeconds.
        /// </summary>
        Int64 Frequency;

        NoahClientConnect NCConnect;
        INoahClient NoahClient;
        IClientCore icc;

        private double TimeInSeconds;

        private string serverName;
        /// <summary>
        /// When true, no messages are written to the console.
        /// </summary>
        private bool Quiet;
    }
}
