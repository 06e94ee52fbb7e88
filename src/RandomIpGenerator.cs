/*
 * Picks random IPv4 addresses from an inclusive start-to-end range by working on their numeric
 * forms from IPAddressUtils.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace WinDHCP.Library
{
    class RandomIpGenerator : IRandomIpGenerator
    {
        private Random _generator;
        private long _addressBase;
        private int _addressRange;

        public RandomIpGenerator(IPAddress startAddress, IPAddress endAddress)
        {
            if (startAddress.AddressFamily != AddressFamily.InterNetwork ||
                    endAddress.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new InvalidOperationException(
                        "RandomIpGenerator may only be used with IPv4 addresses");
            }
            _addressBase = IPAddressUtils.ToInt64(startAddress);
            // The +1 makes the range inclusive. If ToInt64 gives 100 for start and 110 for end,
            // the range is 11, Next(11) returns 0 to 10, and candidates run from 100 to 110.
            _addressRange = (int)(IPAddressUtils.ToInt64(endAddress) - IPAddressUtils.ToInt64(startAddress)) + 1;

            _generator = new Random();
        }

        public IPAddress GetNext()
        {
            int value = _generator.Next(_addressRange);

            long candidate = _addressBase + value;

            return IPAddressUtils.ToIPAddress(candidate);
        }
    }
}
