/*
 * Maps a target IP address to the hardware address that answers for it.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace WinDHCP.Library
{
    public interface IArpService
    {
        PhysicalAddress ResolveAddress(IPAddress targetIp);
    }
}
