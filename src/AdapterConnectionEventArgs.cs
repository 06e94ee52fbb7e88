/*
 * Carries the network adapter named in a WMI media connect or disconnect event, resolved to its
 * NetworkInterface.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Management;

namespace WinDHCP.Library
{
    public sealed class AdapterConnectionEventArgs : EventArgs
    {
        public NetworkInterface Interface { get; private set; }

        internal AdapterConnectionEventArgs(EventArrivedEventArgs e)
        {
            string description = (string)e.NewEvent.Properties["InstanceName"].Value;
            // Matches the event's InstanceName against adapter descriptions; First throws if no
            // adapter has that description.
            Interface = NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.Description.Equals(description)).First();
        }
    }
}
