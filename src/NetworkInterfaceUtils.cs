/*
 * Helpers for finding local network adapters and for reading or setting their IPv4 configuration.
 * Discovery goes through NetworkInterface: it filters to wired Ethernet and 802.11 adapters,
 * re-reads an adapter by MAC, and picks one IPv4 address by where it came from. Writing goes
 * through WMI. SetOrAddStaticIPAddress finds the adapter's Win32_NetworkAdapterConfiguration
 * instance by comparing MAC addresses, then calls EnableStatic. It passes either the one new
 * address, replacing a DHCP setup, or the existing static list plus the new entry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using log4net;

namespace WinDHCP.Library
{
    public static class NetworkInterfaceUtils
    {
        public static ILog _log = LogManager.GetLogger(typeof(NetworkInterfaceUtils));

        /// <summary>
        /// Set of adapter types counted as Ethernet or 802.11; other types, such as loopback or
        /// tunnel, are left out.
        /// </summary>
        private static readonly
                ICollection<NetworkInterfaceType> ethernetAnd80211NetworkInterfaceTypes =
                new HashSet<NetworkInterfaceType>
                { NetworkInterfaceType.Ethernet, 
                  NetworkInterfaceType.Ethernet3Megabit,
                  NetworkInterfaceType.FastEthernetT,
                  NetworkInterfaceType.FastEthernetFx,
                  NetworkInterfaceType.GigabitEthernet,
                  NetworkInterfaceType.Wireless80211
                };

        public static ICollection<NetworkInterface> GetAllEthernetAnd80211NetworkInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => ethernetAnd80211NetworkInterfaceTypes.Contains(nic.NetworkInterfaceType))
                    .ToList();
        }

        /// <summary>
        /// Fetches a fresh NetworkInterface for the same adapter by MAC. First throws if the
        /// adapter is gone, and if several adapters share the MAC, the first one listed wins.
        /// </summary>
        public static NetworkInterface Refresh(this NetworkInterface networkInterface)
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.GetPhysicalAddress().Equals(networkInterface.GetPhysicalAddress())).First();
        }

        public static UnicastIPAddressInformation GetIPv4Address(this NetworkInterface netInterface)
        {
            IPInterfaceProperties ipProps = netInterface.GetIPProperties();
            var ipv4Addresses =
                    ipProps.UnicastAddresses.Where(
                            addr => addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToList();
            var dhcpAssignedv4Address =
                    ipv4Addresses.Where(addr => addr.SuffixOrigin == SuffixOrigin.OriginDhcp).FirstOrDefault();
            var manuallyAssignedv4Address =
                    ipv4Addresses.Where(addr => addr.SuffixOrigin == SuffixOrigin.Manual).FirstOrDefault();
            var llv4address =
                    ipv4Addresses.Where(addr => addr.SuffixOrigin == SuffixOrigin.LinkLayerAddress).FirstOrDefault();
            var randv4address = ipv4Addresses.Where(addr => addr.SuffixOrigin == SuffixOrigin.Random).FirstOrDefault();


            // Preference order is manual, then DHCP, then link-layer, then random, and the result
            // is null when there is no IPv4 unicast address. For example, an adapter holding both
            // a DHCP and a manual address returns the manual one.
            return manuallyAssignedv4Address ?? dhcpAssignedv4Address ?? llv4address ??
                   randv4address;
        }

        public static void SetOrAddStaticIPAddress(NetworkInterface networkInterface, IPAddress address, IPAddress subnet)
        {
            ManagementObject mgmtObjectForInterface = GetManagementObjectForNetworkInterface(networkInterface);

            if (mgmtObjectForInterface == null)
            {
                throw new ManagementException("Unable to find management object for specified network interface");
            }

            // A DHCP-enabled adapter has its whole IPv4 configuration replaced by the single
            // address; a static one keeps its addresses and gains this one.
            if (networkInterface.GetIPProperties().GetIPv4Properties().IsDhcpEnabled)
            {
                SetStaticIPAddress(mgmtObjectForInterface, address, subnet);
            }
            else
            {
                AddStaticIPAddress(mgmtObjectForInterface, address, subnet);
            }
        }

        private static void AddStaticIPAddress(ManagementObject mgmtObjectForInterface, IPAddress address, IPAddress subnet)
        {
            // EnableStatic sets the complete address list, so the current addresses and masks are
            // read and extended rather than the new one being sent alone.
            string[] ipAddresses = (string[])mgmtObjectForInterface["IPAddress"];
            System.Array.Resize(ref ipAddresses, ipAddresses.Length + 1);
            ipAddresses[ipAddresses.Length - 1] = address.ToString();

            string[] subnetMasks = (string[])mgmtObjectForInterface["IPSubnet"];
            System.Array.Resize(ref subnetMasks, subnetMasks.Length + 1);
            subnetMasks[subnetMasks.Length - 1] = subnet.ToString();

            // Example: addresses [A, an IPv6 address] with masks [M, 64], after B/N is appended,
            // become [A, B] and [M, N].
            RemoveIpv6AddressesAndSubnets(ref ipAddresses, ref subnetMasks);

            ManagementBaseObject parameters = mgmtObjectForInterface.GetMethodParameters("EnableStatic");
            parameters["IPAddress"] = ipAddresses;
            parameters["SubnetMask"] = subnetMasks;
            mgmtObjectForInterface.InvokeMethod("EnableStatic", parameters, null);
        }

        private static void RemoveIpv6AddressesAndSubnets(ref string[] addresses, ref string[] subnets)
        {
            List<string> cleanedAddressList = new List<string>(addresses);
            List<string> cleanedSubnetList = new List<string>(subnets);

            // Walks from the end so that RemoveAt leaves the indexes still to visit unchanged. It
            // removes the same index from both lists, so each address stays paired with its mask.
            // Any entry containing a colon counts as IPv6.
            for (int i = addresses.Length - 1; i >= 0; i--)
            {
                if (addresses[i].Contains(':'))
                {
                    cleanedAddressList.RemoveAt(i);
                    cleanedSubnetList.RemoveAt(i);
                }
            }

            addresses = cleanedAddressList.ToArray();
            subnets = cleanedSubnetList.ToArray();
        }

        private static void SetStaticIPAddress(ManagementObject mgmtObjectForInterface, IPAddress address, IPAddress subnet)
        {
            ManagementBaseObject parameters = mgmtObjectForInterface.GetMethodParameters("EnableStatic");
            // Single-element arrays replace every existing address with this one.
            parameters["IPAddress"] = new string[] { address.ToString() };
            parameters["SubnetMask"] = new string[] { subnet.ToString() };
            mgmtObjectForInterface.InvokeMethod("EnableStatic", parameters, null);
        }

        private static ManagementObject GetManagementObjectForNetworkInterface(NetworkInterface networkInterface)
        {
            //all the IP configurations on the machine
            using ManagementClass ipConfigurations =
                    new ManagementClass("Win32_NetworkAdapterConfiguration");
            using ManagementObjectCollection networkAdapters = ipConfigurations.GetInstances();

            ManagementObject adapter = null;
            // Instances that don't match are disposed as they are passed. The match is returned
            // undisposed for the caller to use, and null is returned when no MAC matches.
            foreach (ManagementObject networkAdapter in networkAdapters) {
                PhysicalAddress macAddress = GetPhysicalAddress(networkAdapter);

                if (macAddress != null && networkInterface.GetPhysicalAddress().Equals(macAddress)) {
                    adapter = networkAdapter;
                    break;
                }
                networkAdapter.Dispose();
            }
            return adapter;
        }

        private static PhysicalAddress GetPhysicalAddress(ManagementObject networkAdapter)
        {
            string physicalAddress = (string)networkAdapter["MACAddress"];

            // Configurations with no MACAddress value yield null and so never match.
            if (physicalAddress == null)
            {
                return null;
            }

            // WMI reports colon-separated octets; switching to dashes gives the form
            // PhysicalAddress.Parse accepts, e.g. AA:BB:CC:DD:EE:FF becomes AA-BB-CC-DD-EE-FF.
            string dashedPhysicalAddress = physicalAddress.Replace(':', '-');
            return PhysicalAddress.Parse(dashedPhysicalAddress);
        }
    }
}
