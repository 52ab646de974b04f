/*
 * Bridges LAN game discovery packets between this machine and the room. A background thread binds
 * UDP 4445 on all interfaces and joins the multicast group on each local IPv4 address. It raises
 * AnnouncementReceived only for packets sent from one of this machine's own addresses that contain
 * both the [MOTD] and [AD] markers and are not an identical repeat within 900 ms. In the other
 * direction, Inject wraps a remote member's payload in a synthetic IPv4 UDP broadcast and passes
 * it to the TUN send delegate. Dispose stops the loop by clearing the flag and closing the socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LanLink.Core;

/// <summary>
/// 局域网发现桥。
///
/// 监听 UDP/4445（组播 224.0.2.60 与子网广播），把本机游戏发出的局域网广播上报给房间转发；
/// 远端成员的广播则构造为合成 IP 包 UDP/4445 注入 TUN。
/// </summary>
public sealed class DiscoveryBridge : IDisposable
{
    private const int DiscoveryPort = 4445;

    /// <summary>局域网发现组播组 224.0.2.60。</summary>
    private static readonly IPAddress Group = IPAddress.Parse("224.0.2.60");
    private readonly Func<byte[], bool> _tunSend;
    /// <summary>
    /// Captured once in the constructor as strings, so addresses that appear later are not treated
    /// as local.
    /// </summary>
    private readonly HashSet<string> _localAddresses;
    private Socket? _socket;
    private Thread? _thread;
    /// <summary>
    /// Volatile so that Dispose's write is seen by the receive thread without a lock.
    /// </summary>
    private volatile bool _running;

    /// <summary>收到了本机发出的局域网发现包。</summary>
    public event Action<byte[], IPAddress>? AnnouncementReceived;

    /// <summary>UDP 采集是否可用（4445 是否绑定成功）。</summary>
    public bool Available => _socket != null;

    public DiscoveryBridge(Func<byte[], bool> tunSend)
    {
        _tunSend = tunSend;
        _localAddresses = UdpTransport.LocalIPv4Addresses(false).Select(a => a.ToString()).ToHashSet();
    }

    public void Start()
    {
        if (_running) return;
        _running = true;
        _thread = new Thread(Run) { IsBackground = true, Name = "LanLink-Discovery" };
        _thread.Start();
    }

    private readonly Dictionary<uint, DateTime> _seen = new();
    private DateTime _lastWarning = DateTime.MinValue;

    private void Run()
    {
        while (_running)
        {
            // Binding is retried inside the loop, so Start returns at once even when the port is
            // taken, and Available stays false until a bind succeeds.
            if (_socket == null && !TryBind())
            {
                // 端口被占用（如另一个 LanLink 实例）时每 5 秒重试一次。
                Thread.Sleep(5000);
                continue;
            }
            try
            {
                var buf = new byte[2048];
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                // Blocks for at most the 400 ms ReceiveTimeout and then throws a TimedOut
                // SocketException, which lets the loop re-check _running regularly.
                var n = _socket!.ReceiveFrom(buf, ref remote);
                if (n <= 0) continue;
                var from = ((IPEndPoint)remote).Address;
                if (!_localAddresses.Contains(from.ToString())) continue;  // 只处理本机发出的包

                // Copying exactly n bytes means the marker check and the hash see only the
                // received data, not stale buffer contents.
                var payload = new byte[n];
                Buffer.BlockCopy(buf, 0, payload, 0, n);

                // 只处理局域网游戏广播格式的包。
                if (!LooksLikeLanAnnouncement(payload)) continue;
                if (IsDuplicate(payload)) continue;
                try { AnnouncementReceived?.Invoke(payload, from); }
                catch (Exception e) { Log.Exception("discovery handler", e); }
            }
            catch (SocketException se)
            {
                // Timeouts are the normal idle case and stay silent. Other errors are logged at
                // most once every 10 seconds, and nothing is logged after Dispose clears _running
                // and closes the socket under a blocked receive.
                if (se.SocketErrorCode != SocketError.TimedOut && _running)
                {
                    if ((DateTime.Now - _lastWarning).TotalSeconds > 10)
                    {
                        _lastWarning = DateTime.Now;
                        Log.Warn("局域网发现桥接收异常: " + se.SocketErrorCode);
                    }
                }
                Thread.Sleep(50);
            }
            catch (Exception e)
            {
                if (_running) Log.Exception("discovery loop", e);
                Thread.Sleep(200);
            }
        }
    }

    private bool TryBind()
    {
        // 绑定 0.0.0.0，让发给本机任何本地/子网广播或组播的包都能到达。
        Socket? k = null;
        try
        {
            k = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Set before Bind so the port can be shared with other sockets that also enable
            // address reuse.
            k.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            k.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
            // 顺带加入 224.0.2.60 组播，加失败也不影响。
            foreach (var ip in UdpTransport.LocalIPv4Addresses(false))
            {
                try
                {
                    k.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                        new MulticastOption(Group, ip));
                    Log.Info($"局域网发现桥已加入组播: {Group}:{DiscoveryPort} @ {ip}");
                }
                catch (SocketException e) { Log.Debug($"join multicast {ip}: {e.SocketErrorCode}"); }
            }
            k.ReceiveTimeout = 400;
            _socket = k;
            return true;
        }
        catch (SocketException e)
        {
            // Disposes the partly configured socket. _lastWarning is shared with the receive
            // errors, so either kind of warning suppresses the other.
            k?.Dispose();
            if ((DateTime.Now - _lastWarning).TotalSeconds > 20)
            {
                _lastWarning = DateTime.Now;
                Log.Warn("4445 端口暂不可用（可能被其它程序独占），5 秒后重试: " + e.SocketErrorCode);
            }
            return false;
        }
    }

    private bool LooksLikeLanAnnouncement(byte[] payload)
    {
        // Invalid UTF-8 bytes decode to replacement characters, which do not stop the ASCII
        // markers from matching.
        var s = Encoding.UTF8.GetString(payload);
        return s.Contains("[MOTD]") && s.Contains("[AD]");
    }

    private bool IsDuplicate(byte[] payload)
    {
        // 简单哈希指纹（只比较整包，不涉及来源地址）。
        uint h = (uint)(payload.Length * 2654435761L);
        foreach (var b in payload) h = (h ^ b) * 16777619u;
        lock (_seen)
        {
            var now = DateTime.UtcNow;
            // Example: a packet reported at 0 ms is dropped at 500 ms without refreshing its
            // timestamp, so a third copy at 950 ms is measured from 0 and is reported.
            if (_seen.TryGetValue(h, out DateTime last) && (now - last).TotalMilliseconds < IdenticalIntervalMs)
            {
                return true;
            }
            _seen[h] = now;
            // Pruning starts only above 64 entries and removes those older than 3 seconds, so the
            // dictionary can stay above 64 while all entries are recent.
            if (_seen.Count > 64)
            {
                var cutoff = now.AddSeconds(-3);
                foreach (var key in _seen.Where(kv => kv.Value < cutoff).Select(kv => kv.Key).ToList())
                    _seen.Remove(key);
            }
            return false;
        }
    }

    /// <summary>完全相同的整包 AD 在此窗口内只上报一次。</summary>
    private const int IdenticalIntervalMs = 900;

    /// <summary>把收到的发现包作为来自成员虚拟 IP 的 UDP:4445 广播包注入本机 TUN。</summary>
    public void Inject(string senderVirtualIp, byte[] payload)
    {
        try
        {
            var bytes = Ipv4Packet.BuildUdp(IPAddress.Parse(senderVirtualIp), DiscoveryPort,
                IPAddress.Broadcast, DiscoveryPort, payload);
            if (!_tunSend(bytes))
                Log.Debug("discovery inject: tun send failed");
        }
        catch (Exception e) { Log.Exception("discovery inject", e); }
    }

    public void Dispose()
    {
        _running = false;
        // Closing the socket wakes a blocked ReceiveFrom. Join waits at most 800 ms and does not
        // abort the thread.
        try { _socket?.Close(); } catch { }
        _socket = null;
        try { _thread?.Join(800); } catch { }
        _thread = null;
        Log.Info("局域网发现桥已停止");
    }
}
