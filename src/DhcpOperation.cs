/*
 * Values for the one-byte op field of a BOOTP/DHCP message.
 */
namespace WinDHCP.Library
{
    public enum DhcpOperation : byte //RFC 2131 section 2
    {
        BootRequest = 1,
        BootReply = 2,
    }
}
