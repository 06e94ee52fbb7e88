using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using WinDHCP.Library;
using WinDHCP.Stubs;
using Xunit;

namespace WinDHCP.Tests
{
    public class AdapterTests
    {
        /// <summary>
        /// Runs ip, then gives the hardware address of the adapter named last.
        /// </summary>
        private static PhysicalAddress Ip(string arguments)
        {
            // Fails before ip changes any adapter unless WINDHCP_TEST_NETNS is set.
            Assert.NotNull(Environment.GetEnvironmentVariable("WINDHCP_TEST_NETNS")); // run through tests/run
            // The exit code is not checked; the lookup below fails instead if the adapter named
            // last does not exist.
            Process.Start("ip", arguments).WaitForExit();
            // Single throws unless exactly one adapter has that name. For example, "link add listb
            // type veth peer name lista" returns lista's hardware address.
            return NetworkInterface.GetAllNetworkInterfaces().Single(nic => nic.Name == arguments.Split(' ').Last()).GetPhysicalAddress();
        }

        [Fact]
        public void ListsAVethPairButNotLoAndRefreshFindsTheAdapterByHardwareAddress()
        {
            PhysicalAddress mac = Ip("link add listb type veth peer name lista");
            List<string> listed = NetworkInterfaceUtils.GetAllEthernetAnd80211NetworkInterfaces().Select(nic => nic.Name).ToList();
            // Only names starting with list, plus lo, are kept and sorted, so the assertion shows
            // that lo is excluded and both veth ends are listed.
            Assert.Equal(new[] { "lista", "listb" }, listed.Where(name => name.StartsWith("list") || name == "lo").Order());
            // The mock carries only lista's hardware address, so the name lista must come from
            // Refresh finding the real adapter.
            Assert.Equal("lista", WindowsAdapter.Create(mac, false).Refresh().Name);
        }

        [Fact]
        public void GetIPv4AddressPrefersManualThenDhcpThenLinkLayerThenRandom()
        {
            (string, SuffixOrigin)[] addresses =
            {
                ("fe80::1", SuffixOrigin.Manual), ("10.0.0.9", SuffixOrigin.WellKnown), ("10.0.0.1", SuffixOrigin.Random),
                ("10.0.0.2", SuffixOrigin.LinkLayerAddress), ("10.0.0.3", SuffixOrigin.OriginDhcp), ("10.0.0.4", SuffixOrigin.Manual)
            };
            // With count 2 there are only an IPv6 Manual and an IPv4 WellKnown address, and null
            // is expected. Each further entry adds an IPv4 address the helper should prefer: count
            // 3 adds Random .1, count 4 LinkLayer .2, count 5 Dhcp .3 and count 6 Manual .4, hence
            // 10.0.0.(count - 2).
            for (int count = 2; count <= addresses.Length; count++)
            {
                NetworkInterface adapter = WindowsAdapter.Create(PhysicalAddress.None, false, addresses[..count]);
                Assert.Equal(count == 2 ? null : "10.0.0." + (count - 2), adapter.GetIPv4Address()?.Address.ToString());
            }
        }

        [Fact]
        public void SetOrAddStaticIPAddressAppendsWithDhcpOffAndLeavesOneWithDhcpOn()
        {
            Ip("link add setb type veth peer name seta");
            Ip("addr add 10.20.0.1/24 dev seta");
            PhysicalAddress mac = Ip("addr add fd00::1/64 dev seta");
            IEnumerable<string> Configuration() => new ManagementClass("Win32_NetworkAdapterConfiguration").GetInstances()
                    .Where(c => (string)c["MACAddress"] == BitConverter.ToString(mac.GetAddressBytes()).Replace('-', ':'))
                    .SelectMany(c => ((string[])c["IPAddress"]).Concat((string[])c["IPSubnet"]));
            Assert.Equal(new[] { "10.20.0.1", "fd00::1", "255.255.255.0", "64" }, Configuration());

            NetworkInterfaceUtils.SetOrAddStaticIPAddress(WindowsAdapter.Create(mac, false), IPAddress.Parse("10.20.0.2"), IPAddress.Parse("255.255.0.0"));
            Assert.Equal(new[] { "10.20.0.1", "10.20.0.2", "255.255.255.0", "255.255.0.0" }, Configuration());
            NetworkInterfaceUtils.SetOrAddStaticIPAddress(WindowsAdapter.Create(mac, true), IPAddress.Parse("10.20.0.3"), IPAddress.Parse("255.0.0.0"));
            // With DHCP on, only the new address and its mask remain.
            Assert.Equal(new[] { "10.20.0.3", "255.0.0.0" }, Configuration());
        }

        [Fact]
        public void MonitorRaisesDisconnectionThenConnectionWithTheAdapter()
        {
            Ip("link add monb type veth peer name mona");
            Ip("link set up dev mona");
            Ip("link set up dev monb");
            // Gives both ends time to come up before the monitor starts, so it does not report
            // their first connection.
            Thread.Sleep(1000);
            List<string> events = new List<string>();
            AdapterConnectionMonitor monitor = new AdapterConnectionMonitor();
            monitor.Disconnection += (sender, e) => events.Add("disconnected " + e.Interface.Name);
            monitor.Connection += (sender, e) => events.Add("connected " + e.Interface.Name);
            monitor.Start();
            // Taking monb down also takes mona out of the Up state. Only mona's events are
            // asserted, because monb raises its own as well.
            Ip("link set down dev monb");
            Thread.Sleep(1000);
            Ip("link set up dev monb");
            Thread.Sleep(1000);
            monitor.Stop();
            Assert.Equal(new[] { "disconnected mona", "connected mona" }, events.Where(e => e.EndsWith("mona")));
        }
    }
}
