/*
 * Keeps the set of addresses the server treats as in use and finds free ones. GetNextAvailable
 * draws candidates from the generator and takes one that is neither marked nor answering ARP.
 * Renew checks ARP for a given holder. Add and Clear let DhcpServer rebuild the set whenever a
 * reservation or lease is freed.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace WinDHCP.Library
{
    class IpAddressProvider : IIpAddressProvider
    {
        /// <summary>
        /// Caps the draws so a full or tiny pool yields null instead of looping forever; each new
        /// candidate costs one ARP query.
        /// </summary>
        private const int MaxDraws = 1000;

        private readonly IRandomIpGenerator _generator;
        private readonly IArpService _arpService;
        private readonly HashSet<IPAddress> _inUse = new HashSet<IPAddress>();

        public IpAddressProvider(IRandomIpGenerator generator, IArpService arpService)
        {
            _generator = generator;
            _arpService = arpService;
        }

        public void Add(IPAddress item)
        {
            _inUse.Add(item);
        }

        public void Clear()
        {
            _inUse.Clear();
        }

        /// <summary>
        /// True, and the address marked in use, unless a device other than targetMac holds it.
        /// </summary>
        public bool Renew(IPAddress item, PhysicalAddress targetMac)
        {
            PhysicalAddress holder = _arpService.ResolveAddress(item);
            if (holder != null && !holder.Equals(targetMac))
            {
                return false;
            }
            _inUse.Add(item);
            return true;
        }

        /// <summary>
        /// Marks and returns the first free candidate, or null after MaxDraws draws.
        /// </summary>
        public IPAddress GetNextAvailable()
        {
            HashSet<IPAddress> tried = new HashSet<IPAddress>(_inUse);
            for (int draw = 0; draw < MaxDraws; draw++)
            {
                IPAddress candidate = _generator.GetNext();
                if (tried.Add(candidate) && _arpService.ResolveAddress(candidate) == null)
                {
                    _inUse.Add(candidate);
                    return candidate;
                }
            }
            return null;
        }
    }
}
