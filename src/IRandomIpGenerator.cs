/*
 * Supplies a randomly chosen IP address on each GetNext call.
 */
using System.Net;

namespace WinDHCP.Library
{
    interface IRandomIpGenerator
    {
        IPAddress GetNext();
    }
}
