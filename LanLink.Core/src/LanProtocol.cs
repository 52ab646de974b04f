/*
 * Encodes and decodes packets made of a fixed 48-byte big-endian header plus a payload, and
 * validates room IDs. Build and Parse share one layout: magic at 0, type at 4, flags at 5, header
 * length at 6, source, destination and sequence at 8, 12 and 16, a 12-byte nonce at 20 and a
 * 16-byte tag at 32, then the payload from 48. Build throws on wrong-sized arguments, while Parse
 * returns null for malformed input.
 */
using System.Buffers.Binary;
using System.Text;

namespace LanLink.Core;

public sealed class LanPacket
{
    public PacketType Type { get; init; }
    public byte Flags { get; init; }
    public uint SrcPeerId { get; init; }
    public uint DstPeerId { get; init; }
    public uint Seq { get; init; }
    public byte[] Nonce { get; init; } = Array.Empty<byte>();
    public byte[] Tag { get; init; } = Array.Empty<byte>();
    public byte[] Payload { get; init; } = Array.Empty<byte>();
}

public static class LanProtocol
{
    public const string Magic = "LLK1";
    public const int HeaderSize = 48;
    public const int MaxPacketSize = 1600;

    /// <summary>
    /// The payload limit is MaxPacketSize minus HeaderSize, so a payload holds at most 1552 bytes
    /// and a whole packet at most 1600.
    /// </summary>
    public static byte[] Build(PacketType type, uint src, uint dst, uint seq, byte[] nonce, byte[] tag, byte[] payload)
    {
        if (nonce.Length != 12) throw new ArgumentException("nonce must be 12 bytes");
        if (tag.Length != 16) throw new ArgumentException("tag must be 16 bytes");
        if (payload.Length > MaxPacketSize - HeaderSize) throw new ArgumentException("payload too large");
        var bytes = new byte[HeaderSize + payload.Length];
        Encoding.ASCII.GetBytes(Magic, bytes.AsSpan(0, 4));
        bytes[4] = (byte)type;
        // Flags are always written as zero here, but Parse keeps whatever byte arrives.
        bytes[5] = 0;
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(6), HeaderSize);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(8), src);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(12), dst);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(16), seq);
        nonce.CopyTo(bytes.AsSpan(20, 12));
        tag.CopyTo(bytes.AsSpan(32, 16));
        payload.CopyTo(bytes.AsSpan(HeaderSize));
        return bytes;
    }

    public static LanPacket? Parse(ReadOnlySpan<byte> data)
    {
        // Each rejection returns null instead of throwing, so callers must test the result.
        if (data.Length < HeaderSize) return null;
        if (!data.Slice(0, 4).SequenceEqual(Encoding.ASCII.GetBytes(Magic))) return null;
        var headerLength = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(6, 2));
        if (headerLength != HeaderSize) return null;
        // The payload is whatever follows the header: a 1600-byte datagram gives 1552 bytes, and a
        // 1601-byte one is rejected below.
        var payloadLength = data.Length - HeaderSize;
        if (payloadLength < 0 || payloadLength > MaxPacketSize - HeaderSize) return null;
        return new LanPacket
        {
            Type = (PacketType)data[4],
            Flags = data[5],
            SrcPeerId = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(8, 4)),
            DstPeerId = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(12, 4)),
            Seq = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(16, 4)),
            Nonce = data.Slice(20, 12).ToArray(),
            Tag = data.Slice(32, 16).ToArray(),
            Payload = data.Slice(HeaderSize).ToArray()
        };
    }
}

public static class RoomIdRules
{
    public const int MinLength = 3;
    public const int MaxLength = 12;

    public static bool TryNormalize(string? input, out string roomId, out string error)
    {
        // Null, empty or all-whitespace input becomes an empty room ID and is accepted. Otherwise
        // " ab1 " becomes "AB1", so lowercase letters pass the character check below.
        roomId = (input ?? "").Trim().ToUpperInvariant();
        error = "";
        if (roomId.Length == 0) return true;
        if (roomId.Length < MinLength || roomId.Length > MaxLength)
        {
            error = $"房号需要 {MinLength}-{MaxLength} 位字母或数字";
            return false;
        }
        foreach (var ch in roomId)
        {
            if (!(ch is >= 'A' and <= 'Z' or >= '0' and <= '9'))
            {
                error = "房号只能使用大写字母 A-Z 和数字 0-9";
                return false;
            }
        }
        return true;
    }
}
