/*
 * Contract that answers, for a client's MAC address, whether access is allowed.
 */
using System.Net.NetworkInformation;

namespace WinDHCP.Library
{
    public interface AccessControlFilter
    {
        bool AllowAccess(PhysicalAddress macAddress);
    }
}
