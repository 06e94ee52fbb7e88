/*
 * Watches WMI in the local root\wmi namespace for NDIS media connect and disconnect notifications,
 * and turns each one into a Connection or Disconnection event carrying the matching
 * NetworkInterface. The constructor only builds and wires the two watchers. Nothing is delivered
 * until Start runs, and Stop halts both watchers together. Each watcher's EventArrived handler
 * wraps the raw WMI event in AdapterConnectionEventArgs and passes the watcher on as sender.
 */
using System;
using System.Management;

namespace WinDHCP.Library
{
    public class AdapterConnectionMonitor
    {
        private ManagementEventWatcher connectWatcher;
        private ManagementEventWatcher disconnectWatcher;

        public AdapterConnectionMonitor()
        {
            string scopeString = string.Format("\\\\{0}\\root\\wmi", Environment.MachineName);
            string queryString = @"select * from MSNdis_StatusMediaConnect";
            connectWatcher = new ManagementEventWatcher(queryString);
            // Asks for one event per delivered block with a five-second timeout; the disconnect
            // watcher uses the same settings.
            connectWatcher.Options = new EventWatcherOptions(null, new TimeSpan(0, 0, 5), 1);
            connectWatcher.Scope = new ManagementScope(new ManagementPath(scopeString));
            connectWatcher.EventArrived += new EventArrivedEventHandler(HandleConnectionEvent);

            queryString = @"select * from MSNdis_StatusMediaDisconnect";
            disconnectWatcher = new ManagementEventWatcher(queryString);
            disconnectWatcher.Options = new EventWatcherOptions(null, new TimeSpan(0, 0, 5), 1);
            disconnectWatcher.Scope = new ManagementScope(new ManagementPath(scopeString));
            disconnectWatcher.EventArrived += new EventArrivedEventHandler(HandleDisconnectionEvent);
        }

        public delegate void ConnectionHandler(object sender, AdapterConnectionEventArgs e);

        public event ConnectionHandler Connection;
        public event DisconnectionHandler Disconnection;

        public delegate void DisconnectionHandler(object sender, AdapterConnectionEventArgs e);

        public void Start()
        {
            connectWatcher.Start();
            disconnectWatcher.Start();
        }

        public void Stop()
        {
            connectWatcher.Stop();
            disconnectWatcher.Stop();
        }

        private void HandleConnectionEvent(Object sender, EventArrivedEventArgs e)
        {
            // With no subscribers this also skips the adapter lookup that building the event args
            // performs.
            if (Connection != null)
            {
                Connection(sender, new AdapterConnectionEventArgs(e));
            }
        }

        private void HandleDisconnectionEvent(Object sender, EventArrivedEventArgs e)
        {
            if (Disconnection != null)
            {
                Disconnection(sender, new AdapterConnectionEventArgs(e));
            }
        }
    }
}
