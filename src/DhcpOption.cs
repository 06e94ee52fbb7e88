namespace WinDHCP.Library
{
    /// <summary>
    /// Values are the option tag bytes on the wire. Pad and End are single bytes with no length,
    /// while every other option is followed by a length byte and that many data bytes.
    /// </summary>
    public enum DhcpOption : byte //from RFC 2132, options marked not allowed in dhcpdiscover and dhcprequest have been removed
    {
        Pad = 0,
        SubnetMask = 1,
        TimeOffset = 2, // the client may want to display the time difference between its time and the server's.
        Router = 3,
        TimeServer = 4,
        NameServer = 5,
        DomainNameServer = 6,
        Hostname = 12,
        DomainNameSuffix = 15,
        AddressRequest = 50,
        AddressTime = 51, //offer of how long IP will be leased for. units in seconds.
        DhcpMessageType = 53,
        DhcpAddress = 54, //identify server
        ParameterList = 55,
        DhcpMessage = 56,
        DhcpMaxMessageSize = 57, //maximum size of dhcp reply message client is willing to receive
        ClassId = 60,
        ClientId = 61,
        AutoConfig = 116,
        End = 255,
    }
}
