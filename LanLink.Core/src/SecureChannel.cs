/*
 * Provides cryptographic helpers and a per-peer authenticated channel. CryptoUtil derives a
 * 32-byte room secret from a password with PBKDF2-SHA256, hashes a verifier from that secret,
 * computes full and truncated HMACs, and encodes integers big-endian. SecureChannel creates a
 * P-256 key pair when constructed and exposes the public point as 64 raw bytes. Establish combines
 * it with the peer's point through ECDH and HKDF, using the room secret as salt, to get one
 * AES-GCM key per direction. Encrypt and Decrypt bind source, destination and sequence number as
 * associated data.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace LanLink.Core;

public static class CryptoUtil
{
    public const int Pbkdf2Iterations = 120_000;
    public static byte[] RandomBytes(int count) => RandomNumberGenerator.GetBytes(count);

    public static byte[] DeriveRoomSecret(string password, byte[] salt)
    {
        // Null becomes empty, and normalization form C makes composed and decomposed spellings of
        // the same characters derive the same secret.
        var normalized = (password ?? "").Normalize(NormalizationForm.FormC);
        return Rfc2898DeriveBytes.Pbkdf2(
            normalized, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, 32);
    }

    public static byte[] ComputeVerifier(byte[] roomSecret)
    {
        // The fixed label keeps this hash distinct from any other SHA-256 taken over the same
        // secret.
        var tag = Encoding.ASCII.GetBytes("lanlink-verifier");
        return SHA256.HashData(Concat(tag, roomSecret));
    }

    public static byte[] HmacSha256(byte[] key, params byte[][] parts)
    {
        var data = Concat(parts);
        return HMACSHA256.HashData(key, data);
    }

    /// <summary>
    /// Keeps the first 16 of the 32 HMAC bytes.
    /// </summary>
    public static byte[] Hmac16(byte[] key, params byte[][] parts)
        => HmacSha256(key, parts).AsSpan(0, 16).ToArray();

    public static bool FixedEquals(byte[] a, byte[] b)
    {
        // The length check returns early; only the content comparison runs in constant time.
        if (a.Length != b.Length) return false;
        return CryptographicOperations.FixedTimeEquals(a, b);
    }

    public static byte[] Concat(params byte[][] parts)
    {
        var total = 0;
        foreach (var p in parts) total += p.Length;
        var result = new byte[total];
        var offset = 0;
        foreach (var p in parts)
        {
            p.CopyTo(result, offset);
            offset += p.Length;
        }
        return result;
    }

    /// <summary>
    /// The value is written as signed big-endian; for example, 1 becomes seven zero bytes followed
    /// by 01.
    /// </summary>
    public static byte[] U64(long value)
    {
        var b = new byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(b, value);
        return b;
    }

    public static byte[] U32(uint value)
    {
        var b = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(b, value);
        return b;
    }
}

/// <summary>
/// 基于 P-256 ECDH + HKDF-SHA256 + AES-GCM(16字节tag) 的 P2P 会话加密通道。
/// 每个 (本机, 对端) 对建立一个通道，ID 较小的一侧用前 32 字节密钥加密。
/// </summary>
public sealed class SecureChannel : IDisposable
{
    private readonly ECDiffieHellman _ecdh;
    private AesGcm? _encryptor;
    private AesGcm? _decryptor;

    public byte[] PublicKeyRaw { get; }

    public bool IsReady => _encryptor != null;

    public SecureChannel()
    {
        _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        PublicKeyRaw = ExportRaw(_ecdh);
    }

    private static byte[] ExportRaw(ECDiffieHellman ecdh)
    {
        var p = ecdh.ExportParameters(false);
        // X fills bytes 0 to 31 and Y fills bytes 32 to 63; a coordinate shorter than 32 bytes is
        // right-aligned with zero bytes in front.
        var raw = new byte[64];
        CopyCoordinate(p.Q.X!, raw.AsSpan(0, 32));
        CopyCoordinate(p.Q.Y!, raw.AsSpan(32, 32));
        return raw;
    }

    private static void CopyCoordinate(byte[] value, Span<byte> dest)
    {
        if (value == null) return;
        var offset = dest.Length - value.Length;
        var slice = dest.Slice(offset, value.Length);
        value.CopyTo(slice);
    }

    public bool Establish(byte[] peerPublicRaw, byte[] roomSecret, uint myId, uint peerId)
    {
        // Once keys exist, later calls return true without re-deriving, even if a different peer
        // key is given.
        if (IsReady) return true;
        if (peerPublicRaw.Length != 64) return false;
        try
        {
            var x = peerPublicRaw.AsSpan(0, 32).ToArray();
            var y = peerPublicRaw.AsSpan(32, 32).ToArray();
            var peerParams = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = x, Y = y }
            };
            // A point the platform rejects throws here, and the catch reports it as false.
            using var peerKey = ECDiffieHellman.Create(peerParams);
            var shared = _ecdh.DeriveKeyMaterial(peerKey.PublicKey);
            // Ordering the ids gives both sides the same HKDF info string; for example, ids 7 and
            // 3 both produce "LanLink-v1|3|7".
            var low = Math.Min(myId, peerId);
            var high = Math.Max(myId, peerId);
            var info = Encoding.ASCII.GetBytes($"LanLink-v1|{low}|{high}");
            var material = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 64, roomSecret, info);
            var keyLow = material.AsSpan(0, 32).ToArray();
            var keyHigh = material.AsSpan(32, 32).ToArray();
            // The lower-id side encrypts with the first 32 bytes and the higher-id side decrypts
            // with them, so each direction uses its own key.
            if (myId < peerId)
            {
                _encryptor = new AesGcm(keyLow, 16);
                _decryptor = new AesGcm(keyHigh, 16);
            }
            else
            {
                _encryptor = new AesGcm(keyHigh, 16);
                _decryptor = new AesGcm(keyLow, 16);
            }
            return true;
        }
        catch (Exception e)
        {
            Log.Exception("ECDH establish", e);
            return false;
        }
    }

    /// <summary>
    /// Twelve big-endian bytes; a packet whose header src, dst or seq is changed fails tag
    /// verification.
    /// </summary>
    private static byte[] Aad(uint src, uint dst, uint seq)
    {
        return new byte[]
        {
            (byte)(src >> 24), (byte)(src >> 16), (byte)(src >> 8), (byte)src,
            (byte)(dst >> 24), (byte)(dst >> 16), (byte)(dst >> 8), (byte)dst,
            (byte)(seq >> 24), (byte)(seq >> 16), (byte)(seq >> 8), (byte)seq
        };
    }

    public (byte[] nonce, byte[] tag, byte[] cipher) Encrypt(byte[] plaintext, uint src, uint dst, uint seq)
    {
        if (_encryptor == null) throw new InvalidOperationException("channel not ready");
        // A fresh random 12-byte nonce is drawn on every call, and the caller must transmit it
        // along with the tag and cipher text.
        var nonce = CryptoUtil.RandomBytes(12);
        var tag = new byte[16];
        var cipher = new byte[plaintext.Length];
        // AesGcm is not thread-safe, and pings, data, file chunks and acks are encrypted from several threads.
        lock (_encryptor) _encryptor.Encrypt(nonce, plaintext, cipher, tag, Aad(src, dst, seq));
        return (nonce, tag, cipher);
    }

    public byte[]? Decrypt(byte[] nonce, byte[] tag, byte[] cipher, uint src, uint dst, uint seq)
    {
        // An unready channel returns null, the same result as a failed authentication.
        if (_decryptor == null) return null;
        try
        {
            var plain = new byte[cipher.Length];
            lock (_decryptor) _decryptor.Decrypt(nonce, cipher, tag, plain, Aad(src, dst, seq));
            return plain;
        }
        catch (CryptographicException)
        {
            // A wrong key, altered cipher text or tag, or mismatched src, dst or seq all end here
            // as null.
            return null;
        }
    }

    public void Dispose()
    {
        _ecdh.Dispose();
        _encryptor?.Dispose();
        _decryptor?.Dispose();
    }
}
