/*
 * Address pool: add or clear addresses, renew one for a MAC, and take the next free one.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace WinDHCP.Library
{
    public interface IIpAddressProvider
    {
        void Add(IPAddress item);

        void Clear();

        bool Renew(IPAddress item, PhysicalAddress targetMac);

        IPAddress GetNextAvailable();
    }
}
