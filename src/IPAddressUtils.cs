using System.Net;

namespace WinDHCP.Library
{
    /// <summary>
    /// Converts IPv4 addresses to and from integers in network byte order, so 10.0.0.1 is
    /// 0x0A000001 and consecutive addresses are consecutive numbers.
    /// </summary>
    public static class IPAddressUtils
    {
        public static long ToInt64(IPAddress address)
        {
            byte[] bytes = address.GetAddressBytes();
            return ((long)bytes[0] << 24) | ((long)bytes[1] << 16) | ((long)bytes[2] << 8) | bytes[3];
        }

        public static IPAddress ToIPAddress(long value)
        {
            return new IPAddress(new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }
    }
}
