/*
 * Covers pure, in-process parts of the protocol stack. These are LanProtocol framing, which packet
 * types count as app data, room-id normalisation, IPv4/UDP packet building and parsing with
 * checksums checked independently, SecureChannel key agreement and encryption (including
 * concurrent use), and NatAnalyzer candidate ranking. Only the NatAnalyzer test depends on the
 * machine, through its local IPv4 addresses.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace LanLink.Tests;

public class ProtocolTests
{
    [Fact]
    public void LanProtocol_RoundTripsAndRejectsMalformed()
    {
        var nonce = Enumerable.Range(1, 12).Select(i => (byte)i).ToArray();
        var tag = Enumerable.Range(100, 16).Select(i => (byte)i).ToArray();
        // The peer ids use four distinct bytes each, so a byte-order mistake in Build or Parse
        // would change the values read back.
        var bytes = LanProtocol.Build(PacketType.FileAck, 0x01020304, 0xA0B0C0D0, 77, nonce, tag, new byte[] { 9, 8, 7 });
        var p = LanProtocol.Parse(bytes)!;
        Assert.Equal(PacketType.FileAck, p.Type);
        Assert.Equal(0x01020304u, p.SrcPeerId);
        Assert.Equal(0xA0B0C0D0u, p.DstPeerId);
        Assert.Equal(77u, p.Seq);
        Assert.Equal(nonce, p.Nonce);
        Assert.Equal(tag, p.Tag);
        Assert.Equal(new byte[] { 9, 8, 7 }, p.Payload);

        // A buffer one byte shorter than HeaderSize must be rejected, and so must one whose first
        // byte is changed.
        Assert.Null(LanProtocol.Parse(bytes.AsSpan(0, LanProtocol.HeaderSize - 1)));
        var badMagic = (byte[])bytes.Clone(); badMagic[0] = (byte)'X';
        Assert.Null(LanProtocol.Parse(badMagic));
        // Setting header byte 7 to 40 must also make Parse return null rather than a packet.
        var badHeader = (byte[])bytes.Clone(); badHeader[7] = 40;
        Assert.Null(LanProtocol.Parse(badHeader));
        // A payload of MaxPacketSize − HeaderSize makes the packet exactly MaxPacketSize long,
        // which parses. One extra byte past that limit makes Parse return null.
        var max = LanProtocol.Build(PacketType.Data, 1, 2, 3, nonce, tag, new byte[LanProtocol.MaxPacketSize - LanProtocol.HeaderSize]);
        Assert.NotNull(LanProtocol.Parse(max));
        Assert.Null(LanProtocol.Parse(max.Concat(new byte[1]).ToArray()));

        // Build throws ArgumentException for an 11-byte nonce, a 15-byte tag, or a payload of
        // MaxPacketSize bytes, which with the header exceeds the limit.
        Assert.Throws<ArgumentException>(() => LanProtocol.Build(PacketType.Data, 1, 2, 3, new byte[11], tag, []));
        Assert.Throws<ArgumentException>(() => LanProtocol.Build(PacketType.Data, 1, 2, 3, nonce, new byte[15], []));
        Assert.Throws<ArgumentException>(() => LanProtocol.Build(PacketType.Data, 1, 2, 3, nonce, tag, new byte[LanProtocol.MaxPacketSize]));
    }

    [Fact]
    public void PacketTypes_FileControlTypesAreAppData()
    {
        foreach (var t in new[] { PacketType.FileOffer, PacketType.FileChunk, PacketType.FileAck, PacketType.FileDone, PacketType.FileCancel })
            Assert.True(PacketTypes.IsAppData(t));
        // Plain Data and an undefined value (250) are both outside the app-data set.
        Assert.False(PacketTypes.IsAppData(PacketType.Data));
        Assert.False(PacketTypes.IsAppData((PacketType)250));
    }

    /// <summary>
    /// Input is trimmed and upper-cased before checking, and roomId returns that normalised text
    /// even when validation fails. Empty input is accepted as an empty id. Length (3–12) is checked
    /// before the characters: "AB-1" passes length but fails on the hyphen.
    /// </summary>
    [Theory]
    [InlineData(" ab12 ", true, "AB12", "")]
    [InlineData("", true, "", "")]
    [InlineData("ab", false, "AB", "房号需要 3-12 位字母或数字")]
    [InlineData("ABCDEFGHIJKLM", false, "ABCDEFGHIJKLM", "房号需要 3-12 位字母或数字")]
    [InlineData("AB-1", false, "AB-1", "房号只能使用大写字母 A-Z 和数字 0-9")]
    public void RoomIdRules_NormalizesAndRejects(string input, bool ok, string id, string error)
    {
        Assert.Equal(ok, RoomIdRules.TryNormalize(input, out var roomId, out var err));
        Assert.Equal(id, roomId);
        Assert.Equal(error, err);
    }

    /// <summary>
    /// Computes the one's-complement sum of big-endian 16-bit words. An odd trailing byte is padded
    /// with a zero low byte, and carries are folded back into 16 bits. For example, 0xFFFF + 0x0001
    /// = 0x10000 folds to 0x0001. A header summed together with a correct checksum folds to 0xFFFF.
    /// start seeds the sum, for instance with a pseudo-header.
    /// </summary>
    private static int OnesComplementSum(byte[] data, int offset, int length, int start = 0)
    {
        int sum = start;
        for (int i = 0; i < length; i += 2)
            sum += (data[offset + i] << 8) | (i + 1 < length ? data[offset + i + 1] : 0);
        while (sum >> 16 != 0) sum = (sum & 0xFFFF) + (sum >> 16);
        return sum;
    }

    [Fact]
    public void Ipv4Packet_BuildUdpParsesBackWithValidChecksums()
    {
        // This payload is 31 bytes long, so the UDP checksum must handle an odd trailing byte.
        var payload = Encoding.ASCII.GetBytes("[MOTD]odd[/MOTD][AD]25570[/AD]!");
        var src = IPAddress.Parse("10.88.0.1");
        var dst = IPAddress.Parse("10.88.0.2");
        var b = Ipv4Packet.BuildUdp(src, 4445, dst, 5000, payload);
        var h = Ipv4Packet.Parse(b)!;
        Assert.Equal(src, h.Source);
        Assert.Equal(dst, h.Destination);
        Assert.Equal(17, h.Protocol);
        // A 20-byte header means no options, so the UDP ports sit at offsets 20 and 22 and the
        // payload starts at 28.
        Assert.Equal(20, h.HeaderLength);
        // PayloadLength counts the 8-byte UDP header plus the data: 8 + 31 = 39.
        Assert.Equal(8 + payload.Length, h.PayloadLength);
        Assert.Equal(4445, BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(20)));
        Assert.Equal(5000, BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(22)));
        Assert.Equal(payload, b.AsSpan(28).ToArray());
        Assert.Equal(0xFFFF, OnesComplementSum(b, 0, 20));
        // Builds the UDP pseudo-header sum from the two 4-byte addresses plus a seed of protocol
        // 17 and the UDP length. The zero byte before the protocol adds nothing, so adding both
        // numbers as one integer gives the same folded result.
        var pseudo = OnesComplementSum(src.GetAddressBytes().Concat(dst.GetAddressBytes()).ToArray(), 0, 8, 17 + h.PayloadLength);
        Assert.Equal(0xFFFF, OnesComplementSum(b, 20, h.PayloadLength, pseudo));
        Assert.True(Ipv4Packet.IsMulticastOrBroadcast(IPAddress.Parse("10.88.0.255")));
        Assert.False(Ipv4Packet.IsMulticastOrBroadcast(dst));
    }

    [Fact]
    public void Ipv4Packet_ParseRejectsFragmentsAndBadLengths()
    {
        // 20 + 8 + 10 = 38 bytes in total, so the total-length field fits entirely in byte 3, with
        // byte 2 zero.
        var good = Ipv4Packet.BuildUdp(IPAddress.Parse("10.88.0.1"), 1, IPAddress.Parse("10.88.0.2"), 2, new byte[10]);
        byte[] With(Action<byte[]> change) { var c = (byte[])good.Clone(); change(c); return c; }
        Assert.Null(Ipv4Packet.Parse(With(c => c[6] |= 0x20)));              // more fragments
        Assert.Null(Ipv4Packet.Parse(With(c => c[7] = 1)));                  // fragment offset
        Assert.Null(Ipv4Packet.Parse(With(c => c[3] = (byte)(good.Length + 1)))); // total past the buffer
        Assert.Null(Ipv4Packet.Parse(With(c => c[3] = 19)));                 // total below the header
        Assert.Null(Ipv4Packet.Parse(With(c => c[0] = 0x44)));               // header length 16
        Assert.Null(Ipv4Packet.Parse(With(c => c[0] = 0x65)));               // not IPv4
        // A buffer of 19 bytes is shorter than any IPv4 header and is rejected. Trailing bytes
        // past the total length are tolerated, because the length field bounds the packet.
        Assert.Null(Ipv4Packet.Parse(good.AsSpan(0, 19).ToArray()));
        Assert.NotNull(Ipv4Packet.Parse(good.Concat(new byte[4]).ToArray()));
    }

    [Fact]
    public void SecureChannel_RoundTripsOnlyWithSameSecretAndHeader()
    {
        // The room secret comes from the password and a 16-byte salt, so c, built from another
        // password, gets a different secret.
        var secret = CryptoUtil.DeriveRoomSecret("pw", new byte[16]);
        using var a = new SecureChannel();
        using var b = new SecureChannel();
        using var c = new SecureChannel();
        // The ids are given as own and peer: a uses (5, 9) and b mirrors them as (9, 5). Establish
        // succeeds for c as well, so a wrong secret shows up only when decrypting.
        Assert.True(a.Establish(b.PublicKeyRaw, secret, 5, 9));
        Assert.True(b.Establish(a.PublicKeyRaw, secret, 9, 5));
        Assert.True(c.Establish(a.PublicKeyRaw, CryptoUtil.DeriveRoomSecret("other", new byte[16]), 9, 5));

        var plain = Encoding.UTF8.GetBytes("你好 LanLink");
        var (nonce, tag, cipher) = a.Encrypt(plain, 5, 9, 42);
        Assert.Equal(plain, b.Decrypt(nonce, tag, cipher, 5, 9, 42));
        // Changing only the sequence number from 42 to 43 makes Decrypt return null, so the header
        // values are part of what is authenticated.
        Assert.Null(b.Decrypt(nonce, tag, cipher, 5, 9, 43));
        // c has a's public key and the right ids but the wrong secret, and it cannot decrypt.
        Assert.Null(c.Decrypt(nonce, tag, cipher, 5, 9, 42));
        var back = b.Encrypt(plain, 9, 5, 1);
        Assert.Equal(plain, a.Decrypt(back.nonce, back.tag, back.cipher, 9, 5, 1));
        Assert.Null(a.Decrypt(nonce, tag, cipher, 5, 9, 42)); // own direction's key is not the receive key
    }

    [Fact]
    public void SecureChannel_EncryptsFromManyThreadsAtOnce()
    {
        var secret = new byte[32];
        using var a = new SecureChannel();
        using var b = new SecureChannel();
        a.Establish(b.PublicKeyRaw, secret, 1, 2);
        b.Establish(a.PublicKeyRaw, secret, 2, 1);
        int failures = 0;
        // Three threads each encrypt 5,000 messages on the same channel a. The parity of i + t
        // alternates between empty and 1,400-byte plaintexts, and it is out of phase between
        // threads. Every decrypt that returns null and every CryptographicException counts as a
        // failure through Interlocked, and none is allowed.
        var threads = Enumerable.Range(0, 3).Select(t => new Thread(() =>
        {
            for (int i = 1; i <= 5000; i++)
            {
                var plain = new byte[(i + t) % 2 == 0 ? 0 : 1400]; // pings beside file chunks
                try
                {
                    var (nonce, tag, cipher) = a.Encrypt(plain, 1, 2, (uint)i);
                    if (b.Decrypt(nonce, tag, cipher, 1, 2, (uint)i) is null) Interlocked.Increment(ref failures);
                }
                catch (System.Security.Cryptography.CryptographicException) { Interlocked.Increment(ref failures); }
            }
        })).ToList();
        threads.ForEach(t => t.Start());
        threads.ForEach(t => t.Join());
        Assert.Equal(0, failures);
    }

    [Fact]
    public void NatAnalyzer_BuildCandidatesPrioritisesDedupesPredictsAndCaps()
    {
        var t0 = DateTime.UtcNow;
        var report = new NatReport
        {
            PortStep = 4,
            Observations = new[]
            {
                new StunObservation { Server = "s1", Address = "198.51.100.9", Port = 40000, At = t0 },
                new StunObservation { Server = "s2", Address = "198.51.100.9", Port = 40004, At = t0.AddSeconds(1) },
            }
        };
        // 45777 is the local UDP port, and it becomes the port of every host candidate.
        var list = NatAnalyzer.BuildCandidates(report, 45777);
        var hosts = UdpTransport.LocalIPv4Addresses(false);
        // Each local IPv4 address must appear as a host candidate with priority 100. The list must
        // have no duplicate keys and be sorted by descending priority.
        Assert.All(hosts, ip => Assert.Contains(list, c => c.Kind == "host" && c.Address == ip.ToString() && c.Port == 45777 && c.Priority == 100));
        Assert.Equal(list.Count, list.Select(c => c.Key).Distinct().Count());
        Assert.Equal(list.OrderByDescending(c => c.Priority).Select(c => c.Key), list.Select(c => c.Key));
        // Single also proves that each port appears only once, with its highest priority kept:
        // 40000 is inside the window but stays at 70.
        int Priority(int port) => list.Single(c => c.Address == "198.51.100.9" && c.Port == port).Priority;
        Assert.Equal(70, Priority(40000));  // observed, also inside the window
        Assert.Equal(70, Priority(40004));
        // Predictions step from the newest mapping, 40004, by PortStep 4: 40008, 40012 … up to
        // 40044 = 40004 + 4 × 10, all at 50. The next one, 40048, is absent.
        Assert.Equal(50, Priority(40008));  // predicted from the newest mapping, also inside the window
        Assert.Equal(50, Priority(40044));
        // Ports near the observed ones that are neither observed nor predicted, such as 39996 and
        // 40003, get 45. 39995 lies outside that range.
        Assert.Equal(45, Priority(39996));
        Assert.Equal(45, Priority(40003));
        Assert.DoesNotContain(list, c => c.Port == 40048 || c.Port == 39995);

        var many = new NatReport
        {
            Observations = Enumerable.Range(1, 4).Select(i => new StunObservation { Server = "s" + i, Address = "203.0.113." + i, Port = 50000 }).ToArray()
        };
        // There are four observations on four different addresses and no PortStep.
        var capped = NatAnalyzer.BuildCandidates(many, 1);
        // The result holds exactly 56 candidates whatever the machine's host addresses are, and
        // all four server-reflexive entries survive the cap.
        Assert.Equal(56, capped.Count);
        Assert.Equal(4, capped.Count(c => c.Kind == "srflx"));
        // With no step measured, predictions use step 1, so the tenth prediction from 50000 is
        // 50010.
        Assert.Contains(capped, c => c.Address == "203.0.113.4" && c.Port == 50010 && c.Priority == 50); // step 1 when none measured
    }
}
