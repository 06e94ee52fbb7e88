// Stand-in for WMI (the System.Management assembly) on Linux: only the members the library calls.
// Adapter configurations are read from this machine's adapters, EnableStatic changes only this
// stand-in's store, and media connect events come from the adapters' OperationalStatus.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace System.Management
{
    public record PropertyData(object Value);

    public class ManagementBaseObject : Component
    {
        public Dictionary<string, PropertyData> Properties { get; } = new Dictionary<string, PropertyData>();

        public object this[string propertyName]
        {
            // An unknown property gives null here, while the real ManagementBaseObject indexer
            // throws ManagementException.
            get { return Properties.GetValueOrDefault(propertyName)?.Value; }
            set { Properties[propertyName] = new PropertyData(value); }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // Returns an empty object, unlike the real class, which returns the method's declared
            // input parameters.
            return new ManagementBaseObject();
        }

        /// <summary>
        /// Only EnableStatic, which keeps the adapter's new addresses and masks for GetInstances.
        /// </summary>
        public void InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            // Ignores methodName and returns nothing, whereas the real InvokeMethod runs the named
            // WMI method and returns its output parameters; here every call is stored as an
            // EnableStatic.
            ManagementClass.Configured[(string)this["MACAddress"]] = inParameters;
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public record ManagementClass(string Path) : IDisposable
    {
        public void Dispose()
        {
        }

        internal static readonly Dictionary<string, ManagementBaseObject> Configured = new Dictionary<string, ManagementBaseObject>();

        /// <summary>
        /// A Win32_NetworkAdapterConfiguration per adapter.
        /// </summary>
        public ManagementObjectCollection GetInstances()
        {
            ManagementObjectCollection instances = new ManagementObjectCollection();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                string mac = string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                UnicastIPAddressInformationCollection addresses = nic.GetIPProperties().UnicastAddresses;
                ManagementObject instance = new ManagementObject();
                instance["MACAddress"] = mac;
                instance["IPAddress"] = Configured.GetValueOrDefault(mac)?["IPAddress"] ?? addresses.Select(a => a.Address.ToString()).ToArray();
                instance["IPSubnet"] = Configured.GetValueOrDefault(mac)?["SubnetMask"] ?? addresses.Select(a =>
                        a.Address.AddressFamily == AddressFamily.InterNetwork ? a.IPv4Mask.ToString() : a.PrefixLength.ToString()).ToArray();
                instances.Add(instance);
            }
            return instances;
        }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public record EventArrivedEventArgs(ManagementBaseObject NewEvent);

    /// <summary>
    /// Raises EventArrived, InstanceName set to the adapter's Description, when an adapter comes
    /// up, or for a query on MSNdis_StatusMediaDisconnect when one leaves up.
    /// </summary>
    public class ManagementEventWatcher
    {
        private readonly bool _connect;
        private volatile bool _watching;

        public ManagementEventWatcher(string query)
        {
            // Only whether the query names MSNdis_StatusMediaDisconnect matters here; the real
            // watcher has WMI run the query.
            _connect = !query.Contains("MSNdis_StatusMediaDisconnect");
        }

        public EventWatcherOptions Options { get; set; }

        public ManagementScope Scope { get; set; }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            HashSet<string> up = AdaptersUp();
            _watching = true;
            new Thread(() =>
            {
                while (_watching)
                {
                    Thread.Sleep(100);
                    HashSet<string> now = AdaptersUp();
                    foreach (string description in (_connect ? now.Except(up) : up.Except(now)))
                    {
                        ManagementBaseObject newEvent = new ManagementBaseObject();
                        newEvent["InstanceName"] = description;
                        EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent));
                    }
                    up = now;
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _watching = false;
        }

        private static HashSet<string> AdaptersUp()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up).Select(nic => nic.Description).ToHashSet();
        }
    }

    public record EventWatcherOptions(object Context, TimeSpan Timeout, int BlockSize);

    public record ManagementPath(string Path);

    public record ManagementScope(ManagementPath Path);

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
