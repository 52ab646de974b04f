/*
 * Parses the fixed IPv4 header of a raw packet, decides which destination addresses count as
 * multicast or broadcast, and builds complete IPv4/UDP datagrams. Parse validates version and
 * length fields and returns null for anything malformed or fragmented, so callers never see
 * fragments. BuildUdp fills both headers, then computes the IPv4 header checksum and the UDP
 * checksum over the pseudo-header. Both checksums use the same one's-complement sum.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace LanLink.Core;

/// <summary>
/// IPv4 报文解析与 UDP 报文构建。只做纯数据操作，不做任何授权与加密。
/// </summary>
public static class Ipv4Packet
{
    /// <summary>
    /// Lengths and offsets count bytes from the start of the packet. Parse returns a Header only
    /// for unfragmented packets, so MoreFragments is false and FragmentOffset is 0 on every
    /// instance it creates.
    /// </summary>
    public sealed class Header
    {
        public IPAddress Source { get; init; } = IPAddress.Any;
        public IPAddress Destination { get; init; } = IPAddress.Any;
        public byte Protocol { get; init; }
        public int HeaderLength { get; init; }
        public int TotalLength { get; init; }
        public int PayloadOffset { get; init; }
        public int PayloadLength { get; init; }
        public bool MoreFragments { get; init; }
        public int FragmentOffset { get; init; }
    }

    public static Header? Parse(byte[] packet)
    {
        if (packet.Length < 20) return null;
        if (packet[0] >> 4 != 4) return null;
        // IHL counts 32-bit words; a first byte of 0x45 gives version 4 and 5 * 4 = 20 header
        // bytes.
        var ihl = (packet[0] & 0x0F) * 4;
        if (ihl < 20 || packet.Length < ihl) return null;
        var total = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(2, 2));
        // Total length comes from the header, so trailing bytes past it, such as link padding, are
        // excluded from PayloadLength.
        if (total < ihl || total > packet.Length) return null;
        var flags = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(6, 2));
        var mf = (flags & 0x2000) != 0;
        // Bit 0x2000 is More Fragments; the low 13 bits give the fragment offset in 8-byte units.
        var offset = flags & 0x1FFF;
        // 拒绝分片：分片无法在不解析上层的情况下统一授权，直接丢弃。
        if (mf || offset != 0) return null;
        return new Header
        {
            Source = new IPAddress(packet.AsSpan(12, 4)),
            Destination = new IPAddress(packet.AsSpan(16, 4)),
            Protocol = packet[9],
            HeaderLength = ihl,
            TotalLength = total,
            PayloadOffset = ihl,
            PayloadLength = total - ihl,
            MoreFragments = mf,
            FragmentOffset = offset,
        };
    }

    /// <summary>是否为多播/广播/本机不应进入虚拟网卡的地址（防止自环）。</summary>
    public static bool IsMulticastOrBroadcast(IPAddress address)
    {
        // IPv6 and other families always return false.
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = address.GetAddressBytes();
        if (b[0] >= 224 && b[0] <= 239) return true;   // 224.0.0.0/4 多播
        if (address.Equals(IPAddress.Broadcast)) return true;
        if (b[0] == 10 && b[1] == 88 && b[2] == 0 && b[3] == 255) return true; // 虚拟子网广播
        return false;
    }

    /// <summary>
    /// 构建一个 IPv4 + UDP 报文。用于发现桥把单播包装回发现类报文投递给本机应用。
    /// checksum 都会被计算，保证本机协议栈接受。
    /// </summary>
    public static byte[] BuildUdp(IPAddress source, int sourcePort, IPAddress destination, int destinationPort, byte[] payload)
    {
        // 20-byte IPv4 header plus 8-byte UDP header; a 100-byte payload gives 128.
        var total = 20 + 8 + payload.Length;
        var b = new byte[total];
        // IPv4
        b[0] = 0x45;
        b[1] = 0x00;
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(2), (ushort)total);
        // The identification is random in 0..65534; with DF set it is not needed for reassembly.
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(4), (ushort)Random.Shared.Next(0, 65535));
        // 0x40 in the high flags byte sets Don't Fragment with offset 0.
        b[6] = 0x40; b[7] = 0x00; // flags
        b[8] = 64;   // TTL
        b[9] = 17;   // UDP
        b[10] = 0; b[11] = 0; // checksum placeholder
        source.GetAddressBytes().CopyTo(b, 12);
        destination.GetAddressBytes().CopyTo(b, 16);
        // The header checksum covers only the 20 header bytes and is computed while bytes 10 and
        // 11 are still zero.
        var csum = Checksum(b, 0, 20);
        b[10] = (byte)(csum >> 8); b[11] = (byte)(csum & 0xFF);
        // UDP
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(20), (ushort)sourcePort);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(22), (ushort)destinationPort);
        var udpLen = 8 + payload.Length;
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(24), (ushort)udpLen);
        b[26] = 0; b[27] = 0;
        payload.CopyTo(b, 28);
        var udpCsum = UdpChecksum(source, destination, b, 20, udpLen);
        // A UDP checksum of 0 means no checksum was sent, so a computed 0 is sent as 0xFFFF, its
        // one's-complement equivalent.
        if (udpCsum == 0) udpCsum = 0xFFFF;
        b[26] = (byte)(udpCsum >> 8); b[27] = (byte)(udpCsum & 0xFF);
        return b;
    }

    /// <summary>
    /// One's-complement sum over 16-bit big-endian words.
    /// </summary>
    private static ushort Checksum(byte[] data, int offset, int length)
    {
        uint sum = 0;
        for (int i = 0; i < length; i += 2)
        {
            // An odd final byte is padded with a zero low byte.
            ushort word = (ushort)((data[offset + i] << 8) | (i + 1 < length ? data[offset + i + 1] : 0));
            sum += word;
        }
        while ((sum >> 16) != 0) sum = (sum & 0xFFFF) + (sum >> 16);
        return (ushort)~sum;
    }

    private static ushort UdpChecksum(IPAddress source, IPAddress destination, byte[] packet, int udpOffset, int udpLength)
    {
        uint sum = 0;
        var s = source.GetAddressBytes();
        var d = destination.GetAddressBytes();
        // The pseudo-header adds source and destination as two 16-bit words each, then the
        // protocol number and UDP length.
        for (int i = 0; i < 4; i += 2)
        {
            sum += (ushort)((s[i] << 8) | s[i + 1]);
            sum += (ushort)((d[i] << 8) | d[i + 1]);
        }
        sum += 17; // UDP protocol
        // The UDP length is counted twice, once in the pseudo-header and once in the UDP header at
        // offset 24.
        sum += (ushort)udpLength;
        for (int i = udpOffset; i < udpOffset + udpLength; i += 2)
        {
            ushort word = (ushort)((packet[i] << 8) | (i + 1 < udpOffset + udpLength ? packet[i + 1] : 0));
            sum += word;
        }
        while ((sum >> 16) != 0) sum = (sum & 0xFFFF) + (sum >> 16);
        return (ushort)~sum;
    }
}
