using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace WinDHCP.Library
{
    /// <summary>
    /// An RFC 2131 message: the fixed fields, the magic cookie and the options. The sname and file
    /// fields are always left zero.
    /// </summary>
    public class DhcpMessage
    {
        private const int CookieOffset = 236;
        private const int OptionsOffset = 240;
        private static readonly byte[] MagicCookie = { 99, 130, 83, 99 };

        public DhcpOperation Operation { get; set; }
        public HardwareType HardwareType { get; set; }
        public byte HardwareAddressLength { get; set; }
        public byte Hops { get; set; }
        public uint SessionId { get; set; }
        public ushort SecondsElapsed { get; set; }
        public ushort Flags { get; set; }
        public IPAddress ClientAddress { get; set; } = IPAddress.Any;
        public IPAddress AssignedAddress { get; set; } = IPAddress.Any;
        public IPAddress NextServerAddress { get; set; } = IPAddress.Any;
        public IPAddress RelayAgentAddress { get; set; } = IPAddress.Any;
        public byte[] ClientHardwareAddress { get; set; } = new byte[16];

        /// <summary>
        /// Option data without tag and length, written in the order added.
        /// </summary>
        public IDictionary<DhcpOption, byte[]> Options { get; } = new Dictionary<DhcpOption, byte[]>();

        public PhysicalAddress ClientPhysicalAddress
        {
            get { return new PhysicalAddress(ClientHardwareAddress.Take(HardwareAddressLength).ToArray()); }
        }

        public DhcpMessage()
        {
        }

        /// <summary>
        /// Throws ArgumentException for a datagram too short or without the magic cookie.
        /// </summary>
        public DhcpMessage(byte[] data)
        {
            if (data.Length < OptionsOffset || !data.AsSpan(CookieOffset, 4).SequenceEqual(MagicCookie))
            {
                throw new ArgumentException("Datagram is too short or has no DHCP magic cookie");
            }

            Operation = (DhcpOperation)data[0];
            HardwareType = (HardwareType)data[1];
            HardwareAddressLength = data[2];
            Hops = data[3];
            SessionId = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4));
            SecondsElapsed = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(8));
            Flags = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(10));
            ClientAddress = new IPAddress(data.AsSpan(12, 4));
            AssignedAddress = new IPAddress(data.AsSpan(16, 4));
            NextServerAddress = new IPAddress(data.AsSpan(20, 4));
            RelayAgentAddress = new IPAddress(data.AsSpan(24, 4));
            ClientHardwareAddress = data.AsSpan(28, 16).ToArray();

            int i = OptionsOffset;
            while (i < data.Length && data[i] != (byte)DhcpOption.End)
            {
                if (data[i] == (byte)DhcpOption.Pad)
                {
                    i++;
                    continue;
                }
                Options[(DhcpOption)data[i]] = data.AsSpan(i + 2, data[i + 1]).ToArray();
                i += 2 + data[i + 1];
            }
        }

        public byte[] ToArray()
        {
            byte[] data = new byte[OptionsOffset + Options.Values.Sum(value => value.Length + 2) + 1];
            data[0] = (byte)Operation;
            data[1] = (byte)HardwareType;
            data[2] = HardwareAddressLength;
            data[3] = Hops;
            BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(4), SessionId);
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(8), SecondsElapsed);
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(10), Flags);
            ClientAddress.GetAddressBytes().CopyTo(data, 12);
            AssignedAddress.GetAddressBytes().CopyTo(data, 16);
            NextServerAddress.GetAddressBytes().CopyTo(data, 20);
            RelayAgentAddress.GetAddressBytes().CopyTo(data, 24);
            ClientHardwareAddress.CopyTo(data, 28);
            MagicCookie.CopyTo(data, CookieOffset);

            int i = OptionsOffset;
            foreach (KeyValuePair<DhcpOption, byte[]> option in Options)
            {
                data[i] = (byte)option.Key;
                data[i + 1] = (byte)option.Value.Length;
                option.Value.CopyTo(data, i + 2);
                i += 2 + option.Value.Length;
            }
            data[i] = (byte)DhcpOption.End;
            return data;
        }
    }
}
