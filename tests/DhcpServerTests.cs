using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Moq;
using WinDHCP.Library;
using Xunit;

namespace WinDHCP.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh server, client and
    /// _draws count.
    /// </summary>
    public class DhcpServerTests : IDisposable, IRandomIpGenerator
    {
        private readonly DhcpServer _server = new DhcpServer();
        private readonly UdpClient _client = new UdpClient();
        private int _draws;

        public void Dispose()
        {
            // Tests that never call Start leave the socket null, and Stop would throw on it.
            if (_server.IsRunning)
            {
                _server.Stop();
            }
            _client.Close();
        }

        private void Start()
        {
            Assert.NotNull(Environment.GetEnvironmentVariable("WINDHCP_TEST_NETNS")); // run through tests/run
            // Binding port 68 is what lets the client receive the server's broadcast replies.
            _client.Client.Bind(new IPEndPoint(IPAddress.Any, 68));
            _client.Client.ReceiveTimeout = 3000;
            _server.Start(new DhcpServerSettings { ServerAddress = IPAddress.Parse("10.9.0.1"), SubnetMask = IPAddress.Parse("255.255.255.0"),
                    StartAddress = IPAddress.Parse("10.9.0.10"), EndAddress = IPAddress.Parse("10.9.0.20"), LeaseTime = TimeSpan.FromHours(1) });
        }

        private static PhysicalAddress Mac(byte client)
        {
            return new PhysicalAddress(new byte[] { 2, 0, 0, 0, 0, client });
        }

        /// <summary>
        /// The answer to a request; a SocketException when none comes.
        /// </summary>
        private DhcpMessage Exchange(byte client, DhcpMessageType type, IPAddress requested = null)
        {
            DhcpMessage message = new DhcpMessage { HardwareAddressLength = 6, SessionId = 77, ClientHardwareAddress = Mac(client).GetAddressBytes() };
            message.Options[DhcpOption.DhcpMessageType] = new[] { (byte)type };
            message.Options[DhcpOption.AddressRequest] = (requested ?? IPAddress.Any).GetAddressBytes();
            _client.Send(message.ToArray(), new IPEndPoint(IPAddress.Loopback, 67));
            IPEndPoint from = null;
            return new DhcpMessage(_client.Receive(ref from));
        }

        private DhcpMessage Lease(byte client)
        {
            // Discover, then a Request for the offered address. The reply is the Ack, or a Nak if
            // the address was refused.
            return Exchange(client, DhcpMessageType.Request, Exchange(client, DhcpMessageType.Discover).AssignedAddress);
        }

        [Fact]
        public void DiscoverGetsAnOfferFromThePoolAndItsRequestAnAck()
        {
            List<(PhysicalAddress, IPAddress)> assigned = new List<(PhysicalAddress, IPAddress)>();
            _server.AddressAssigned += (mac, ip) => assigned.Add((mac, ip));
            Start();
            DhcpMessage offer = Exchange(1, DhcpMessageType.Discover);
            Assert.Equal((DhcpOperation.BootReply, 77u, Mac(1)), (offer.Operation, offer.SessionId, offer.ClientPhysicalAddress));
            Assert.Equal(new byte[] { 2, 10, 9, 0, 1, 0, 0, 14, 16, 255, 255, 255, 0 }, offer.Options.Values.SelectMany(v => v));
            Assert.Matches(@"^10\.9\.0\.(1\d|20)$", offer.AssignedAddress.ToString());

            DhcpMessage ack = Exchange(1, DhcpMessageType.Request, offer.AssignedAddress);
            Assert.Equal(((byte)DhcpMessageType.Ack, offer.AssignedAddress), (ack.Options[DhcpOption.DhcpMessageType][0], ack.AssignedAddress));
            Assert.Equal(new[] { (Mac(1), ack.AssignedAddress) }, assigned);
            Assert.Equal(Mac(1), _server.GetActiveIPAssignments()[ack.AssignedAddress]);
        }

        [Fact]
        public void ReservedClientGetsItsReservedAddress()
        {
            Start();
            Assert.True(_server.AddReservation(Mac(2), IPAddress.Parse("10.9.0.15")));
            Assert.False(_server.AddReservation(Mac(3), IPAddress.Parse("10.9.0.15")));
            // Discover returns the reservation, and the Request passes CanAssign's first check.
            Assert.Equal(IPAddress.Parse("10.9.0.15"), Lease(2).AssignedAddress);
        }

        [Fact]
        public void ClientThatAccessControlDeniesGetsNoAnswer()
        {
            // Moq's default false for AllowAccess denies every client.
            _server.AccessControl = Mock.Of<AccessControlFilter>(); // allows no one
            Start();
            Assert.Throws<SocketException>(() => Exchange(4, DhcpMessageType.Discover));
        }

        [Fact]
        public void MalformedDatagramRaisesTheExceptionAndTheServerStillAnswers()
        {
            List<Exception> errors = new List<Exception>();
            _server.DhcpExceptionOccured += errors.Add;
            Start();
            // Ten bytes are under the 240 needed, so Listen reports an ArgumentException and moves
            // on. Datagrams are handled in order on one thread, so the error is recorded before
            // the Discover's reply arrives.
            _client.Send(new byte[10], new IPEndPoint(IPAddress.Loopback, 67));
            Assert.NotNull(Exchange(5, DhcpMessageType.Discover));
            Assert.IsType<ArgumentException>(Assert.Single(errors));
        }

        [Fact]
        public void ReleaseEndsTheLease()
        {
            Start();
            Lease(6);
            Assert.NotEmpty(_server.GetActiveIPAssignments());
            // Release gets no reply, so Receive times out.
            Assert.Throws<SocketException>(() => Exchange(6, DhcpMessageType.Release));
            Assert.Empty(_server.GetActiveIPAssignments());
        }

        [Fact]
        public void RequestForAnotherClientsAddressGetsANak()
        {
            Start();
            // Client 8 requests the address leased to client 7. CanAssign fails on the other MAC's
            // lease, and a Nak comes back.
            DhcpMessage nak = Exchange(8, DhcpMessageType.Request, Lease(7).AssignedAddress);
            Assert.Equal(IPAddress.Any, nak.AssignedAddress);
            // Only type 6 and the server identifier: a Nak carries no lease time or mask.
            Assert.Equal(new byte[] { 6, 10, 9, 0, 1 }, nak.Options.Values.SelectMany(v => v));
        }

        /// <summary>
        /// As the provider's generator: 10.0.0.1, .2 and .3 in turn.
        /// </summary>
        public IPAddress GetNext()
        {
            // Draws cycle .1, .2, .3 via _draws modulo 3.
            return IPAddress.Parse("10.0.0." + (1 + _draws++ % 3));
        }

        [Fact]
        public void ProviderSkipsAddressesInUseOrHeldByAnotherDeviceAndGivesUpWhenNoneIsFree()
        {
            IpAddressProvider provider = new IpAddressProvider(this, Mock.Of<IArpService>(arp => arp.ResolveAddress(IPAddress.Parse("10.0.0.2")) == Mac(2)));
            provider.Add(IPAddress.Parse("10.0.0.1"));
            Assert.Equal(IPAddress.Parse("10.0.0.3"), provider.GetNextAvailable());
            // All three candidates are now marked or held, so the call gives up after MaxDraws.
            Assert.Null(provider.GetNextAvailable());
            Assert.False(provider.Renew(IPAddress.Parse("10.0.0.2"), Mac(1)));
            Assert.True(provider.Renew(IPAddress.Parse("10.0.0.2"), Mac(2)));
            provider.Clear();
            Assert.NotNull(provider.GetNextAvailable());
        }

        [Fact]
        public void MessageSkipsPadsAndRefusesShortCookielessOrTruncatedDatagrams()
        {
            // The header comes from a fresh message with a session id set, followed by the cookie,
            // a Pad byte, option 53 of length 1 and value 3, End, and a trailing 7 that parsing
            // must ignore.
            byte[] data = new DhcpMessage { SessionId = 0xDEADBEEF }.ToArray()[..236].Concat(new byte[] { 99, 130, 83, 99, 0, 53, 1, 3, 255, 7 }).ToArray();
            Assert.Equal(new byte[] { 0xDE, 0xAD, 0xBE, 0xEF }, data[4..8]);
            DhcpMessage parsed = new DhcpMessage(data);
            Assert.Equal((0xDEADBEEF, 3), (parsed.SessionId, Assert.Single(parsed.Options[DhcpOption.DhcpMessageType])));
            Assert.Single(parsed.Options);
            Assert.Throws<ArgumentException>(() => new DhcpMessage(data[..239]));
            Assert.Throws<ArgumentException>(() => new DhcpMessage(new byte[300]));
            // These 242 bytes end at tag 53 with no length byte, so reading the length runs off
            // the array.
            Assert.ThrowsAny<Exception>(() => new DhcpMessage(data[..242]));
        }
    }
}
