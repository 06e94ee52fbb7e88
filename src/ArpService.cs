using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace WinDHCP.Library
{
    /// <summary>
    /// Resolves addresses through the IP Helper API's SendARP (stubs/iphlpapi.c stands in on Linux).
    /// </summary>
    public class ArpService : IArpService
    {
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(uint destIp, uint srcIp, byte[] macAddress, ref uint macAddressLength);

        /// <summary>
        /// Null when SendARP fails, as when no device answers.
        /// </summary>
        public PhysicalAddress ResolveAddress(IPAddress targetIp)
        {
            byte[] macAddress = new byte[6];
            uint length = (uint)macAddress.Length;
            if (SendARP(BitConverter.ToUInt32(targetIp.GetAddressBytes(), 0), 0, macAddress, ref length) != 0)
            {
                return null;
            }
            Array.Resize(ref macAddress, (int)length);
            return new PhysicalAddress(macAddress);
        }
    }
}
