/*
 * Learns this host's public IPv4 address and port by sending a STUN Binding Request through a
 * shared UdpTransport. QueryAsync registers a completion source under the hex transaction ID,
 * sends and waits; HandleResponse, which must be given the packets received on that transport,
 * parses a success response and completes the matching source. The pending entry is removed when
 * the query ends, so later replies are ignored.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace LanLink.Core;

public sealed class StunResult
{
    public IPAddress PublicAddress { get; init; } = IPAddress.Any;
    public int PublicPort { get; init; }
    public int RttMs { get; init; }
}

/// <summary>简易 STUN 客户端：发 Binding Request 到指定 stun server 拿公网端口。</summary>
public sealed class StunClient
{
    private readonly UdpTransport _transport;
    private readonly ConcurrentDictionary<string, TaskCompletionSource<StunResult?>> _pending = new();

    public StunClient(UdpTransport transport) { _transport = transport; }

    public async Task<StunResult?> QueryAsync(string host, int port, int timeoutMs = 1600, int attempts = 2)
    {
        IPAddress? addr;
        try
        {
            var addrs = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
            // Only IPv4 addresses are used, matching the IPv4-only parsing below; a name with none
            // returns null.
            addr = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        }
        catch (Exception ex)
        {
            Log.Debug($"STUN resolve {host} failed: {ex.Message}");
            return null;
        }
        if (addr == null) return null;

        var txid = CryptoUtil.RandomBytes(12);
        var key = Convert.ToHexString(txid);
        var tcs = new TaskCompletionSource<StunResult?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[key] = tcs;
        var sw = Stopwatch.StartNew();
        try
        {
            var req = BuildBindingRequest(txid);
            // Every attempt resends the same request and transaction ID, so a reply to an earlier
            // send still completes the query; with the defaults the wait totals at most about 3.2
            // s.
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                _transport.Send(req, new IPEndPoint(addr, port));
                var timeout = Task.Delay(timeoutMs);
                var done = await Task.WhenAny(tcs.Task, timeout).ConfigureAwait(false);
                if (done == tcs.Task)
                {
                    var r = await tcs.Task.ConfigureAwait(false);
                    // HandleResponse leaves RttMs at 0, so it is filled here from the stopwatch,
                    // which spans all attempts including those that timed out.
                    if (r != null && r.RttMs == 0) return new StunResult { PublicAddress = r.PublicAddress, PublicPort = r.PublicPort, RttMs = (int)sw.ElapsedMilliseconds };
                    return r;
                }
            }
            return null;
        }
        finally
        {
            _pending.TryRemove(key, out _);
        }
    }

    private static byte[] BuildBindingRequest(byte[] txid)
    {
        var msg = new byte[20];
        msg[0] = 0x00; msg[1] = 0x01;
        msg[2] = 0; msg[3] = 0;
        msg[4] = 0x21; msg[5] = 0x12; msg[6] = 0xA4; msg[7] = 0x42;
        txid.CopyTo(msg, 8);
        return msg;
    }

    public void HandleResponse(byte[] data)
    {
        if (data.Length < 20) return;
        // Only Binding Success Responses are handled, and only for a transaction ID that is still
        // pending.
        if (data[0] != 0x01 || data[1] != 0x01) return;
        var tx = data.AsSpan(8, 12).ToArray();
        var key = Convert.ToHexString(tx);
        if (!_pending.TryGetValue(key, out var tcs)) return;

        IPAddress ip = IPAddress.Any;
        int port = 0;
        int offset = 20;
        int msgLen = (data[2] << 8) | data[3];
        var attrsEnd = Math.Min(data.Length, 20 + msgLen);
        while (offset + 4 <= attrsEnd)
        {
            int type = (data[offset] << 8) | data[offset + 1];
            int len = (data[offset + 2] << 8) | data[offset + 3];
            int valueStart = offset + 4;
            if (valueStart + len > attrsEnd) break;

            if (type == 0x0020 && len >= 8)
            {
                if (data[valueStart + 1] == 0x01)
                {
                    // XOR-MAPPED-ADDRESS values are XORed with the magic cookie; for example wire
                    // port 0xF523 ^ 0x2112 gives 0xD431, port 54321.
                    int xPort = ((data[valueStart + 2] << 8) | data[valueStart + 3]) ^ 0x2112;
                    int xAddr = (data[valueStart + 4] << 24) | (data[valueStart + 5] << 16) | (data[valueStart + 6] << 8) | data[valueStart + 7];
                    xAddr ^= 0x2112A442;
                    ip = new IPAddress(new[] { (byte)((xAddr >> 24) & 0xff), (byte)((xAddr >> 16) & 0xff), (byte)((xAddr >> 8) & 0xff), (byte)(xAddr & 0xff) });
                    port = xPort;
                }
            }
            else if (type == 0x0001 && len >= 8 && port == 0)
            {
                // The plain MAPPED-ADDRESS is used only while no address has been taken, and a
                // later XOR-MAPPED-ADDRESS still overrides it.
                if (data[valueStart + 1] == 0x01)
                {
                    port = (data[valueStart + 2] << 8) | data[valueStart + 3];
                    ip = new IPAddress(new[] { data[valueStart + 4], data[valueStart + 5], data[valueStart + 6], data[valueStart + 7] });
                }
            }
            // Values are padded to 4-byte boundaries: a length of 5 advances 8 bytes past the
            // value start.
            offset = valueStart + ((len + 3) & ~3);
        }
        // A response without a usable IPv4 address attribute leaves the query waiting until it
        // times out.
        if (port > 0)
        {
            tcs.TrySetResult(new StunResult { PublicAddress = ip, PublicPort = port });
        }
    }
}
