/*
 * Runs a DHCP server over one UDP socket. Start builds the address provider and marks the pool,
 * binds the socket and launches Listen. Listen parses each datagram and runs HandleMessage under
 * _sync, the lock the public reservation and lease methods also take. Discover offers the client's
 * reservation, its current lease or a new pool address. Request passes the server identifier and
 * CanAssign before a lease is recorded and acknowledged, otherwise it gets a Nak. Release and
 * Decline drop the client's leases. When a reservation or lease is removed, ResetPool rebuilds the
 * provider's in-use set from reservations, leases and the server address.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using log4net;

namespace WinDHCP.Library
{
    /// <summary>
    /// Hands out pool addresses on UDP port 67. Datagrams are handled one at a time on the
    /// server's background thread, which also raises the events; replies are broadcast to port 68.
    /// </summary>
    public class DhcpServer : IDhcpServer
    {
        public static ILog _log = LogManager.GetLogger(typeof(DhcpServer));

        public delegate void AddressAssignedHandler(PhysicalAddress mac, IPAddress ip);

        public delegate void DhcpExceptionHandler(Exception exception);

        /// <summary>
        /// Raised inside HandleMessage while _sync is held. Monitor locks are reentrant, so a
        /// handler may call this server's locked methods on the same thread.
        /// </summary>
        public event AddressAssignedHandler AddressAssigned;
        /// <summary>
        /// Raised outside the lock for any exception from receiving, parsing or handling a
        /// datagram, but not for the one that ends the loop after Stop.
        /// </summary>
        public event DhcpExceptionHandler DhcpExceptionOccured;

        /// <summary>
        /// Null serves every client, and a filter that denies a MAC makes the server ignore that
        /// client silently.
        /// </summary>
        public AccessControlFilter AccessControl { get; set; }

        public bool IsRunning { get; private set; }

        /// <summary>
        /// Records compare by value, so two leases with the same MAC and expiry are equal.
        /// </summary>
        private sealed record Lease(PhysicalAddress Mac, DateTime Expires);

        private readonly object _sync = new object();
        /// <summary>
        /// AddReservation keeps both the MACs and the addresses unique, so each address is reserved
        /// for at most one client.
        /// </summary>
        private readonly Dictionary<PhysicalAddress, IPAddress> _reservations = new Dictionary<PhysicalAddress, IPAddress>();
        private readonly Dictionary<IPAddress, Lease> _leases = new Dictionary<IPAddress, Lease>();
        private DhcpServerSettings _settings;
        private IIpAddressProvider _provider;
        private Socket _socket;
        private Thread _thread;

        public IPAddress GetReservation(PhysicalAddress mac)
        {
            lock (_sync)
            {
                return _reservations.GetValueOrDefault(mac);
            }
        }

        public bool AddReservation(PhysicalAddress mac, IPAddress ip)
        {
            lock (_sync)
            {
                if (_reservations.ContainsKey(mac) || _reservations.ContainsValue(ip))
                {
                    return false;
                }
                _reservations.Add(mac, ip);
                // Before Start the provider is null; Start's ResetPool then marks the address
                // instead.
                _provider?.Add(ip);
                return true;
            }
        }

        public bool RemoveReservation(PhysicalAddress mac)
        {
            lock (_sync)
            {
                if (!_reservations.Remove(mac))
                {
                    return false;
                }
                // The provider cannot unmark a single address, so the whole set is rebuilt without
                // the freed reservation.
                ResetPool();
                return true;
            }
        }

        public IDictionary<IPAddress, PhysicalAddress> GetActiveIPAssignments()
        {
            lock (_sync)
            {
                // Expired leases are purged first, and the result is a new dictionary, so callers
                // may change it without affecting the server.
                RemoveLeases((ip, lease) => lease.Expires <= DateTime.Now);
                return _leases.ToDictionary(lease => lease.Key, lease => lease.Value.Mac);
            }
        }

        public void Start(DhcpServerSettings settings)
        {
            lock (_sync)
            {
                _settings = settings;
                // Each Start creates a new provider with an empty set, so ResetPool is what marks
                // the reservations made earlier and the server's own address.
                _provider = new IpAddressProvider(new RandomIpGenerator(settings.StartAddress, settings.EndAddress), new ArpService());
                ResetPool();
            }
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
            _socket.Bind(new IPEndPoint(IPAddress.Any, 67));
            // Set before the thread starts, so Listen's loop runs at least once.
            IsRunning = true;
            _thread = new Thread(Listen) { IsBackground = true };
            _thread.Start();
            _log.InfoFormat("DHCP server {0} started", settings.ServerAddress);
        }

        public void Stop()
        {
            // Clearing the flag before closing the socket lets Listen treat the resulting Receive
            // exception as shutdown instead of reporting it. Stop must follow Start, or _socket is
            // null.
            IsRunning = false;
            _socket.Close();
            _thread.Join();
            _log.Info("DHCP server stopped");
        }

        private void Listen()
        {
            byte[] buffer = new byte[4096];
            while (IsRunning)
            {
                try
                {
                    // The slice copies only the received bytes. Parsing happens before the lock,
                    // so a malformed datagram throws ArgumentException without touching any state.
                    DhcpMessage message = new DhcpMessage(buffer[.._socket.Receive(buffer)]);
                    lock (_sync)
                    {
                        HandleMessage(message);
                    }
                }
                catch (Exception ex)
                {
                    if (!IsRunning)
                    {
                        break;
                    }
                    _log.Error("Failed to handle a datagram", ex);
                    // The loop goes on to the next datagram after reporting, so one bad message
                    // does not stop the server.
                    DhcpExceptionOccured?.Invoke(ex);
                }
            }
        }

        private void HandleMessage(DhcpMessage message)
        {
            PhysicalAddress mac = message.ClientPhysicalAddress;
            // A message without a message-type option, or from a client the filter denies, gets no
            // reply at all.
            if (!message.Options.TryGetValue(DhcpOption.DhcpMessageType, out byte[] type) ||
                    (AccessControl != null && !AccessControl.AllowAccess(mac)))
            {
                return;
            }
            // Purging expired leases first makes their addresses offerable or assignable within
            // this same message.
            RemoveLeases((ip, lease) => lease.Expires <= DateTime.Now);
            switch ((DhcpMessageType)type[0])
            {
                case DhcpMessageType.Discover:
                    // Priority is the reservation, then the address this MAC already leases, then
                    // a new draw. FirstOrDefault with no match returns a default pair whose Key is
                    // null, so the ?? falls through. A drawn address stays marked in use until the
                    // next ResetPool, even if the client never requests it.
                    IPAddress offer = _reservations.GetValueOrDefault(mac) ??
                            _leases.FirstOrDefault(lease => lease.Value.Mac.Equals(mac)).Key ?? _provider.GetNextAvailable();
                    // Null means the provider gave up, so the client gets no offer and no Nak.
                    if (offer != null)
                    {
                        SendReply(message, DhcpMessageType.Offer, offer);
                    }
                    break;
                case DhcpMessageType.Request:
                    // A Request that names another server's identifier is ignored without any
                    // reply.
                    if (message.Options.TryGetValue(DhcpOption.DhcpAddress, out byte[] server) &&
                            !_settings.ServerAddress.Equals(new IPAddress(server)))
                    {
                        break;
                    }
                    // Uses the requested-address option when present, otherwise ciaddr, as when a
                    // client renews.
                    IPAddress requested = message.Options.TryGetValue(DhcpOption.AddressRequest, out byte[] address)
                            ? new IPAddress(address) : message.ClientAddress;
                    if (!CanAssign(mac, requested))
                    {
                        SendReply(message, DhcpMessageType.Nak, IPAddress.Any);
                        break;
                    }
                    // A new or renewed lease runs for LeaseTime from now.
                    _leases[requested] = new Lease(mac, DateTime.Now + _settings.LeaseTime);
                    // Other leases of this MAC are dropped after the new one is stored, so a
                    // client that moves ends up with one lease, and ResetPool frees its old
                    // address.
                    RemoveLeases((ip, lease) => lease.Mac.Equals(mac) && !ip.Equals(requested));
                    AddressAssigned?.Invoke(mac, requested);
                    SendReply(message, DhcpMessageType.Ack, requested);
                    break;
                case DhcpMessageType.Release:
                case DhcpMessageType.Decline:
                    // No reply is sent; every lease of the MAC ends, whatever address the message
                    // names.
                    RemoveLeases((ip, lease) => lease.Mac.Equals(mac));
                    break;
            }
        }

        /// <summary>
        /// The client's reserved address, or a free pool address that the provider renews.
        /// </summary>
        private bool CanAssign(PhysicalAddress mac, IPAddress ip)
        {
            long value = IPAddressUtils.ToInt64(ip);
            return ip.Equals(_reservations.GetValueOrDefault(mac)) ||
                   (value >= IPAddressUtils.ToInt64(_settings.StartAddress) && value <= IPAddressUtils.ToInt64(_settings.EndAddress) &&
                    !ip.Equals(_settings.ServerAddress) && !_reservations.ContainsValue(ip) &&
                    !(_leases.TryGetValue(ip, out Lease lease) && !lease.Mac.Equals(mac)) && _provider.Renew(ip, mac));
        }

        private void RemoveLeases(Func<IPAddress, Lease, bool> ended)
        {
            // The matches are collected into a list first, because removing entries while
            // enumerating the dictionary would throw InvalidOperationException.
            List<IPAddress> addresses = _leases.Where(lease => ended(lease.Key, lease.Value)).Select(lease => lease.Key).ToList();
            if (addresses.Count > 0)
            {
                addresses.ForEach(ip => _leases.Remove(ip));
                ResetPool();
            }
        }

        /// <summary>
        /// The provider can only forget all its addresses, so after one is freed the server's own,
        /// the reserved and the leased ones are marked in use again.
        /// </summary>
        private void ResetPool()
        {
            _provider?.Clear();
            // Before Start both _provider and _settings are null, so this loop marks nothing.
            foreach (IPAddress ip in _reservations.Values.Concat(_leases.Keys).Append(_settings?.ServerAddress))
            {
                _provider?.Add(ip);
            }
        }

        private void SendReply(DhcpMessage request, DhcpMessageType type, IPAddress address)
        {
            // The transaction id, flags, relay address and chaddr are copied so the client can
            // match the reply; ciaddr and siaddr stay zero.
            DhcpMessage reply = new DhcpMessage
            {
                Operation = DhcpOperation.BootReply,
                HardwareType = request.HardwareType,
                HardwareAddressLength = request.HardwareAddressLength,
                SessionId = request.SessionId,
                Flags = request.Flags,
                AssignedAddress = address,
                RelayAgentAddress = request.RelayAgentAddress,
                ClientHardwareAddress = request.ClientHardwareAddress
            };
            reply.Options[DhcpOption.DhcpMessageType] = new[] { (byte)type };
            // Type and server identifier are always sent, so a Nak carries only these two options.
            reply.Options[DhcpOption.DhcpAddress] = _settings.ServerAddress.GetAddressBytes();
            if (type != DhcpMessageType.Nak)
            {
                byte[] leaseSeconds = new byte[4];
                // Whole seconds, big-endian: one hour is 3600, written as 0, 0, 14, 16.
                BinaryPrimitives.WriteUInt32BigEndian(leaseSeconds, (uint)_settings.LeaseTime.TotalSeconds);
                reply.Options[DhcpOption.AddressTime] = leaseSeconds;
                reply.Options[DhcpOption.SubnetMask] = _settings.SubnetMask.GetAddressBytes();
            }
            _socket.SendTo(reply.ToArray(), new IPEndPoint(IPAddress.Broadcast, 68));
            _log.InfoFormat("{0} {1} to {2}", type, address, request.ClientPhysicalAddress);
        }
    }
}
