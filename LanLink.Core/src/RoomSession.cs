/*
 * Runs one client's session in a room. It connects to the signaling server through a
 * SignalingClient, creates or joins a room, and then starts a UdpTransport, an optional TunDevice
 * and an optional DiscoveryBridge. It keeps one PeerLink for each other member. Requests to the
 * server share a single pending slot that OnSignalMessage completes or fails, so only one request
 * waits for a reply at a time. IP packets read from the adapter are routed to peers by virtual IP,
 * and packets from peers are written back to it, while a background tick thread drives peer
 * timers, NAT checks and candidate exchange until CleanupAsync tears everything down.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LanLink.Core;

public sealed class RoomSession : IDisposable
{
    private readonly RoomSessionOptions _options;
    /// <summary>
    /// Live links keyed by peer id; holds every other member that EnsurePeer accepted, but never
    /// this client itself.
    /// </summary>
    private readonly ConcurrentDictionary<uint, PeerLink> _peers = new();
    /// <summary>
    /// Room roster keyed by peer id, including this client's own entry; filled from the create/join
    /// reply and from room.member events.
    /// </summary>
    private readonly ConcurrentDictionary<uint, MemberInfo> _members = new();
    /// <summary>
    /// Guards _pendingTcs and _pendingType together, so a reply, an error, a timeout and a new
    /// request cannot interleave halfway through updating the pair.
    /// </summary>
    private readonly object _pendingLock = new();
    private readonly object _stateLock = new();

    private SignalingClient? _signaling;
    private UdpTransport? _udp;
    private TunDevice? _tun;
    private DiscoveryBridge? _discovery;
    private Thread? _tickThread;
    private volatile bool _running;
    /// <summary>
    /// The single outstanding request: the reply whose type equals _pendingType completes it, and
    /// an error message fails it. When a second request starts before the first is answered, it
    /// replaces the slot, so the first can then only end by timeout.
    /// </summary>
    private TaskCompletionSource<JsonElement>? _pendingTcs;
    private string _pendingType = "";
    private SessionState _state = SessionState.Idle;
    private NatReport? _nat;
    private bool _natRunning;
    private DateTime _lastNatAt = DateTime.MinValue;
    private DateTime _lastCandidatesAt = DateTime.MinValue;
    /// <summary>
    /// Incremented on every network start and every cleanup; RefreshNatAsync compares it to the
    /// value it captured, to discard results that belong to a torn-down transport.
    /// </summary>
    private int _networkEpoch;
    private bool _disposed;

    public RoomSessionOptions Options => _options;
    /// <summary>
    /// Reads under _stateLock so a caller on another thread sees the last value written by
    /// SetState.
    /// </summary>
    public SessionState State { get { lock (_stateLock) return _state; } }
    public uint MyPeerId { get; private set; }
    public string MyVirtualIp { get; private set; } = "";
    public bool IsHost { get; private set; }
    public string RoomId { get; private set; } = "";
    public string RoomName { get; private set; } = "";
    public string RoomSaltB64 { get; private set; } = "";
    public byte[] RoomSecret { get; private set; } = Array.Empty<byte>();
    public bool ServerConnected => _signaling?.IsConnected ?? false;
    public int GamePort { get; private set; }
    public bool DiscoveryAvailable => _discovery?.Available ?? false;
    public NatReport? NatReport => _nat;
    public int LocalUdpPort => _udp?.LocalPort ?? 0;
    /// <summary>
    /// Only valid between StartLocalNetworkAsync and CleanupAsync; outside that window it throws
    /// instead of returning null.
    /// </summary>
    public UdpTransport Udp => _udp ?? throw new InvalidOperationException("UDP 尚未启动");

    /// <summary>
    /// Host first, then by the server-supplied join time, e.g. host joined at 100 followed by
    /// members joined at 120 and 140; builds a new list on each read.
    /// </summary>
    public IReadOnlyList<MemberInfo> Members
        => _members.Values.OrderByDescending(m => m.IsHost).ThenBy(m => m.JoinedAt).ToList();

    /// <summary>
    /// Snapshot copy with the host's link first; other peers keep dictionary order.
    /// </summary>
    public IReadOnlyList<PeerLink> Peers
        => _peers.Values.OrderByDescending(p => p.Member.IsHost).ToList();

    public event Action? StateChanged;
    public event Action? MembersChanged;
    public event Action<PeerLink>? PeerChanged;
    public event Action<List<RoomSummary>>? RoomsChanged;
    public event Action? NatChanged;
    public event Action<string>? Notice;
    public event Action<PeerLink, PacketType, byte[]>? AppPacketReceived;

    public RoomSession(RoomSessionOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// The state is written under the lock, but the log line and the StateChanged event run outside
    /// it, so handlers may read State without risk of a deadlock.
    /// </summary>
    private void SetState(SessionState state)
    {
        lock (_stateLock) _state = state;
        Log.Info($"会话状态: {state}");
        StateChanged?.Invoke();
    }

    private void Notify(string message)
    {
        Log.Info(message);
        Notice?.Invoke(message);
    }

    /// <summary>
    /// Brings the signaling link up and finishes the welcome/hello handshake, which assigns
    /// MyPeerId. When the link is already up it only reports Connected, and does not do even that
    /// while a room is being joined, is active or is closing. Any failure sets Error and rethrows
    /// to the caller.
    /// </summary>
    public async Task ConnectAsync(CancellationToken token = default)
    {
        // The already-connected shortcut keeps InRoom, Joining and Closing untouched, so a second
        // call from CreateRoomAsync or FindRoomByIdAsync cannot knock a live room back to
        // Connected.
        if (_signaling?.IsConnected == true)
        {
            if (State != SessionState.InRoom && State != SessionState.Joining && State != SessionState.Closing)
                SetState(SessionState.Connected);
            return;
        }

        SetState(SessionState.Connecting);
        // A link that is present but no longer connected is disposed before a new client replaces
        // it, and the handlers are attached to the new client only.
        _signaling?.Dispose();
        _signaling = new SignalingClient(_options.ServerUrl);
        _signaling.MessageReceived += OnSignalMessage;
        _signaling.BinaryReceived += OnRelayBinary;
        _signaling.Closed += OnSignalClosed;

        // The welcome slot is registered before the socket connects, because the server may send
        // welcome right after the handshake and an unmatched message is simply dropped by
        // CompletePending.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_pendingLock)
        {
            _pendingType = "welcome";
            _pendingTcs = tcs;
        }

        try
        {
            // Up to 10 seconds for the socket and then up to 6000 ms for welcome; either a timeout
            // or a connect error lands in the catch block.
            await _signaling.ConnectAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            // The welcome reply supplies the peer id, which is read with ReadUInt32, so a missing
            // or malformed value becomes 0.
            var welcome = await WaitPendingAsync(tcs, 6000).ConfigureAwait(false);
            MyPeerId = ReadUInt32(welcome, "peerId");
            await _signaling.SendJsonAsync(new
            {
                type = "hello",
                deviceId = DeviceIdentity.Id,
                nick = _options.Nickname,
                client = "1.3.0"
            }).ConfigureAwait(false);
            SetState(SessionState.Connected);
            // Starting the tick loop here means peer timers run even before a room exists;
            // StartTick does nothing when the loop is already running.
            StartTick();
        }
        catch
        {
            SetState(SessionState.Error);
            throw;
        }
    }

    /// <summary>
    /// Registers expectedType as the pending reply, sends the payload, then waits up to timeoutMs.
    /// A send failure clears the slot only if it still holds this request, so a newer request
    /// registered meanwhile is not disturbed.
    /// </summary>
    private async Task<JsonElement> SendAndWaitAsync(object payload, string expectedType, int timeoutMs)
    {
        if (_signaling?.IsConnected != true)
            throw new InvalidOperationException("信令未连接");

        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_pendingLock)
        {
            _pendingType = expectedType;
            _pendingTcs = tcs;
        }

        try
        {
            await _signaling.SendJsonAsync(payload).ConfigureAwait(false);
        }
        catch
        {
            lock (_pendingLock)
            {
                if (ReferenceEquals(_pendingTcs, tcs))
                {
                    _pendingTcs = null;
                    _pendingType = "";
                }
            }
            throw;
        }

        return await WaitPendingAsync(tcs, timeoutMs).ConfigureAwait(false);
    }

    /// <summary>
    /// Races the reply against a delay. On timeout it clears the slot, again only if the slot is
    /// still its own, and throws TimeoutException; otherwise it awaits the task, which rethrows the
    /// exception FailPending set.
    /// </summary>
    private async Task<JsonElement> WaitPendingAsync(TaskCompletionSource<JsonElement> tcs, int timeoutMs)
    {
        // The delay is not cancelled when the reply wins; it just runs out on its own.
        var winner = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)).ConfigureAwait(false);
        if (!ReferenceEquals(winner, tcs.Task))
        {
            lock (_pendingLock)
            {
                if (ReferenceEquals(_pendingTcs, tcs))
                {
                    _pendingTcs = null;
                    _pendingType = "";
                }
            }
            throw new TimeoutException("等待服务器响应超时");
        }
        return await tcs.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Ignored after Dispose. Only an active room turns into Error; a drop while Idle or Connected
    /// is reported through Notice alone.
    /// </summary>
    private void OnSignalClosed(string reason)
    {
        if (_disposed) return;
        Notify($"与服务器的连接已断开：{reason}");
        if (State is SessionState.InRoom) SetState(SessionState.Error);
    }

    /// <summary>
    /// Dispatches server messages by type; reply types complete the pending request, and event
    /// types update the roster, links or port. Types not listed here are ignored without notice.
    /// </summary>
    private void OnSignalMessage(SigMessage message)
    {
        var root = message.Root;
        switch (message.Type)
        {
            case "welcome":
                CompletePending(message.Type, root);
                break;
            case "room.created":
            case "room.joined":
                CompletePending(message.Type, root);
                break;
            // An error fails whatever request is pending, whatever its type; it is shown as a
            // notice only when nothing was waiting.
            case "error":
                if (!FailPending(root))
                {
                    var msg = ReadString(root, "message");
                    Notify($"服务器提示：{msg}");
                }
                break;
            case "room.list":
                RoomsChanged?.Invoke(ParseRoomList(root));
                break;
            case "room.member":
                HandleMemberEvent(root);
                break;
            case "room.closed":
                HandleRoomClosed(root);
                break;
            // Every client, host included, takes the port the server broadcasts and raises
            // StateChanged so views refresh.
            case "room.port":
                GamePort = (int)ReadUInt32(root, "gamePort");
                StateChanged?.Invoke();
                break;
            case "peer.candidates":
                HandleCandidates(root);
                break;
            case "peer.punch":
                HandlePunchDirective(root);
                break;
        }
    }

    /// <summary>
    /// Completes the pending request only when its registered type equals this message's type, e.g.
    /// a late welcome arriving while room.joined is pending is dropped. TrySetResult runs outside
    /// the lock, and continuations run asynchronously because of how the sources are created.
    /// </summary>
    private void CompletePending(string type, JsonElement root)
    {
        TaskCompletionSource<JsonElement>? tcs = null;
        lock (_pendingLock)
        {
            if (_pendingType == type && _pendingTcs is not null)
            {
                tcs = _pendingTcs;
                _pendingTcs = null;
                _pendingType = "";
            }
        }
        tcs?.TrySetResult(root);
    }

    /// <summary>
    /// Returns false when nothing is pending. Otherwise the error text is the server's message, or
    /// the code when the message is empty, wrapped in InvalidOperationException.
    /// </summary>
    private bool FailPending(JsonElement root)
    {
        TaskCompletionSource<JsonElement>? tcs = null;
        lock (_pendingLock)
        {
            if (_pendingTcs is not null)
            {
                tcs = _pendingTcs;
                _pendingTcs = null;
                _pendingType = "";
            }
        }
        if (tcs is null) return false;
        var code = ReadString(root, "code");
        var msg = ReadString(root, "message");
        tcs.TrySetException(new InvalidOperationException(string.IsNullOrEmpty(msg) ? code : msg));
        return true;
    }

    /// <summary>
    /// Relayed frame layout matches RelaySend: byte 0 is 1, bytes 1–4 hold the sender's peer id
    /// big-endian, and the rest is a LanProtocol packet. Frames from senders without a link are
    /// dropped.
    /// </summary>
    private void OnRelayBinary(byte[] frame)
    {
        // Frames shorter than 53 bytes, or with any other first byte, are discarded before
        // parsing.
        if (frame.Length < 53 || frame[0] != 1) return;
        var src = ReadUInt32At(frame, 1);
        if (!_peers.TryGetValue(src, out var peer)) return;
        // Strips the 5-byte header, e.g. a 60-byte frame yields a 55-byte packet for
        // LanProtocol.Parse; a null parse result is ignored.
        var inner = new byte[frame.Length - 5];
        Buffer.BlockCopy(frame, 5, inner, 0, inner.Length);
        var packet = LanProtocol.Parse(inner);
        if (packet != null) peer.HandlePacket(packet, null, viaRelay: true);
    }

    /// <summary>
    /// Host path: validates the requested id first, connects, starts the local network with the
    /// host's fixed virtual IP, derives the room secret from the password and a fresh salt, and
    /// asks the server to create the room. The state goes Joining, then InRoom, or Error after
    /// cleanup on any failure.
    /// </summary>
    public async Task CreateRoomAsync(string name, string password, int maxPlayers, int gamePort, string? requestedRoomId = null)
    {
        if (!RoomIdRules.TryNormalize(requestedRoomId, out var roomId, out var idError))
            throw new InvalidOperationException(idError);

        await ConnectAsync().ConfigureAwait(false);
        SetState(SessionState.Joining);
        try
        {
            // The host passes its own virtual IP, so the adapter is opened here, before the server
            // replies.
            await StartLocalNetworkAsync("10.88.0.1").ConfigureAwait(false);

            // A new 16-byte salt for each room; only the salt and a verifier computed from the
            // secret go to the server, never the password.
            var salt = CryptoUtil.RandomBytes(16);
            var saltB64 = Convert.ToBase64String(salt);
            RoomSecret = CryptoUtil.DeriveRoomSecret(password, salt);
            var verifier = Convert.ToBase64String(CryptoUtil.ComputeVerifier(RoomSecret));
            RoomSaltB64 = saltB64;

            var reply = await SendAndWaitAsync(new
            {
                type = "room.create",
                name,
                roomId,
                salt = saltB64,
                verifier,
                maxPlayers,
                locked = !string.IsNullOrEmpty(password),
                gamePort
            }, "room.created", 9000).ConfigureAwait(false);

            // GetProperty throws when room, self or members is missing from the reply, which sends
            // control to the cleanup path.
            var room = reply.GetProperty("room");
            RoomId = ReadString(room, "id");
            RoomName = ReadString(room, "name");
            IsHost = true;
            GamePort = gamePort;

            var self = reply.GetProperty("self");
            MyVirtualIp = ReadString(self, "virtualIp");

            ParseMembers(reply.GetProperty("members"));
            SetState(SessionState.InRoom);
            StartDiscovery();
            RaiseMembers();
        }
        catch (Exception ex)
        {
            Log.Exception("创建房间失败", ex);
            // No leave message is sent on a failed create.
            await CleanupAsync(sendLeave: false).ConfigureAwait(false);
            SetState(SessionState.Error);
            throw;
        }
    }

    /// <summary>
    /// Joiner path: derives the secret from the password and the room's advertised salt, starts UDP
    /// without opening the adapter, proves the secret to the server, and only then opens the
    /// adapter with the virtual IP the server assigned.
    /// </summary>
    public async Task JoinRoomAsync(RoomSummary room, string password)
    {
        await ConnectAsync().ConfigureAwait(false);
        SetState(SessionState.Joining);
        try
        {
            if (string.IsNullOrEmpty(room.Salt))
                throw new InvalidOperationException("房间信息缺少盐值");

            RoomSaltB64 = room.Salt;
            // Convert.FromBase64String throws FormatException on a malformed salt; that is caught
            // below like any other failure.
            RoomSecret = CryptoUtil.DeriveRoomSecret(password, Convert.FromBase64String(room.Salt));

            await StartLocalNetworkAsync(null).ConfigureAwait(false);

            // The proof is the derived secret itself, Base64-encoded; a wrong password surfaces as
            // a server error that FailPending turns into an exception here.
            var reply = await SendAndWaitAsync(new
            {
                type = "room.join",
                roomId = room.Id,
                proof = Convert.ToBase64String(RoomSecret)
            }, "room.joined", 9000).ConfigureAwait(false);

            var roomInfo = reply.GetProperty("room");
            RoomId = ReadString(roomInfo, "id");
            RoomName = ReadString(roomInfo, "name");
            IsHost = false;
            GamePort = (int)ReadUInt32(roomInfo, "gamePort");

            var self = reply.GetProperty("self");
            MyVirtualIp = ReadString(self, "virtualIp");

            // The adapter was created without an address in StartLocalNetworkAsync, so the address
            // only now known is applied here.
            if (_options.EnableTun)
            {
                var ok = await Task.Run(() => _tun!.Open(MyVirtualIp, _options.Mtu)).ConfigureAwait(false);
                if (!ok) throw new InvalidOperationException("创建虚拟网卡失败，请检查管理员权限或驱动是否被拦截");
            }

            ParseMembers(reply.GetProperty("members"));
            SetState(SessionState.InRoom);
            StartDiscovery();
            // Right after joining, the joiner pushes its candidates to every existing member so
            // direct paths can begin.
            SendCandidatesToAll();
            RaiseMembers();
        }
        catch (Exception ex)
        {
            Log.Exception("加入房间失败", ex);
            // Unlike a failed create, a failed join sends room.leave if the signaling link is
            // still up.
            await CleanupAsync(sendLeave: true).ConfigureAwait(false);
            SetState(SessionState.Error);
            throw;
        }
    }

    /// <summary>
    /// Converts a room.list message into summaries; a missing or non-array rooms field gives an
    /// empty list. Locked is true only for a JSON true, and absent numbers read as 0.
    /// </summary>
    public List<RoomSummary> ParseRoomList(JsonElement root)
    {
        var rooms = new List<RoomSummary>();
        if (!root.TryGetProperty("rooms", out var arr) || arr.ValueKind != JsonValueKind.Array) return rooms;
        foreach (var item in arr.EnumerateArray())
        {
            rooms.Add(new RoomSummary
            {
                Id = ReadString(item, "id"),
                Name = ReadString(item, "name"),
                Host = ReadString(item, "host"),
                Players = (int)ReadUInt32(item, "players"),
                Max = (int)ReadUInt32(item, "max"),
                Locked = item.TryGetProperty("locked", out var l) && l.ValueKind == JsonValueKind.True,
                GamePort = (int)ReadUInt32(item, "gamePort"),
                Salt = ReadString(item, "salt"),
                CreatedAt = ReadInt64(item, "createdAt")
            });
        }
        return rooms;
    }

    public async Task RequestRoomListAsync()
    {
        if (_signaling?.IsConnected != true) return;
        await _signaling.SendJsonAsync(new { type = "room.list" }).ConfigureAwait(false);
    }

    /// <summary>
    /// Looks up one room by asking for the full list and watching RoomsChanged. A list without the
    /// room does not complete the wait, so the result is either the match or null after timeoutMs.
    /// </summary>
    public async Task<RoomSummary?> FindRoomByIdAsync(string roomId, int timeoutMs = 6000)
    {
        await ConnectAsync().ConfigureAwait(false);
        // Trims and upper-cases the id, while the comparison below also ignores case, so " ab12 "
        // matches a room listed as AB12.
        var wanted = roomId.Trim().ToUpperInvariant();
        var tcs = new TaskCompletionSource<RoomSummary?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<List<RoomSummary>> handler = rooms =>
        {
            var found = rooms.FirstOrDefault(r => string.Equals(r.Id, wanted, StringComparison.OrdinalIgnoreCase));
            if (found is not null) tcs.TrySetResult(found);
        };
        // The handler is attached before the request is sent so a fast reply is not missed, and
        // the finally block removes it on every path.
        RoomsChanged += handler;
        try
        {
            await RequestRoomListAsync().ConfigureAwait(false);
            var winner = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)).ConfigureAwait(false);
            return winner == tcs.Task ? await tcs.Task.ConfigureAwait(false) : null;
        }
        finally
        {
            RoomsChanged -= handler;
        }
    }

    /// <summary>
    /// A null password becomes an empty string before the key is derived.
    /// </summary>
    public async Task JoinRoomByIdAsync(string roomId, string password)
    {
        var room = await FindRoomByIdAsync(roomId).ConfigureAwait(false);
        if (room is null)
            throw new InvalidOperationException("没有找到这个房间，请确认电脑端已创建房间，并且房号没有输错");
        await JoinRoomAsync(room, password ?? "").ConfigureAwait(false);
    }

    public async Task LeaveAsync()
    {
        await CleanupAsync(sendLeave: true).ConfigureAwait(false);
        SetState(SessionState.Idle);
    }

    /// <summary>
    /// Tears down the room and the signaling link in dependency order: stop the tick loop, send
    /// leave, dispose links, discovery, adapter and UDP, close signaling, then clear the room
    /// fields. Errors from join, leave and close are swallowed so teardown always runs to the end.
    /// </summary>
    private async Task CleanupAsync(bool sendLeave)
    {
        SetState(SessionState.Closing);
        // Stopping the loop and bumping the epoch first means any running NAT check will discard
        // its result, and the tick thread exits its next iteration.
        _running = false;
        _networkEpoch++;
        _natRunning = false;

        // Waits at most 800 ms for the tick thread; it sleeps 100 ms per pass, so it normally
        // exits well within that.
        try { _tickThread?.Join(800); } catch { }
        _tickThread = null;

        // Leave is sent before the socket is closed below, since there is no link to send it on
        // afterwards.
        if (sendLeave && _signaling?.IsConnected == true)
        {
            try { await _signaling.SendJsonAsync(new { type = "room.leave" }).ConfigureAwait(false); }
            catch { }
        }

        // ToArray takes a snapshot so links can be disposed while other threads still touch the
        // dictionary.
        foreach (var peer in _peers.Values.ToArray())
            peer.Dispose();
        _peers.Clear();
        _members.Clear();

        _discovery?.Dispose();
        _discovery = null;
        // room.closed 的清理可能与 Dispose/LeaveAsync 同时进行：只让一方关闭网卡，避免重复释放 Wintun 会话。
        Interlocked.Exchange(ref _tun, null)?.Dispose();
        _udp?.Dispose();
        _udp = null;

        try { if (_signaling is not null) await _signaling.CloseAsync().ConfigureAwait(false); }
        catch { }
        _signaling?.Dispose();
        _signaling = null;

        RoomId = "";
        RoomName = "";
        MyVirtualIp = "";
        RoomSecret = Array.Empty<byte>();
        RoomSaltB64 = "";
        IsHost = false;
        _nat = null;
    }

    /// <summary>
    /// Creates the UDP transport and tick loop, starts a NAT check in the background, and creates
    /// the adapter when enabled. The adapter is opened only when an address is given, as for the
    /// host; joiners open it later.
    /// </summary>
    private async Task StartLocalNetworkAsync(string? virtualIp)
    {
        // A new epoch marks any NAT check still running from an earlier transport as stale, and
        // resetting _lastNatAt makes the next periodic check due at once.
        _networkEpoch++;
        _lastNatAt = DateTime.MinValue;
        _udp = new UdpTransport(_options.PreferredUdpPort);
        _udp.PacketReceived += OnUdpPacket;
        StartTick();

        Log.Info($"本地 UDP 端口: {_udp.LocalPort}");
        // Not awaited; its result arrives later through NatChanged and a fresh candidate send.
        _ = RefreshNatAsync();

        if (_options.EnableTun)
        {
            _tun = new TunDevice(_options.AdapterName);
            _tun.PacketReceived += OnTunPacket;
            if (virtualIp is not null)
            {
                var ok = await Task.Run(() => _tun.Open(virtualIp, _options.Mtu)).ConfigureAwait(false);
                if (!ok) throw new InvalidOperationException("创建虚拟网卡失败，请确认以管理员身份运行");
            }
        }

        if (virtualIp is not null) MyVirtualIp = virtualIp;
    }

    /// <summary>
    /// Discovery needs the adapter, since announcements it captures are sent through _tun.Send;
    /// with no adapter or with the option off, _discovery stays null.
    /// </summary>
    private void StartDiscovery()
    {
        if (!_options.EnableDiscoveryBridge || _tun is null) return;
        _discovery = new DiscoveryBridge(_tun.Send);
        _discovery.AnnouncementReceived += OnLocalAnnouncement;
        _discovery.Start();
    }

    /// <summary>
    /// A LAN announcement captured locally. The host also extracts the game's port from it and
    /// tells the server whenever that port changes, and every client forwards the raw payload to
    /// all peers.
    /// </summary>
    private void OnLocalAnnouncement(byte[] payload, IPAddress source)
    {
        // 房主从公告中读取游戏实际监听端口，同步给房间成员
        if (IsHost)
        {
            var port = ParseAnnouncementPort(payload);
            if (port > 0 && port != GamePort)
            {
                GamePort = port;
                Log.Info($"检测到游戏局域网端口: {port}");
                StateChanged?.Invoke();
                try
                {
                    _ = _signaling?.SendJsonAsync(new { type = "room.port", gamePort = port });
                }
                catch { }
            }
        }

        // Forwarding happens for host and members alike, whether or not a port was found.
        foreach (var peer in _peers.Values)
            peer.SendDiscovery(payload);
    }

    /// <summary>
    /// Pulls the digits between the [AD] and [/AD] markers in the UTF-8 text, e.g.
    /// "...[AD]7777[/AD]..." gives 7777. Returns 0 when a marker is missing, the value is empty or
    /// longer than 5 characters, not an integer, or outside 1–65535, e.g. "99999".
    /// </summary>
    private static int ParseAnnouncementPort(byte[] payload)
    {
        var text = Encoding.UTF8.GetString(payload);
        const string start = "[AD]";
        const string end = "[/AD]";
        var i = text.IndexOf(start, StringComparison.Ordinal);
        if (i < 0) return 0;
        i += start.Length;
        // The end marker is searched only after the start marker, so an end marker appearing
        // earlier in the text is not used.
        var j = text.IndexOf(end, i, StringComparison.Ordinal);
        if (j <= i) return 0;
        var value = text.Substring(i, j - i);
        if (value.Length < 1 || value.Length > 5) return 0;
        if (!int.TryParse(value, out var port)) return 0;
        if (port <= 0 || port > 65535) return 0;
        return port;
    }

    /// <summary>
    /// Idempotent while _running is true; CleanupAsync clears the flag so a later call starts a new
    /// thread.
    /// </summary>
    private void StartTick()
    {
        if (_running) return;
        _running = true;
        _tickThread = new Thread(TickLoop) { IsBackground = true, Name = "LanLink-Tick" };
        _tickThread.Start();
    }

    /// <summary>
    /// Every 100 ms: advances each link's timers and relay flag, starts a NAT check when a room
    /// secret exists and the last one is over 30 seconds old, and resends candidates every 30
    /// seconds while links exist. Exceptions are logged so the loop keeps running.
    /// </summary>
    private void TickLoop()
    {
        while (_running)
        {
            try
            {
                var now = DateTime.UtcNow;
                foreach (var p in _peers.Values)
                {
                    p.Tick(now);
                    p.SetRelayAvailable(_signaling?.IsConnected == true);
                }

                // RoomSecret is empty outside a room, so periodic NAT checks only run while
                // joining or in a room.
                if (_udp is not null && RoomSecret.Length > 0 && now - _lastNatAt > TimeSpan.FromSeconds(30) && !_natRunning)
                    _ = RefreshNatAsync();

                // _lastCandidatesAt begins at MinValue, so the first pass with at least one link
                // sends candidates at once.
                if (now - _lastCandidatesAt > TimeSpan.FromSeconds(30) && _peers.Count > 0)
                {
                    _lastCandidatesAt = now;
                    SendCandidatesToAll();
                }
            }
            catch (Exception ex)
            {
                Log.Exception("tick", ex);
            }
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Forces a check now and marks the periodic one as due; when a check is already running it
    /// returns at once without waiting for it.
    /// </summary>
    public async Task RefreshNatNowAsync()
    {
        _lastNatAt = DateTime.MinValue;
        await RefreshNatAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Runs NAT analysis on the current transport. The report is kept, announced and used for
    /// candidates only when neither the epoch nor the transport changed during the await, otherwise
    /// it is dropped.
    /// </summary>
    private async Task RefreshNatAsync()
    {
        if (_udp is null || _natRunning) return;
        var udp = _udp;
        // The epoch and transport are captured before awaiting; comparing them afterwards detects
        // a cleanup or restart that happened in between.
        var epoch = _networkEpoch;
        _natRunning = true;
        try
        {
            var report = await NatAnalyzer.AnalyzeAsync(udp).ConfigureAwait(false);
            if (epoch != _networkEpoch || !ReferenceEquals(_udp, udp)) return;
            _nat = report;
            _lastNatAt = DateTime.UtcNow;
            Log.Info($"NAT 检测: {report.Summary} 公网={report.PublicAddress}:{report.PublicPort}");
            NatChanged?.Invoke();
            SendCandidatesToAll();
        }
        catch (Exception ex)
        {
            Log.Exception("NAT 分析", ex);
        }
        finally
        {
            // A stale run leaves the flag alone, because cleanup already reset it and a newer run
            // may have set it again.
            if (epoch == _networkEpoch) _natRunning = false;
        }
    }

    /// <summary>
    /// Before the first NAT report finishes, candidates come from a placeholder report of type
    /// Unknown, so only what BuildCandidates makes from that and the local port is offered.
    /// </summary>
    private List<Candidate> CurrentCandidates()
    {
        if (_udp is null) return new List<Candidate>();
        var report = _nat ?? new NatReport { Type = NatType.Unknown, Summary = "检测中" };
        return NatAnalyzer.BuildCandidates(report, _udp.LocalPort);
    }

    /// <summary>
    /// Targets every roster member except this client; skipped when signaling is down, when no room
    /// secret exists, or when there is no one else.
    /// </summary>
    public void SendCandidatesToAll()
    {
        if (_signaling?.IsConnected != true || RoomSecret.Length == 0) return;
        var targets = _members.Keys.Where(id => id != MyPeerId).ToList();
        if (targets.Count == 0) return;
        SendCandidates(targets);
    }

    public void SendCandidatesTo(uint peerId)
    {
        if (_signaling?.IsConnected != true || RoomSecret.Length == 0) return;
        SendCandidates(new List<uint> { peerId });
    }

    /// <summary>
    /// Serializes candidates into the peer.candidates message with the current Unix time in
    /// seconds. The send is not awaited, so only synchronous errors reach the log here.
    /// </summary>
    private void SendCandidates(List<uint> targets)
    {
        try
        {
            var cands = CurrentCandidates()
                .Select(c => new { kind = c.Kind, addr = c.Address, port = c.Port, priority = c.Priority, source = c.Source })
                .ToList();
            _ = _signaling!.SendJsonAsync(new
            {
                type = "peer.candidates",
                targets,
                candidates = cands,
                ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
        }
        catch (Exception ex) { Log.Exception("send candidates", ex); }
    }

    /// <summary>
    /// Adds or replaces roster entries from a members array and creates links for everyone but this
    /// client; a value that is not an array is ignored.
    /// </summary>
    private void ParseMembers(JsonElement members)
    {
        if (members.ValueKind != JsonValueKind.Array) return;
        foreach (var item in members.EnumerateArray())
        {
            var info = new MemberInfo
            {
                PeerId = ReadUInt32(item, "peerId"),
                Nick = ReadString(item, "nick"),
                VirtualIp = ReadString(item, "virtualIp"),
                IsHost = item.TryGetProperty("isHost", out var h) && h.ValueKind == JsonValueKind.True,
                JoinedAt = ReadInt64(item, "joinedAt")
            };
            _members[info.PeerId] = info;
            // Depends on MyPeerId from welcome; otherwise this client's own entry would get a link
            // to itself.
            if (info.PeerId != MyPeerId) EnsurePeer(info);
        }
    }

    /// <summary>
    /// Applies a join or leave for one member. Any action other than "leave" counts as an upsert. A
    /// brand-new link triggers a candidate send and a punch request to the server; an update to a
    /// known peer only refreshes the roster.
    /// </summary>
    private void HandleMemberEvent(JsonElement root)
    {
        var action = ReadString(root, "action");
        if (!root.TryGetProperty("member", out var m)) return;
        var info = new MemberInfo
        {
            PeerId = ReadUInt32(m, "peerId"),
            Nick = ReadString(m, "nick"),
            VirtualIp = ReadString(m, "virtualIp"),
            IsHost = m.TryGetProperty("isHost", out var h) && h.ValueKind == JsonValueKind.True,
            JoinedAt = ReadInt64(m, "joinedAt")
        };

        // Leave removes both the roster entry and the link, disposing the link; a leave for an
        // unknown id just raises MembersChanged.
        if (action == "leave")
        {
            _members.TryRemove(info.PeerId, out _);
            if (_peers.TryRemove(info.PeerId, out var p)) p.Dispose();
        }
        else
        {
            _members[info.PeerId] = info;
            if (info.PeerId != MyPeerId && EnsurePeer(info))
            {
                SendCandidatesTo(info.PeerId);
                _ = _signaling?.SendJsonAsync(new { type = "peer.punch", peerId = info.PeerId });
            }
        }
        RaiseMembers();
    }

    /// <summary>
    /// Returns true only when a new link was created and started. The TryAdd check covers two
    /// threads racing for the same id: the loser disposes its unused link.
    /// </summary>
    private bool EnsurePeer(MemberInfo info)
    {
        if (_peers.ContainsKey(info.PeerId)) return false;
        var peer = new PeerLink(this, info);
        peer.Changed += p => PeerChanged?.Invoke(p);
        if (!_peers.TryAdd(info.PeerId, peer))
        {
            peer.Dispose();
            return false;
        }
        peer.SetRelayAvailable(_signaling?.IsConnected == true);
        peer.Start();
        return true;
    }

    /// <summary>
    /// Candidates from a sender without a link are ignored; otherwise the parsed list is merged
    /// into that peer's link, with missing numbers read as 0 and missing strings as empty.
    /// </summary>
    private void HandleCandidates(JsonElement root)
    {
        var from = ReadUInt32(root, "fromPeerId");
        if (!_peers.TryGetValue(from, out var peer)) return;
        if (!root.TryGetProperty("candidates", out var arr) || arr.ValueKind != JsonValueKind.Array) return;
        var list = new List<Candidate>();
        foreach (var item in arr.EnumerateArray())
        {
            list.Add(new Candidate
            {
                Kind = ReadString(item, "kind"),
                Address = ReadString(item, "addr"),
                Port = (int)ReadUInt32(item, "port"),
                Priority = (int)ReadUInt32(item, "priority"),
                Source = ReadString(item, "source")
            });
        }
        peer.MergeCandidates(list);
    }

    /// <summary>
    /// The peers array holds bare peer ids; each known link other than this client's gets a punch
    /// boost, and unknown ids are skipped.
    /// </summary>
    private void HandlePunchDirective(JsonElement root)
    {
        if (!root.TryGetProperty("peers", out var arr) || arr.ValueKind != JsonValueKind.Array) return;
        foreach (var item in arr.EnumerateArray())
        {
            var id = item.GetUInt32();
            if (id == MyPeerId) continue;
            if (_peers.TryGetValue(id, out var peer)) peer.RequestPunchBoost();
        }
    }

    /// <summary>
    /// The server closed the room: no leave is sent, and the state moves to Idle only after cleanup
    /// finishes.
    /// </summary>
    private void HandleRoomClosed(JsonElement root)
    {
        var reason = ReadString(root, "reason");
        Notify(reason == "host-left" ? "房主已解散房间" : "房间已关闭");
        // ContinueWith runs even when cleanup faults, so the session still returns to Idle.
        _ = CleanupAsync(sendLeave: false).ContinueWith(_ => SetState(SessionState.Idle));
    }

    private void RaiseMembers() => MembersChanged?.Invoke();

    /// <summary>
    /// Packets are matched to a link by the sender id inside the packet; unknown senders are
    /// dropped, and handler exceptions are logged instead of reaching the transport.
    /// </summary>
    private void OnUdpPacket(LanPacket packet, IPEndPoint? remote, bool viaRelay)
    {
        if (!_peers.TryGetValue(packet.SrcPeerId, out var peer)) return;
        try { peer.HandlePacket(packet, remote, viaRelay); }
        catch (Exception ex) { Log.Exception("peer packet", ex); }
    }

    /// <summary>
    /// Routes an IPv4 packet read from the adapter. Packets addressed to this client are dropped,
    /// multicast and broadcast go to every link, and unicast goes to the first link whose member's
    /// virtual IP equals the destination, with no match meaning drop.
    /// </summary>
    private void OnTunPacket(byte[] packet)
    {
        Interlocked.Increment(ref PacketsSentToPeers);
        var header = Ipv4Packet.Parse(packet);
        if (header is null) return;
        if (header.Destination.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return;
        if (header.Destination.ToString() == MyVirtualIp) return;

        if (Ipv4Packet.IsMulticastOrBroadcast(header.Destination))
        {
            foreach (var peer in _peers.Values)
                peer.SendData(packet);
            return;
        }

        var dst = header.Destination.ToString();
        foreach (var peer in _peers.Values)
        {
            if (peer.Member.VirtualIp == dst)
            {
                peer.SendData(packet);
                return;
            }
        }
    }

    /// <summary>
    /// Writes a packet from a peer into the adapter only when it is addressed to this client's
    /// virtual IP or to a multicast or broadcast address; anything else is dropped.
    /// </summary>
    public void OnPeerIpPacket(PeerLink peer, byte[] packet)
    {
        PacketsReceivedFromPeers++;
        var header = Ipv4Packet.Parse(packet);
        if (header is null) return;
        var dst = header.Destination.ToString();
        if (dst != MyVirtualIp && !Ipv4Packet.IsMulticastOrBroadcast(header.Destination)) return;
        _tun?.Send(packet);
    }

    /// <summary>
    /// App packets reach subscribers only while the link's path is P2P; packets arriving over any
    /// other path are dropped here.
    /// </summary>
    internal void OnPeerAppPacket(PeerLink peer, PacketType type, byte[] payload)
    {
        if (peer.Path != PathKind.P2P) return;
        AppPacketReceived?.Invoke(peer, type, payload);
    }

    /// <summary>
    /// Returns false for types that are not app data or for an unknown peer; otherwise the link's
    /// own result is returned.
    /// </summary>
    public bool SendApp(uint peerId, PacketType type, byte[] payload)
    {
        if (!PacketTypes.IsAppData(type)) return false;
        if (!_peers.TryGetValue(peerId, out var peer)) return false;
        return peer.SendApp(type, payload);
    }

    /// <summary>
    /// Returns how many P2P links accepted the packet, e.g. 3 links with 2 on P2P gives at most 2.
    /// </summary>
    public int SendAppToP2P(PacketType type, byte[] payload)
    {
        if (!PacketTypes.IsAppData(type)) return 0;
        var sent = 0;
        foreach (var peer in _peers.Values)
        {
            if (peer.Path == PathKind.P2P && peer.SendApp(type, payload)) sent++;
        }
        return sent;
    }

    public bool IsPeerP2P(uint peerId) => _peers.TryGetValue(peerId, out var p) && p.Path == PathKind.P2P;

    /// <summary>
    /// Bypasses the routing in OnTunPacket; an unknown id is ignored without counting.
    /// </summary>
    public void SendRawToPeer(uint peerId, byte[] ipPacket)
    {
        if (!_peers.TryGetValue(peerId, out var peer)) return;
        peer.SendData(ipPacket);
        Interlocked.Increment(ref PacketsSentToPeers);
    }

    public bool InjectToTun(byte[] ipPacket)
    {
        return _tun?.Send(ipPacket) ?? false;
    }

    public void OnPeerDiscovery(PeerLink peer, byte[] payload)
    {
        _discovery?.Inject(peer.Member.VirtualIp, payload);
    }

    /// <summary>
    /// Wraps a packet for relay through the signaling socket: type byte 1, then the destination id
    /// big-endian, e.g. id 0x01020304 gives bytes 1,1,2,3,4 before the payload. Packets over 1500
    /// bytes or a disconnected link mean the packet is dropped.
    /// </summary>
    public void RelaySend(uint destinationPeerId, byte[] packet)
    {
        var sig = _signaling;
        if (sig == null || !sig.IsConnected) return;
        if (packet.Length > 1500) return; // 单 WebSocket 帧有上限
        // The frame is 5 header bytes longer than the packet; OnRelayBinary strips the same 5
        // bytes on the receiving side.
        var frame = new byte[5 + packet.Length];
        frame[0] = 1;
        frame[1] = (byte)(destinationPeerId >> 24);
        frame[2] = (byte)(destinationPeerId >> 16);
        frame[3] = (byte)(destinationPeerId >> 8);
        frame[4] = (byte)destinationPeerId;
        Buffer.BlockCopy(packet, 0, frame, 5, packet.Length);
        _ = sig.SendBinaryAsync(frame);
    }

    /// <summary>
    /// Copies a point-in-time view of one link's counters and path; an unknown id gives a default
    /// PeerStats instead of null.
    /// </summary>
    public PeerStats GetPeerStats(uint peerId)
    {
        if (_peers.TryGetValue(peerId, out var peer))
        {
            return new PeerStats
            {
                PeerId = peer.Member.PeerId,
                Nick = peer.Member.Nick,
                VirtualIp = peer.Member.VirtualIp,
                IsHost = peer.Member.IsHost,
                Path = peer.Path,
                RttMs = peer.RttMs,
                LossPercent = peer.LossPercent,
                DirectEndpoint = peer.DirectEndpoint,
                RelayAvailable = peer.RelayAvailable,
                SecureReady = peer.SecureReady,
                PacketsSent = peer.PacketsSent,
                PacketsReceived = peer.PacketsReceived,
                BytesSent = peer.BytesSent,
                BytesReceived = peer.BytesReceived
            };
        }

        return new PeerStats();
    }

    /// <summary>
    /// Public fields so callers can read or increment them with Interlocked.
    /// </summary>
    public long PacketsReceivedFromPeers;
    public long PacketsSentToPeers;

    /// <summary>
    /// Returns the string value, the raw text for a number (so 42 becomes "42"), or "" when the
    /// property is absent or has any other kind.
    /// </summary>
    private static string ReadString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var v)) return "";
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.ToString(),
            _ => ""
        };
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string; anything absent, negative, fractional or out of
    /// range for uint becomes 0.
    /// </summary>
    private static uint ReadUInt32(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetUInt32(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && uint.TryParse(v.GetString(), out var n2)) return n2;
        return 0;
    }

    /// <summary>
    /// Big-endian read of four bytes; the caller must ensure offset+3 is inside the array, which
    /// the length check in OnRelayBinary does.
    /// </summary>
    private static uint ReadUInt32At(byte[] data, int offset)
    {
        return ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
    }

    /// <summary>
    /// Same rules as ReadUInt32 for a 64-bit signed value, with 0 as the fallback.
    /// </summary>
    private static long ReadInt64(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var n2)) return n2;
        return 0;
    }

    /// <summary>
    /// Idempotent through _disposed, which also silences OnSignalClosed. Cleanup is started without
    /// waiting, and the direct disposals that follow cover whatever it has not reached yet.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _ = CleanupAsync(sendLeave: false); } catch { }
        try { _signaling?.Dispose(); } catch { }
        try { _udp?.Dispose(); } catch { }
        try { _tun?.Dispose(); } catch { }
        try { _discovery?.Dispose(); } catch { }
    }
}
