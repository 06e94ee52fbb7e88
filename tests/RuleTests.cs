using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using WinDHCP.Library;
using Xunit;

namespace WinDHCP.Tests
{
    public class RuleTests
    {
        private static readonly PhysicalAddress MacA = PhysicalAddress.Parse("02-00-00-00-00-0A");
        private static readonly PhysicalAddress MacB = PhysicalAddress.Parse("02-00-00-00-00-0B");

        private static IPAddress Ip(int last)
        {
            return IPAddress.Parse("10.0.0." + last);
        }

        private class Cycle : IRandomIpGenerator
        {
            private int _next;

            public IPAddress GetNext()
            {
                return Ip(1 + _next++ % 3);
            }
        }

        private class Arp : IArpService
        {
            public PhysicalAddress ResolveAddress(IPAddress targetIp)
            {
                return targetIp.Equals(Ip(2)) ? MacA : null;
            }
        }

        [Fact]
        public void ProviderSkipsAddressesInUseOrHeldByAnotherDeviceAndGivesUpWhenNoneIsFree()
        {
            IpAddressProvider provider = new IpAddressProvider(new Cycle(), new Arp());
            provider.Add(Ip(1));
            Assert.Equal(Ip(3), provider.GetNextAvailable());
            Assert.Null(provider.GetNextAvailable());

            Assert.False(provider.Renew(Ip(2), MacB));
            Assert.True(provider.Renew(Ip(2), MacA));
            provider.Clear();
            Assert.Equal(new[] { Ip(1), Ip(3) }, new[] { provider.GetNextAvailable(), provider.GetNextAvailable() }.OrderBy(IPAddressUtils.ToInt64));
        }

        [Fact]
        public void GeneratorStaysWithinStartAndEndAcrossAnOctet()
        {
            RandomIpGenerator generator = new RandomIpGenerator(Ip(254), IPAddress.Parse("10.0.1.1"));
            Assert.Equal(new[] { 0x0A0000FE, 0x0A0000FF, 0x0A000100, 0x0A000101L },
                    Enumerable.Range(0, 200).Select(i => IPAddressUtils.ToInt64(generator.GetNext())).Distinct().Order());
        }

        [Fact]
        public void MessageHasTheRfc2131LayoutAndRefusesShortCookielessOrTruncatedDatagrams()
        {
            DhcpMessage message = new DhcpMessage { Operation = DhcpOperation.BootReply, HardwareType = HardwareType.Ethernet,
                    HardwareAddressLength = 6, Hops = 1, SessionId = 0xDEADBEEF, SecondsElapsed = 3, Flags = 0x8000, RelayAgentAddress = Ip(4) };
            message.Options[DhcpOption.DhcpMessageType] = new byte[] { 2 };
            byte[] data = message.ToArray();
            Assert.Equal(new byte[] { 2, 1, 6, 1, 0xDE, 0xAD, 0xBE, 0xEF, 0, 3, 0x80, 0 }, data[..12]);
            Assert.Equal(new byte[] { 10, 0, 0, 4 }, data[24..28]);
            Assert.Equal(new byte[] { 99, 130, 83, 99, 53, 1, 2, 255 }, data[236..]);

            data = data[..236].Concat(new byte[] { 99, 130, 83, 99, 0, 53, 1, 3, 255, 7 }).ToArray();
            DhcpMessage parsed = new DhcpMessage(data);
            Assert.Equal((0xDEADBEEF, (ushort)0x8000, Ip(4)), (parsed.SessionId, parsed.Flags, parsed.RelayAgentAddress));
            Assert.Equal(new byte[] { 3 }, Assert.Single(parsed.Options).Value);

            Assert.Throws<ArgumentException>(() => new DhcpMessage(data[..239]));
            Assert.Throws<ArgumentException>(() => new DhcpMessage(new byte[300]));
            Assert.ThrowsAny<Exception>(() => new DhcpMessage(data[..242]));
        }

        [Fact]
        public void ReservationsAreOneAddressPerClientAndOneClientPerAddress()
        {
            DhcpServer server = new DhcpServer();
            Assert.True(server.AddReservation(MacA, Ip(5)));
            Assert.False(server.AddReservation(MacA, Ip(6)));
            Assert.False(server.AddReservation(MacB, Ip(5)));
            Assert.Equal(Ip(5), server.GetReservation(MacA));
            Assert.True(server.RemoveReservation(MacA));
            Assert.False(server.RemoveReservation(MacA));
            Assert.Null(server.GetReservation(MacA));
        }
    }
}
