// Stand-in for an adapter as Windows shows it, which .NET on Linux cannot give: a hardware address
// (a real adapter's, for the WMI stand-in to find), given addresses, each with its SuffixOrigin,
// and a given IsDhcpEnabled. Moq answers these members, the ones the library reads, and no others.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Moq;

namespace WinDHCP.Stubs
{
    public static class WindowsAdapter
    {
        public static NetworkInterface Create(PhysicalAddress mac, bool isDhcpEnabled, params (string Address, SuffixOrigin Origin)[] addresses)
        {
            List<UnicastIPAddressInformation> unicast = addresses.Select(a => Mock.Of<UnicastIPAddressInformation>(
                    info => info.Address == IPAddress.Parse(a.Address) && info.SuffixOrigin == a.Origin)).ToList();
            Mock<UnicastIPAddressInformationCollection> collection = new Mock<UnicastIPAddressInformationCollection>();
            collection.Setup(c => c.GetEnumerator()).Returns(() => unicast.GetEnumerator());
            return Mock.Of<NetworkInterface>(nic => nic.GetPhysicalAddress() == mac &&
                    nic.GetIPProperties().UnicastAddresses == collection.Object &&
                    nic.GetIPProperties().GetIPv4Properties().IsDhcpEnabled == isDhcpEnabled);
        }
    }
}
