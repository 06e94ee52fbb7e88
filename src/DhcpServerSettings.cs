using System;
using System.Net;

namespace WinDHCP.Library
{
    /// <summary>
    /// The server's own address and mask, the pool from StartAddress to EndAddress inclusive, and
    /// how long a lease lasts.
    /// </summary>
    public class DhcpServerSettings
    {
        public IPAddress ServerAddress { get; set; }

        public IPAddress SubnetMask { get; set; }

        public IPAddress StartAddress { get; set; }

        public IPAddress EndAddress { get; set; }

        public TimeSpan LeaseTime { get; set; }
    }
}
