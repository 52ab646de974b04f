/*
 * Manages the link to one remote room member. It authenticates a HELLO key exchange with the room
 * secret and punches UDP holes toward the member's IPv4 candidates. Encrypted ping/pong probes
 * then decide whether traffic runs direct (P2P), through the relay, or is still connecting. Tick,
 * called from outside, paces hellos, pings and punch sweeps, and demotes a path once its replies
 * stop. HandlePacket routes inbound packets by type; encrypted ones pass decryption and a
 * 1024-slot replay window before reaching session callbacks. Changed is throttled to one event per
 * 500 ms, with a deferred send from Tick.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LanLink.Core;

public sealed class PeerLink : IDisposable
{
    /// <summary>
    /// Ready only after HandleHello verifies a peer key and Establish succeeds; until then pings,
    /// data, app and discovery sends return without sending anything.
    /// </summary>
    private readonly SecureChannel _crypto = new();
    private readonly RoomSession _session;
    private readonly object _sync = new();
    /// <summary>
    /// Deduplicated by Key, kept in descending Priority order and capped at 64 entries; hello uses
    /// the first 56, punch sweeps 32 or 56, pings 6 or 14.
    /// </summary>
    private readonly List<Candidate> _candidates = [];
    /// <summary>
    /// Ping seq mapped to send time, whether any direct endpoint was targeted, and whether the
    /// probe counts toward loss. Entries leave on a matching pong, after 3 s in Tick, or by
    /// trimming to 96 once more than 128 are pending.
    /// </summary>
    private readonly Dictionary<uint, (DateTime SentAt, bool Direct, bool CountsForQuality)> _pingSentAt = [];
    /// <summary>
    /// Keyed by endpoint string so HandlePunch answers each source endpoint at most once per 180
    /// ms.
    /// </summary>
    private readonly Dictionary<string, DateTime> _punchReplyAt = [];
    /// <summary>
    /// 16 ulongs give 1024 bits; the bit for a sequence number sits at seq mod 1024, so slots are
    /// reused as the window slides.
    /// </summary>
    private readonly ulong[] _seenWindow = new ulong[ReplayWords];
    /// <summary>
    /// Shared by every encrypted outbound packet (ping, pong, data, app, discovery) and always
    /// pre-incremented under _sync, so each packet gets a distinct seq.
    /// </summary>
    private uint _outSeq;
    /// <summary>
    /// Highest accepted inbound seq; 0 means nothing accepted yet, which is why AcceptSequence
    /// rejects seq 0.
    /// </summary>
    private uint _lastInSeq;
    private const int ReplayBits = 1024;
    private const int ReplayWords = ReplayBits / 64;
    private DateTime _startedAt = DateTime.UtcNow;
    private DateTime _lastHelloSent = DateTime.MinValue;
    private DateTime _lastPingSent = DateTime.MinValue;
    private DateTime _lastPunchSweep = DateTime.MinValue;
    /// <summary>
    /// Until this time punch sweeps run every 50 ms over up to 56 candidates instead of 32.
    /// </summary>
    private DateTime _boostUntil = DateTime.MinValue;
    /// <summary>
    /// Together with _lastDirectData, the later of the two keeps a P2P path alive; Tick demotes
    /// after 6 s without either.
    /// </summary>
    private DateTime _lastDirectPong = DateTime.MinValue;
    private DateTime _lastDirectData = DateTime.MinValue;
    private DateTime _lastRelayPong = DateTime.MinValue;
    private IPEndPoint? _direct;
    /// <summary>
    /// Last time the current direct endpoint answered; a different endpoint can only take over once
    /// this is 1.2 s old.
    /// </summary>
    private DateTime _lastDirectFromCurrent = DateTime.MinValue;
    private int _directRtt;
    private int _relayRtt;
    /// <summary>
    /// Consecutive direct pongs from _directPongEndpoint; the third one promotes the path to P2P.
    /// </summary>
    private int _directPongCount;
    private IPEndPoint? _directPongEndpoint;
    /// <summary>
    /// Loss window: probes accounted for and probes answered; UpdateLoss turns them into _loss
    /// every 20 probes.
    /// </summary>
    private int _windowSent;
    private int _windowRecv;
    private double _loss;
    private DateTime _lastNotify = DateTime.MinValue;
    /// <summary>
    /// Set when NotifyChanged was throttled; Tick then retries the notification.
    /// </summary>
    private bool _notifyPending;
    private DateTime _lastDiscoveryAt = DateTime.MinValue;
    private bool _disposed;

    // 统计：累计包/字节数
    public long PacketsSent;
    /// <summary>
    /// Public fields so Interlocked can update them by ref; byte counts add plaintext lengths, and
    /// discovery packets are not counted.
    /// </summary>
    public long PacketsReceived;
    public long BytesSent;
    public long BytesReceived;

    public event Action<PeerLink>? Changed;

    // 最近一次收到该成员任何已认证包的时间（本地 UTC）。
    public DateTime LastActivity { get; private set; } = DateTime.UtcNow;

    public PeerLink(RoomSession session, MemberInfo member)
    {
        _session = session;
        Member = member;
        // Random.Shared.Next(1, int.MaxValue) returns 1 to int.MaxValue - 1, so the first packet
        // sent uses at least seq 2 and never 0, which receivers reject.
        _outSeq = (uint)Random.Shared.Next(1, int.MaxValue);
    }

    public MemberInfo Member { get; }
    public PathKind Path { get; private set; } = PathKind.Connecting;
    public bool RelayAvailable { get; private set; }
    public string DirectEndpoint => _direct?.ToString() ?? "";
    /// <summary>
    /// Only relayed pongs update _relayRtt, so on Relay or Connecting this reports the last relay
    /// measurement, or 0 if none.
    /// </summary>
    public int RttMs => Path == PathKind.P2P ? _directRtt : _relayRtt;
    public double LossPercent => _loss;
    public bool SecureReady => _crypto.IsReady;
    public bool IsP2PReady
    {
        get
        {
            // Checked outside the lock first; only reading _direct needs _sync.
            if (_disposed || !_crypto.IsReady || _session.Options.ForceRelay || Path != PathKind.P2P) return false;
            lock (_sync)
                return _direct is not null;
        }
    }
    public byte[] PublicKey => _crypto.PublicKeyRaw;

    public void Start()
    {
        _startedAt = DateTime.UtcNow;
        SendHello();
    }

    public void SetRelayAvailable(bool available)
    {
        RelayAvailable = available;
        // Losing the relay while on Relay falls back to Connecting; Failed comes only from Tick's
        // relay timeout with no relay, or from Bye.
        if (!available && Path == PathKind.Relay)
            Path = PathKind.Connecting;
        NotifyChanged();
    }

    public void MergeCandidates(IEnumerable<Candidate> candidates)
    {
        bool changed = false;
        lock (_sync)
        {
            foreach (var candidate in candidates)
            {
                // Empty addresses and non-positive ports are skipped; a duplicate Key keeps the
                // existing entry and its priority.
                if (string.IsNullOrWhiteSpace(candidate.Address) || candidate.Port <= 0) continue;
                if (_candidates.Any(c => c.Key == candidate.Key)) continue;
                _candidates.Add(candidate);
                changed = true;
            }
            // OrderByDescending is stable, so equal priorities keep insertion order, and the
            // lowest-priority entries beyond 64 are dropped.
            var ordered = _candidates.OrderByDescending(c => c.Priority).Take(64).ToList();
            _candidates.Clear();
            _candidates.AddRange(ordered);
        }
        // Every merge, even one that adds nothing, starts a 5 s punch boost and resends hello;
        // pings are primed only when a candidate was added.
        RequestPunchBoost();
        SendHello();
        if (changed)
            PrimeDirectPings();
    }

    private void PrimeDirectPings()
    {
        // Three SendPing calls back to back, each with its own seq and pending-probe entry.
        if (!_crypto.IsReady) return;
        // 三连击，迅速触发 NAT 开孔与直连校验。
        for (int i = 0; i < 3; i++)
            SendPing();
    }

    /// <summary>
    /// Only IPv4 literals yield an endpoint; IPv6, hostnames and out-of-range ports make
    /// IPAddress.Parse or IPEndPoint throw, and the catch turns that into null so callers skip the
    /// candidate.
    /// </summary>
    private static IPEndPoint? ParseV4(Candidate c)
    {
        try
        {
            var ip = IPAddress.Parse(c.Address);
            return ip.AddressFamily == AddressFamily.InterNetwork ? new IPEndPoint(ip, c.Port) : null;
        }
        catch { return null; }
    }

    public void RequestPunchBoost()
    {
        // Resetting the sweep time makes the next Tick sweep at once instead of waiting out the
        // current interval.
        _boostUntil = DateTime.UtcNow.AddSeconds(5); _lastPunchSweep = DateTime.MinValue;
    }

    public void Tick(DateTime now)
    {
        if (_disposed) return;
        if (_notifyPending) NotifyChanged();
        // Hello repeats every 500 ms until the secure channel is up, then every 3 s.
        if (now - _lastHelloSent > TimeSpan.FromMilliseconds(_crypto.IsReady ? 3000 : 500))
            SendHello();
        // Probe interval by path: 800 ms on P2P, 2000 ms on Relay, 300 ms while Connecting or
        // Failed.
        var pingInterval = Path == PathKind.P2P ? 800 : Path == PathKind.Relay ? 2000 : 300;
        if (_crypto.IsReady && (now - _lastPingSent).TotalMilliseconds >= pingInterval)
            SendPing();
        // Sweep interval: 50 ms during a boost, otherwise 2500 ms once on P2P and 250 ms while
        // still searching.
        if (_crypto.IsReady && now - _lastPunchSweep > TimeSpan.FromMilliseconds(now < _boostUntil ? 50 : Path == PathKind.P2P ? 2500 : 250))
            SendPunchSweep();

        // Example: last direct pong at t and direct data at t+5 s keeps P2P until just past t+11
        // s.
        var lastDirect = _lastDirectPong > _lastDirectData ? _lastDirectPong : _lastDirectData;
        if (Path == PathKind.P2P && (now - lastDirect).TotalSeconds > 6)
        {
            // Clearing the endpoint and pong count means a return to P2P needs three fresh pongs,
            // possibly from a different endpoint.
            Path = RelayAvailable ? PathKind.Relay : PathKind.Connecting;
            _directPongCount = 0;
            _directPongEndpoint = null;
            _direct = null;
            _lastDirectFromCurrent = DateTime.MinValue;
            ResetQualityWindow();
            Log.Warn($"直连超时，切换到 {(Path == PathKind.Relay ? "中继" : "重连")}: peer={Member.PeerId}");
            NotifyChanged();
        }
        // _lastRelayPong is also refreshed when a relayed ping is answered, so either direction of
        // relay probing keeps Relay alive.
        if (Path == PathKind.Relay && (now - _lastRelayPong).TotalSeconds > 8)
        {
            Path = RelayAvailable ? PathKind.Connecting : PathKind.Failed;
            ResetQualityWindow();
            NotifyChanged();
        }

        // 超时计损失以探针发出后的时长为准，而不是序号距离：延迟投递的旧探针
        // 只要未超过 3s 就不会被判为丢失；映射表过大时另行回收最旧的条目。
        List<(uint seq, DateTime sentAt)> lost = new();
        bool trim;
        lock (_sync)
        {
            // Iterates a snapshot because expired entries are removed inside the loop.
            foreach (var kv in _pingSentAt.ToList())
            {
                if ((now - kv.Value.SentAt).TotalSeconds > 3) // 3s 无回应再计为真实丢失，避开轮询重叠/队列延迟的假阳性
                {
                    // 只认「直连路径 + 对端直连已就绪」的探针计损失。
                    // 走中继发的探针永远收不到直连 Pong，必须跳过计损，否则走中继的连接会误报丢包。
                    if (kv.Value.Direct && kv.Value.CountsForQuality && Path == PathKind.P2P)
                        lost.Add((kv.Key, kv.Value.SentAt));
                    // Expired probes are removed whether or not they counted as lost.
                    _pingSentAt.Remove(kv.Key);
                }
            }
            // Example: 140 pending entries sets trim, and the block below removes the 44 oldest,
            // leaving 96.
            trim = _pingSentAt.Count > 128;
        }
        // Each lost probe adds a sent without a received, and UpdateLoss may close the window.
        foreach (var probe in lost)
        {
            Log.Info($"探活超时: seq={probe.seq} 发出于 {probe.sentAt:HH:mm:ss.fff} 当前={now:HH:mm:ss.fff} path={Path}");
            lock (_sync) { _windowSent++; }
            UpdateLoss();
        }
        if (trim)
        {
            lock (_sync)
            {
                foreach (var seq in _pingSentAt.OrderBy(kv => kv.Value.SentAt).Take(Math.Max(0, _pingSentAt.Count - 96)).Select(kv => kv.Key).ToList())
                    _pingSentAt.Remove(seq);
            }
        }
    }

    /// <summary>
    /// Loss is computed once per 20 accounted probes and then held. Example: 17 pongs out of 20
    /// gives (1 - 17/20) * 100 = 15 %, clamped to 0..100, and the counters restart.
    /// </summary>
    private void UpdateLoss()
    {
        bool notify = false;
        lock (_sync)
        {
            if (_windowSent >= 20)
            {
                _loss = Math.Max(0, Math.Min(100, (1.0 - (double)_windowRecv / _windowSent) * 100.0));
                _windowSent = 0;
                _windowRecv = 0;
                notify = true;
            }
        }
        if (notify) NotifyChanged();
    }

    /// <summary>
    /// Also drops pending probes, so probes sent before a path change can never count as lost
    /// afterwards.
    /// </summary>
    private void ResetQualityWindow()
    {
        lock (_sync)
        {
            _pingSentAt.Clear();
            _windowSent = 0;
            _windowRecv = 0;
            _loss = 0;
        }
    }

    private void NotifyChanged()
    {
        var now = DateTime.UtcNow;
        // A change inside the 500 ms throttle is sent later from Tick.
        if ((now - _lastNotify).TotalMilliseconds < 500) { _notifyPending = true; return; }
        _notifyPending = false;
        _lastNotify = now;
        // Handler exceptions are swallowed so a subscriber cannot break Tick or packet handling.
        try { Changed?.Invoke(this); } catch { }
    }

    /// <summary>
    /// Payload is the first 64 bytes of the raw public key followed by the send time in big-endian
    /// Unix milliseconds. The HMAC binds label, both peer ids, timestamp and key to the room
    /// secret; the receiver checks the same fields and a ±24 h clock window.
    /// </summary>
    private void SendHello()
    {
        _lastHelloSent = DateTime.UtcNow;
        long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var payload = new byte[64 + 8];
        Buffer.BlockCopy(_crypto.PublicKeyRaw, 0, payload, 0, 64);
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(64, 8), ts);
        var tag = CryptoUtil.Hmac16(_session.RoomSecret,
            Encoding.ASCII.GetBytes("HELLO"),
            CryptoUtil.U32(_session.MyPeerId),
            CryptoUtil.U32(Member.PeerId),
            CryptoUtil.U64(ts),
            _crypto.PublicKeyRaw);
        // Hello is authenticated but not encrypted: seq 0 and 12 zero bytes fill the nonce slot.
        var bytes = LanProtocol.Build(PacketType.Hello, _session.MyPeerId, Member.PeerId, 0, new byte[12], tag, payload);
        if (!_session.Options.ForceRelay)
        {
            lock (_sync)
            {
                foreach (var candidate in _candidates.Take(56))
                {
                    var endpoint = ParseV4(candidate);
                    if (endpoint is null) continue;
                    // Send errors are ignored per endpoint so one bad candidate does not stop the
                    // rest.
                    try { _session.Udp.Send(bytes, endpoint); } catch { }
                }
            }
        }
        // A relay copy goes out whether or not direct candidates were tried.
        _session.RelaySend(Member.PeerId, bytes);
    }

    private void SendPunchSweep()
    {
        if (_session.Options.ForceRelay) return;
        _lastPunchSweep = DateTime.UtcNow;
        // 56 candidates during a boost, 32 otherwise.
        int limit = DateTime.UtcNow < _boostUntil ? 56 : 32;
        List<IPEndPoint> endpoints;
        lock (_sync)
            endpoints = _candidates.Take(limit).Select(ParseV4).Where(e => e is not null).Select(e => e!).ToList();
        foreach (var endpoint in endpoints) SendPunch(endpoint);
    }

    /// <summary>
    /// Fresh random 12-byte nonce per punch, mixed into the HMAC along with the timestamp; the
    /// receiver rejects timestamps more than 60 s off its clock.
    /// </summary>
    private void SendPunch(IPEndPoint endpoint)
    {
        long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var nonce = CryptoUtil.RandomBytes(12);
        var tag = CryptoUtil.Hmac16(_session.RoomSecret,
            Encoding.ASCII.GetBytes("PUNCH"),
            CryptoUtil.U32(_session.MyPeerId),
            CryptoUtil.U32(Member.PeerId),
            nonce,
            CryptoUtil.U64(ts));
        var bytes = LanProtocol.Build(PacketType.Punch, _session.MyPeerId, Member.PeerId, 0, nonce, tag, CryptoUtil.U64(ts));
        _session.Udp.Send(bytes, endpoint);
    }

    /// <summary>
    /// Targets: none under ForceRelay; only the confirmed endpoint on P2P; otherwise the first 6
    /// candidates on Relay or 14 while connecting. The ping is always relayed as well, so a relayed
    /// pong yields the relay RTT.
    /// </summary>
    private void SendPing()
    {
        if (!_crypto.IsReady) return;
        _lastPingSent = DateTime.UtcNow;
        uint seq;
        lock (_sync) { seq = ++_outSeq; }
        var (nonce, cipher, tag) = _crypto.Encrypt([], _session.MyPeerId, Member.PeerId, seq);
        var bytes = LanProtocol.Build(PacketType.Ping, _session.MyPeerId, Member.PeerId, seq, nonce, cipher, tag);
        List<IPEndPoint> targets;
        lock (_sync)
        {
            if (_session.Options.ForceRelay)
                targets = [];
            else if (_direct is not null && Path == PathKind.P2P)
                targets = [_direct];
            else
            {
                int direct = Path == PathKind.Relay ? 6 : 14;
                targets = _candidates.Take(direct).Select(ParseV4).Where(e => e is not null).Select(e => e!).ToList();
            }
        }
        // A probe counts as direct only if at least one direct endpoint was targeted; Tick counts
        // lost probes only for these while on P2P.
        bool sentDirect = targets.Count > 0;
        lock (_sync)
            _pingSentAt[seq] = (DateTime.UtcNow, sentDirect, true);
        foreach (var endpoint in targets) _session.Udp.Send(bytes, endpoint);
        _session.RelaySend(Member.PeerId, bytes);
    }

    /// <summary>
    /// Targeted probe sent after a punch arrives. It is recorded with the quality flag false, so it
    /// never enters the loss window, but its pong still counts toward the three pongs needed for
    /// P2P.
    /// </summary>
    private void SendPingTo(IPEndPoint endpoint)
    {
        if (!_crypto.IsReady) return;
        uint seq;
        lock (_sync) { seq = ++_outSeq; }
        var (nonce, cipher, tag) = _crypto.Encrypt([], _session.MyPeerId, Member.PeerId, seq);
        var bytes = LanProtocol.Build(PacketType.Ping, _session.MyPeerId, Member.PeerId, seq, nonce, cipher, tag);
        lock (_sync)
            _pingSentAt[seq] = (DateTime.UtcNow, true, false);
        _session.Udp.Send(bytes, endpoint);
    }

    /// <summary>
    /// Sends only over a confirmed P2P endpoint; with no direct path the packet is silently dropped
    /// here, and empty packets are ignored.
    /// </summary>
    public void SendData(byte[] ipPacket)
    {
        if (_disposed || !_crypto.IsReady || ipPacket.Length == 0) return;
        IPEndPoint? target = null;
        if (!_session.Options.ForceRelay && Path == PathKind.P2P)
            lock (_sync) target = _direct;
        if (target is null) return;
        uint seq;
        lock (_sync) { seq = ++_outSeq; }
        var (nonce, cipher, tag) = _crypto.Encrypt(ipPacket, _session.MyPeerId, Member.PeerId, seq);
        var bytes = LanProtocol.Build(PacketType.Data, _session.MyPeerId, Member.PeerId, seq, nonce, cipher, tag);
        _session.Udp.Send(bytes, target);
        System.Threading.Interlocked.Increment(ref PacketsSent);
        System.Threading.Interlocked.Add(ref BytesSent, ipPacket.Length);
    }

    /// <summary>加密的 P2P 控制/应用载荷（文件、语音），优先直连，直连不可用时失败让调用方走中继。</summary>
    public bool SendApp(PacketType type, byte[] payload)
    {
        if (_disposed || !_crypto.IsReady || !PacketTypes.IsAppData(type)) return false;
        // Payloads over 1552 bytes are refused; false also covers no direct path and a throwing
        // send, so the caller can fall back.
        if (payload.Length > 1552) return false;
        IPEndPoint? target = null;
        if (!_session.Options.ForceRelay && Path == PathKind.P2P)
            lock (_sync) target = _direct;
        if (target is null) return false;
        uint seq;
        lock (_sync) { seq = ++_outSeq; }
        var (nonce, cipher, tag) = _crypto.Encrypt(payload, _session.MyPeerId, Member.PeerId, seq);
        var bytes = LanProtocol.Build(type, _session.MyPeerId, Member.PeerId, seq, nonce, cipher, tag);
        try
        {
            _session.Udp.Send(bytes, target);
            System.Threading.Interlocked.Increment(ref PacketsSent);
            System.Threading.Interlocked.Add(ref BytesSent, payload.Length);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void SendDiscovery(byte[] payload)
    {
        if (_disposed || !_crypto.IsReady) return;
        var now = DateTime.UtcNow;
        // The 400 ms slot is consumed before the path check, so a call without a direct path still
        // delays the next attempt.
        if ((now - _lastDiscoveryAt).TotalMilliseconds < 400) return;
        _lastDiscoveryAt = now;
        IPEndPoint? target = null;
        if (!_session.Options.ForceRelay && Path == PathKind.P2P)
            lock (_sync) target = _direct;
        if (target is null) return;
        uint seq;
        lock (_sync) { seq = ++_outSeq; }
        var (nonce, cipher, tag) = _crypto.Encrypt(payload, _session.MyPeerId, Member.PeerId, seq);
        var bytes = LanProtocol.Build(PacketType.Discovery, _session.MyPeerId, Member.PeerId, seq, nonce, cipher, tag);
        _session.Udp.Send(bytes, target);
    }

    /// <summary>
    /// Only packets from this member addressed to this node are handled; unknown types fall through
    /// the switch and are ignored.
    /// </summary>
    public void HandlePacket(LanPacket packet, IPEndPoint? from, bool viaRelay)
    {
        if (_disposed) return;
        if (packet.SrcPeerId != Member.PeerId || packet.DstPeerId != _session.MyPeerId)
            return;
        LastActivity = DateTime.UtcNow;
        switch (packet.Type)
        {
            case PacketType.Hello: HandleHello(packet); break;
            case PacketType.Punch: HandlePunch(packet, from); break;
            case PacketType.Ping: HandlePing(packet, from, viaRelay); break;
            case PacketType.Pong: HandlePong(packet, from, viaRelay); break;
            case PacketType.Data: HandleEncrypted(packet, from, viaRelay, PacketType.Data); break;
            case PacketType.Discovery: HandleEncrypted(packet, from, viaRelay, PacketType.Discovery); break;
            case PacketType.FileOffer:
            case PacketType.FileChunk:
            case PacketType.FileAck:
            case PacketType.FileDone:
            case PacketType.FileCancel:
            case PacketType.Voice:
                HandleEncrypted(packet, from, viaRelay, packet.Type);
                break;
            case PacketType.Bye:
                // 对端发来的显式下线信号。
                Path = PathKind.Failed;
                NotifyChanged();
                break;
        }
    }

    private void HandleHello(LanPacket packet)
    {
        // Needs 72 bytes: 64-byte key plus 8-byte timestamp. The tag is recomputed from the
        // packet's own ids, which HandlePacket already matched to this pair.
        if (packet.Payload.Length < 72) return;
        var publicKey = packet.Payload.AsSpan(0, 64).ToArray();
        long ts = BinaryPrimitives.ReadInt64BigEndian(packet.Payload.AsSpan(64, 8));
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ts) > 24 * 3600 * 1000) return;
        var expected = CryptoUtil.Hmac16(_session.RoomSecret,
            Encoding.ASCII.GetBytes("HELLO"),
            CryptoUtil.U32(packet.SrcPeerId),
            CryptoUtil.U32(packet.DstPeerId),
            CryptoUtil.U64(ts),
            publicKey);
        if (!CryptoUtil.FixedEquals(expected, packet.Tag)) return;
        bool established = false;
        lock (_sync)
        {
            // Check and Establish run under the lock, so concurrent hellos cannot establish twice;
            // once ready, later hellos with other keys are ignored.
            if (!_crypto.IsReady && _crypto.Establish(publicKey, _session.RoomSecret, _session.MyPeerId, Member.PeerId))
                established = true;
        }
        if (established)
        {
            Log.Info($"安全通道已建立: peer={Member.PeerId} nick={Member.Nick}");
            NotifyChanged(); PrimeDirectPings();
        }
    }

    private void HandlePunch(LanPacket packet, IPEndPoint? from)
    {
        // Payload is the sender's 8-byte timestamp; the nonce is taken from the packet header for
        // the HMAC.
        if (packet.Payload.Length < 8) return;
        long ts = BinaryPrimitives.ReadInt64BigEndian(packet.Payload.AsSpan(0, 8));
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ts) > 60 * 1000)
            return;
        var expected = CryptoUtil.Hmac16(_session.RoomSecret,
            Encoding.ASCII.GetBytes("PUNCH"),
            CryptoUtil.U32(packet.SrcPeerId),
            CryptoUtil.U32(packet.DstPeerId),
            packet.Nonce,
            CryptoUtil.U64(ts));
        if (!CryptoUtil.FixedEquals(expected, packet.Tag))
            return;
        if (from is null) return;
        // The observed source address becomes a candidate, since it may differ from anything the
        // peer advertised.
        AddReflexiveCandidate(from);
        // 打洞包到达后，向其观测端点回发打洞包，安全通道就绪时再定向补发一个加密探活（按端点限速）。
        var endpointKey = from.ToString();
        var now = DateTime.UtcNow;
        bool sendReply;
        lock (_sync)
        {
            var last = _punchReplyAt.TryGetValue(endpointKey, out var existing) ? existing : DateTime.MinValue;
            // Example: punches from one endpoint at 0, 100 and 200 ms get replies at 0 and 200 ms
            // only.
            sendReply = (now - last).TotalMilliseconds > 180;
            if (sendReply)
                _punchReplyAt[endpointKey] = now;
        }
        if (sendReply)
        {
            SendPunch(from);
            if (_crypto.IsReady)
                SendPingTo(from);
        }
    }

    private void AddReflexiveCandidate(IPEndPoint endpoint)
    {
        lock (_sync)
        {
            // Duplicate detection compares Key with endpoint.ToString().
            if (_candidates.Any(c => c.Key == endpoint.ToString())) return;
            _candidates.Add(new Candidate
            {
                Kind = "prflx",
                Address = endpoint.Address.ToString(),
                Port = endpoint.Port,
                Priority = 85,
                Source = "reflexive"
            });
            // Reflexive entries get priority 85; past 64 entries the lowest priorities go, which
            // can include the one just added.
            if (_candidates.Count > 64)
            {
                var ordered = _candidates.OrderByDescending(c => c.Priority).Take(64).ToList();
                _candidates.Clear();
                _candidates.AddRange(ordered);
            }
        }
    }

    /// <summary>
    /// The pong carries the ping's seq as 4 big-endian bytes so the sender can match it, but gets a
    /// fresh seq from _outSeq for its own replay check.
    /// </summary>
    private void HandlePing(LanPacket packet, IPEndPoint? from, bool viaRelay)
    {
        var plain = DecryptPayload(packet);
        if (plain is null) return;
        uint seq;
        lock (_sync) { seq = ++_outSeq; }
        var payload = CryptoUtil.U32(packet.Seq);
        var (nonce, cipher, tag) = _crypto.Encrypt(payload, _session.MyPeerId, Member.PeerId, seq);
        var bytes = LanProtocol.Build(PacketType.Pong, _session.MyPeerId, Member.PeerId, seq, nonce, cipher, tag);
        if (!viaRelay && from is not null)
        {
            _session.Udp.Send(bytes, from);
            // Can set a first direct endpoint but never replaces an existing one.
            ConsiderDirectEndpoint(from);
        }
        else
        {
            // Relayed pings are answered through the relay and also count as relay liveness,
            // moving Connecting to Relay.
            _session.RelaySend(Member.PeerId, bytes);
            _lastRelayPong = DateTime.UtcNow;
            if (Path == PathKind.Connecting)
            {
                Path = PathKind.Relay;
                NotifyChanged();
            }
        }
    }

    private void HandlePong(LanPacket packet, IPEndPoint? from, bool viaRelay)
    {
        var plain = DecryptPayload(packet);
        if (plain is null) return;
        // A pong shorter than 4 bytes is looked up as seq 0. Unmatched pongs (expired, trimmed or
        // duplicate) give rtt 0, and the RTT fields then keep their old value.
        uint pingSeq = plain.Length >= 4 ? BinaryPrimitives.ReadUInt32BigEndian(plain.AsSpan(0, 4)) : 0;
        int rtt = 0; bool simultaneous = false, wasDirect = false;
        lock (_sync)
        {
            if (_pingSentAt.Remove(pingSeq, out var t))
            {
                rtt = (int)(DateTime.UtcNow - t.SentAt).TotalMilliseconds;
                simultaneous = t.Direct;
                wasDirect = t.CountsForQuality;
            }
        }
        LastActivity = DateTime.UtcNow;
        // A relayed pong never demotes an active P2P path; otherwise it moves the link to Relay.
        if (viaRelay)
        {
            _relayRtt = rtt > 0 ? rtt : _relayRtt;
            _lastRelayPong = DateTime.UtcNow;
            if (Path != PathKind.P2P)
            {
                Path = PathKind.Relay;
                NotifyChanged();
            }
        }
        else if (from is not null)
        {
            // A pong from a competing endpoint is dropped entirely while the current endpoint is
            // still answering.
            if (!MarkDirectPong(from)) return;
            _directRtt = rtt > 0 ? rtt : _directRtt;
            if (_directPongEndpoint is null || !_directPongEndpoint.Equals(from))
            {
                _directPongEndpoint = from;
                _directPongCount = 0;
            }
            _directPongCount++;
            // 只有发出时走了直连（simultaneous）且计入质量统计（wasDirect）的探针才更新质量窗口，
            // 并且只在它尚未被超时回收时才会命中映射表。
            if (simultaneous && wasDirect)
            {
                lock (_sync) { _windowSent++; _windowRecv++; }
                UpdateLoss();
            }
            // Promotion clears the quality window so pre-P2P probes do not distort loss on the new
            // path.
            if (Path != PathKind.P2P && _directPongCount >= 3)
            {
                Path = PathKind.P2P;
                ResetQualityWindow();
                Log.Info($"直连已建立: peer={Member.PeerId} endpoint={from}");
                NotifyChanged();
            }
        }
    }

    /// <summary>
    /// Accepts a pong if no endpoint is set or it matches the current one. Otherwise it switches
    /// only when the current one has been silent for 1.2 s. Example: current last answered 1.0 s
    /// ago rejects; 1.5 s ago switches.
    /// </summary>
    private bool MarkDirectPong(IPEndPoint endpoint)
    {
        var now = DateTime.UtcNow;
        lock (_sync)
        {
            if (_direct is null || _direct.Equals(endpoint))
            {
                _direct = endpoint;
                _lastDirectFromCurrent = now;
                _lastDirectPong = now;
                return true;
            }
            // 当前端点 1.2s 内仍有回应时，拒绝新端点的 Pong。
            if ((now - _lastDirectFromCurrent).TotalMilliseconds < 1200)
                return false;
            // 端点切换意味着原端点的累计健康度已失真：清计数，迫使新端点从零开始攒 3 次
            // 才升级 P2P，而不是凭旧端点累积的 3 次 RTT 就立刻升级。
            _direct = endpoint;
            _lastDirectFromCurrent = now;
            _lastDirectPong = now;
            _directPongEndpoint = null;
            _directPongCount = 0;
            Log.Info($"直连端点更新: peer={Member.PeerId} -> {endpoint}");
            return true;
        }
    }

    /// <summary>
    /// Does not touch _lastDirectPong, so it never extends P2P liveness or counts toward promotion.
    /// </summary>
    private void ConsiderDirectEndpoint(IPEndPoint endpoint)
    {
        var now = DateTime.UtcNow;
        lock (_sync)
        {
            // 数据路径不拥有我们的 RTT 探测状态，只能在没有任何直连端点时建立初始端点。
            if (_direct is not null) return;
            _direct = endpoint;
            _lastDirectFromCurrent = now;
            Log.Info($"直连端点更新: peer={Member.PeerId} -> {endpoint}");
        }
    }

    private void HandleEncrypted(LanPacket packet, IPEndPoint? from, bool viaRelay, PacketType type)
    {
        if (!_crypto.IsReady) return;
        // Decryption comes before AcceptSequence, so packets that fail authentication cannot use
        // up replay-window slots.
        var plain = _crypto.Decrypt(packet.Nonce, packet.Tag, packet.Payload, packet.SrcPeerId, packet.DstPeerId, packet.Seq);
        if (plain is null) return;
        if (!AcceptSequence(packet.Seq)) return;
        // Relayed encrypted packets still pass the replay window, which records their seq, and are
        // then dropped here.
        if (viaRelay) return;
        if (from is null) return;
        // 加密载荷不能当作允许切换对端端点的证明。
        // 只有直连已建立后才接受这里承载的流量。
        if (Path != PathKind.P2P)
            return;
        ConsiderDirectEndpoint(from);
        if (type == PacketType.Data || PacketTypes.IsAppData(type))
        {
            // Discovery does not refresh _lastDirectData; only data and app traffic keep P2P alive
            // alongside pongs.
            lock (_sync) _lastDirectData = DateTime.UtcNow;
        }
        if (type == PacketType.Discovery)
        {
            _session.OnPeerDiscovery(this, plain);
        }
        else if (type == PacketType.Data)
        {
            System.Threading.Interlocked.Increment(ref PacketsReceived);
            System.Threading.Interlocked.Add(ref BytesReceived, plain.Length);
            _session.OnPeerIpPacket(this, plain);
        }
        else if (PacketTypes.IsAppData(type))
        {
            System.Threading.Interlocked.Increment(ref PacketsReceived);
            System.Threading.Interlocked.Add(ref BytesReceived, plain.Length);
            _session.OnPeerAppPacket(this, type, plain);
        }
    }

    /// <summary>
    /// Same decrypt-then-replay order as HandleEncrypted, used for ping and pong, with no path or
    /// relay restrictions.
    /// </summary>
    private byte[]? DecryptPayload(LanPacket packet)
    {
        if (!_crypto.IsReady) return null;
        var plain = _crypto.Decrypt(packet.Nonce, packet.Tag, packet.Payload, packet.SrcPeerId, packet.DstPeerId, packet.Seq);
        if (plain is null) return null;
        if (!AcceptSequence(packet.Seq)) return null;
        return plain;
    }

    /// <summary>
    /// Sliding replay window over the last 1024 sequence numbers. Example: with last 2000, seq 2003
    /// clears slots 2001–2003 and is accepted; seq 1500 is accepted once if unseen; seq 900 (1100
    /// behind) is rejected.
    /// </summary>
    private bool AcceptSequence(uint seq)
    {
        lock (_sync)
        {
            if (seq == 0) return false;
            // The first packet is accepted whatever its seq and anchors the window.
            if (_lastInSeq == 0)
            {
                Array.Clear(_seenWindow);
                SetSeqBit(seq);
                _lastInSeq = seq;
                return true;
            }
            if (seq > _lastInSeq)
            {
                var delta = seq - _lastInSeq;
                if (delta >= ReplayBits)
                    Array.Clear(_seenWindow);
                else
                {
                    // Slots for skipped numbers are cleared because their bit positions may still
                    // hold marks from 1024 numbers earlier; a jump of 1024 or more clears
                    // everything.
                    for (uint i = 1; i <= delta; i++)
                        ClearSeqBit(_lastInSeq + i);
                }
                SetSeqBit(seq);
                _lastInSeq = seq;
                return true;
            }
            var behind = _lastInSeq - seq;
            if (behind >= ReplayBits)
                return false;
            if (GetSeqBit(seq))
                return false;
            SetSeqBit(seq);
            return true;
        }
    }

    private static int SeqWord(uint seq)
    {
        // Example: seq 2003 gives 2003 mod 1024 = 979, word 979 / 64 = 15, and SeqBit gives bit
        // 979 mod 64 = 19.
        return (int)((seq % ReplayBits) / 64);
    }

    private static int SeqBit(uint seq)
    {
        return (int)((seq % ReplayBits) % 64);
    }

    private bool GetSeqBit(uint seq)
    {
        return (_seenWindow[SeqWord(seq)] & (1UL << SeqBit(seq))) != 0;
    }

    private void SetSeqBit(uint seq)
    {
        _seenWindow[SeqWord(seq)] |= 1UL << SeqBit(seq);
    }

    private void ClearSeqBit(uint seq)
    {
        _seenWindow[SeqWord(seq)] &= ~(1UL << SeqBit(seq));
    }

    /// <summary>
    /// Tick, HandlePacket, SendData, SendApp and SendDiscovery check the flag and return early;
    /// errors from disposing the channel are ignored.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        try { _crypto.Dispose(); } catch { }
    }
}
