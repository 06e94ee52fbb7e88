namespace WinDHCP.Library
{
    /// <summary>
    /// These numbers are the values carried in option 53 (DhcpOption.DhcpMessageType), so they go
    /// on the wire and must not be renumbered. No member has value 0, so default(DhcpMessageType)
    /// is not a valid message type. The option holds one byte, and every value here fits in it
    /// despite the int base type.
    /// </summary>
    public enum DhcpMessageType : int
    {
        /// <summary>
        /// Client broadcast to locate available servers.
        /// </summary>
        /// <remarks>
        /// See RFC 2131 Section 4.4.1
        /// </remarks>
        Discover = 1,

        /// <summary>
        /// Server to client in response to DhcpDiscover with offer of configuration parameters.
        /// </summary>
        /// <remarks>
        /// See RFC 2131 Section 4.3.1
        /// </remarks>
        Offer = 2,

        /// <summary>
        /// Client message to servers either (a) requesting offered parameters from one server and implicitly
        /// declining offers from all others, (b) confirming correctness of previously allocated address
        /// after, e.g., system reboot, or (c) extending the lease on a particular network address.
        /// </summary>
        /// <remarks>
        /// See RFC 2131 Section 4.3.2
        /// </remarks>
        Request = 3,

        /// <summary>
        /// Client to server indicating network address is already in use.
        /// </summary>
        /// <remarks>
        /// See RFC 2131 Section 4.3.3
        /// </remarks>
        Decline = 4,

        /// <summary>
        /// Server to client with configuration parameters, including committed network address. 
        /// </summary>
        /// <remarks>
        /// See RFC 2131 Section 4.3.1
        /// </remarks>
        Ack = 5,

        /// <summary>
        /// Server to client indicating client’s notion of network address is incorrect (e.g., client has moved to
        /// new subnet) or client’s lease as expired
        /// </summary>
        /// <remarks>
        /// See RFC 2131 Section 4.3.1
        /// </remarks>
        Nak = 6,

        /// <summary>
        /// Client to server relinquishing network address and cancelling remaining lease. 
        /// </summary>
        /// <remarks>
        /// See RFC 2131 Section 4.3.4
        /// </remarks>
        Release = 7,

        /// <summary>
        /// Client to server, asking only for local configuration parameters; client already has externally configured
        /// network address
        /// </summary>
        /// <remarks>
        /// See RFC 2131 Section 4.4.3
        /// </remarks>
        Inform = 8,

        /// <summary>
        /// Server to client telling client to renew the lease
        /// </summary>
        /// <remarks>
        /// See RFC 3203
        /// </remarks>
        ForceRenew = 9,

        /// <summary>
        /// This message type is defined in [DHCP-FAILOVER]
        /// </summary>
        LeaseQuery = 10,

        /// <summary>
        /// This message type is defined in [DHCP-FAILOVER]
        /// </summary>
        LeaseUnassigned = 11,

        /// <summary>
        /// This message type is defined in [DHCP-FAILOVER]
        /// </summary>
        LeaseUnknown = 12,

        /// <summary>
        /// This message type is defined in [DHCP-FAILOVER]
        /// </summary>
        LeaseActive = 13
    }
}
