using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using WinDHCP.Library;
using Xunit;

namespace WinDHCP.Tests
{
    /// <summary>
    /// A client talking to a running DhcpServer over UDP, in the network namespace of tests/run.
    /// </summary>
    public class DhcpServerTests : IDisposable
    {
        private readonly DhcpServer _server = new DhcpServer();
        private readonly UdpClient _client = new UdpClient();

        public void Dispose()
        {
            if (_server.IsRunning)
            {
                _server.Stop();
            }
            _client.Close();
        }

        private void Start(string first = "10.9.0.10", string last = "10.9.0.20", int leaseSeconds = 3600)
        {
            Assert.NotNull(Environment.GetEnvironmentVariable("WINDHCP_TEST_NETNS")); // run through tests/run
            _client.Client.Bind(new IPEndPoint(IPAddress.Any, 68));
            _client.Client.ReceiveTimeout = 3000;
            _server.Start(new DhcpServerSettings
            {
                ServerAddress = IPAddress.Parse("10.9.0.1"),
                SubnetMask = IPAddress.Parse("255.255.255.0"),
                StartAddress = IPAddress.Parse(first),
                EndAddress = IPAddress.Parse(last),
                LeaseTime = TimeSpan.FromSeconds(leaseSeconds)
            });
        }

        private static PhysicalAddress Mac(byte client)
        {
            return new PhysicalAddress(new byte[] { 2, 0, 0, 0, 0, client });
        }

        /// <summary>
        /// Sends a request and returns the answer, or null when none comes.
        /// </summary>
        private DhcpMessage Exchange(byte client, DhcpMessageType type, IPAddress requested = null)
        {
            DhcpMessage message = new DhcpMessage { HardwareAddressLength = 6, SessionId = 77 };
            Mac(client).GetAddressBytes().CopyTo(message.ClientHardwareAddress, 0);
            message.Options[DhcpOption.DhcpMessageType] = new[] { (byte)type };
            if (requested != null)
            {
                message.Options[DhcpOption.AddressRequest] = requested.GetAddressBytes();
            }
            _client.Send(message.ToArray(), new IPEndPoint(IPAddress.Loopback, 67));
            try
            {
                IPEndPoint from = null;
                return new DhcpMessage(_client.Receive(ref from));
            }
            catch (SocketException)
            {
                return null;
            }
        }

        private IPAddress Lease(byte client)
        {
            DhcpMessage ack = Exchange(client, DhcpMessageType.Request, Exchange(client, DhcpMessageType.Discover).AssignedAddress);
            Assert.Equal((byte)DhcpMessageType.Ack, ack.Options[DhcpOption.DhcpMessageType][0]);
            return ack.AssignedAddress;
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
            Assert.InRange(offer.AssignedAddress.GetAddressBytes()[3], 10, 20);

            IPAddress leased = Lease(1);
            Assert.Equal(new[] { (Mac(1), leased) }, assigned);
            Assert.Equal(Mac(1), _server.GetActiveIPAssignments()[leased]);
        }

        [Fact]
        public void ReservedClientGetsItsAddressWhichThePoolGivesNoOther()
        {
            Start("10.9.0.1", "10.9.0.2");
            Assert.True(_server.AddReservation(Mac(2), IPAddress.Parse("10.9.0.2")));
            Assert.Null(Exchange(3, DhcpMessageType.Discover));
            Assert.Equal(IPAddress.Parse("10.9.0.2"), Lease(2));
        }

        private class DenyAll : AccessControlFilter
        {
            public bool AllowAccess(PhysicalAddress macAddress)
            {
                return false;
            }
        }

        [Fact]
        public void ClientThatAccessControlDeniesGetsNoAnswer()
        {
            _server.AccessControl = new DenyAll();
            Start();
            Assert.Null(Exchange(4, DhcpMessageType.Discover));
        }

        [Fact]
        public void MalformedDatagramRaisesTheExceptionAndTheServerStillAnswers()
        {
            List<Exception> errors = new List<Exception>();
            _server.DhcpExceptionOccured += errors.Add;
            Start();
            _client.Send(new byte[10], new IPEndPoint(IPAddress.Loopback, 67));
            Assert.NotNull(Exchange(5, DhcpMessageType.Discover));
            Assert.IsType<ArgumentException>(Assert.Single(errors));
        }

        [Fact]
        public void ReleaseEndsTheLease()
        {
            Start();
            Lease(6);
            Exchange(6, DhcpMessageType.Release);
            Assert.Empty(_server.GetActiveIPAssignments());
        }

        [Fact]
        public void RequestForAnotherClientsOrANonPoolAddressGetsANak()
        {
            Start();
            DhcpMessage nak = Exchange(8, DhcpMessageType.Request, Lease(7));
            Assert.Equal(new byte[] { 6, 10, 9, 0, 1 }, nak.Options.Values.SelectMany(v => v));
            Assert.Equal(IPAddress.Any, nak.AssignedAddress);
            Assert.Equal(6, Exchange(8, DhcpMessageType.Request, IPAddress.Parse("10.9.0.99")).Options[DhcpOption.DhcpMessageType][0]);
        }

        [Fact]
        public void ExpiredLeaseIsNoLongerActiveAndItsAddressReturnsToThePool()
        {
            Start("10.9.0.10", "10.9.0.10", 1);
            Lease(9);
            Thread.Sleep(1200);
            Assert.Empty(_server.GetActiveIPAssignments());
            Assert.Equal(IPAddress.Parse("10.9.0.10"), Exchange(10, DhcpMessageType.Discover).AssignedAddress);
        }
    }
}
