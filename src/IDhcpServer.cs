/*
 * Control surface of a DHCP server: starting with settings and stopping, a MAC access filter,
 * per-MAC address reservations, a view of current IP-to-MAC assignments, and events for assigned
 * addresses and errors.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace WinDHCP.Library
{
    public interface IDhcpServer
    {
        event DhcpServer.AddressAssignedHandler AddressAssigned;
        event DhcpServer.DhcpExceptionHandler DhcpExceptionOccured;

        AccessControlFilter AccessControl { get; set; }

        bool IsRunning { get; }

        IPAddress GetReservation(PhysicalAddress mac);

        bool AddReservation(PhysicalAddress mac, IPAddress ip);

        bool RemoveReservation(PhysicalAddress mac);

        IDictionary<IPAddress, PhysicalAddress> GetActiveIPAssignments();

        void Start(DhcpServerSettings settings);

        void Stop();
    }
}
