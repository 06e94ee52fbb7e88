/*
 * Holds a DHCP message as the raw 236-byte header, which the properties read and write at fixed
 * offsets (multi-byte fields big-endian), plus a dictionary of options. The byte[] constructor
 * copies the header and walks the tag-length-value options after the cookie. ToArray writes the
 * header, the cookie, each option and a closing End tag. DhcpServer parses requests and builds
 * replies with it, and the tests use it for both.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace WinDHCP.Library
{
    /// <summary>
    /// An RFC 2131 message: the fields live in the 236 bytes before the magic cookie (hops, secs,
    /// siaddr, sname and file are kept as they came, else zero), and the options follow it.
    /// </summary>
    public class DhcpMessage
    {
        private static readonly byte[] MagicCookie = { 99, 130, 83, 99 };
        private readonly byte[] _fields = new byte[236];

        public DhcpOperation Operation { get => (DhcpOperation)_fields[0]; set => _fields[0] = (byte)value; }
        public HardwareType HardwareType { get => (HardwareType)_fields[1]; set => _fields[1] = (byte)value; }
        public byte HardwareAddressLength { get => _fields[2]; set => _fields[2] = value; }
        public uint SessionId { get => BinaryPrimitives.ReadUInt32BigEndian(_fields.AsSpan(4)); set => BinaryPrimitives.WriteUInt32BigEndian(_fields.AsSpan(4), value); }
        public ushort Flags { get => BinaryPrimitives.ReadUInt16BigEndian(_fields.AsSpan(10)); set => BinaryPrimitives.WriteUInt16BigEndian(_fields.AsSpan(10), value); }
        public IPAddress ClientAddress { get => new IPAddress(_fields.AsSpan(12, 4)); set => value.GetAddressBytes().CopyTo(_fields, 12); }
        public IPAddress AssignedAddress { get => new IPAddress(_fields.AsSpan(16, 4)); set => value.GetAddressBytes().CopyTo(_fields, 16); }
        public IPAddress RelayAgentAddress { get => new IPAddress(_fields.AsSpan(24, 4)); set => value.GetAddressBytes().CopyTo(_fields, 24); }
        /// <summary>
        /// The getter returns a new 16-byte copy of chaddr, so changing that array leaves the
        /// message unchanged. The setter overwrites only as many bytes as it is given.
        /// </summary>
        public byte[] ClientHardwareAddress { get => _fields[28..44]; set => value.CopyTo(_fields, 28); }

        public PhysicalAddress ClientPhysicalAddress
        {
            // Keeps the first HardwareAddressLength bytes of chaddr. A length of 6 gives the six
            // MAC bytes, 0 gives an empty address, and anything over 16 still yields only the 16
            // bytes chaddr holds.
            get { return new PhysicalAddress(ClientHardwareAddress.Take(HardwareAddressLength).ToArray()); }
        }

        /// <summary>
        /// Option data without tag and length, written in the order added.
        /// </summary>
        public IDictionary<DhcpOption, byte[]> Options { get; } = new Dictionary<DhcpOption, byte[]>();

        public DhcpMessage()
        {
        }

        /// <summary>
        /// Throws ArgumentException for a datagram too short or without the magic cookie.
        /// </summary>
        public DhcpMessage(byte[] data)
        {
            // 240 is the 236-byte header plus the four cookie bytes, so a cookie-only datagram
            // with no options is accepted.
            if (data.Length < 240 || !data.AsSpan(236, 4).SequenceEqual(MagicCookie))
            {
                throw new ArgumentException("Datagram is too short or has no DHCP magic cookie");
            }
            _fields = data[..236];
            int i = 240;
            // Parsing ends at the first End tag or at the end of the data, so a message without
            // End is still accepted.
            while (i < data.Length && data[i] != (byte)DhcpOption.End)
            {
                if (data[i] == (byte)DhcpOption.Pad)
                {
                    i++;
                    continue;
                }
                // The tag is at i, its length at i+1 and its data after that. A repeated tag
                // overwrites the earlier value. An option cut short throws
                // IndexOutOfRangeException or ArgumentOutOfRangeException.
                Options[(DhcpOption)data[i]] = data.AsSpan(i + 2, data[i + 1]).ToArray();
                i += 2 + data[i + 1];
            }
        }

        public byte[] ToArray()
        {
            // Each option is written as tag, length, data, because the second Prepend puts the tag
            // ahead of the length. An Offer type, for example, becomes 53, 1, 2. The total is 240
            // bytes plus two per option plus its data, plus one for End.
            return _fields.Concat(MagicCookie)
                    .Concat(Options.SelectMany(option => option.Value.Prepend((byte)option.Value.Length).Prepend((byte)option.Key)))
                    .Append((byte)DhcpOption.End).ToArray();
        }
    }
}
