// 替身：代替 LanLink 的信令/中继服务器与 NatAnalyzer 所列的公共 STUN 服务器（这些机器上拿不到）。
// 只实现客户端 RoomSession/SignalingClient 说的协议（见 shared/PROTOCOL.md）：状态全在内存，不持久化，
// 除加入房间时的口令校验外不做鉴权。
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LanLink.StubServer;

public sealed class StandInServer : IAsyncDisposable
{
    private sealed class Client
    {
        public uint PeerId;
        public WebSocket Ws = null!;
        public readonly SemaphoreSlim SendLock = new(1, 1);
        public string Nick = "";
        public Room? Room;
        public string VirtualIp = "";
        public long JoinedAt;
        public object Member => new { peerId = PeerId, nick = Nick, virtualIp = VirtualIp, isHost = Room?.Host == this, joinedAt = JoinedAt };
    }

    private sealed class Room
    {
        public string Id = "", Name = "", Salt = "", Verifier = "";
        public int Max, GamePort;
        public bool Locked;
        public long CreatedAt;
        public Client Host = null!;
        public readonly List<Client> Members = new();
        public object Info => new { id = Id, name = Name, gamePort = GamePort, max = Max, locked = Locked };
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, Room> _rooms = new();
    private readonly UdpClient _stun;
    private uint _nextPeerId = 1000;

    public WebApplication App { get; }
    public string WsUrl { get; }
    public int StunPort { get; }

    private StandInServer(WebApplication app, UdpClient stun)
    {
        App = app;
        _stun = stun;
        StunPort = ((IPEndPoint)stun.Client.LocalEndPoint!).Port;
        WsUrl = app.Urls.First().Replace("http://", "ws://") + "/__lanlink/ws";
    }

    /// <summary>按命令行启动：--urls 给 WebSocket 地址（端口 0 = 任意空闲端口），--stun-port 给 STUN 的 UDP 端口。</summary>
    public static async Task<StandInServer> StartAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();
        var stun = new UdpClient(new IPEndPoint(IPAddress.Any, builder.Configuration.GetValue("stun-port", 3478)));
        StandInServer? server = null;
        app.Map("/__lanlink/ws", async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            await server!.ServeAsync(await ctx.WebSockets.AcceptWebSocketAsync());
        });
        await app.StartAsync();
        server = new StandInServer(app, stun);
        _ = server.StunLoop();
        return server;
    }

    /// <summary>STUN Binding：回一个 XOR-MAPPED-ADDRESS，内容是请求的来源地址。</summary>
    private async Task StunLoop()
    {
        while (true)
        {
            UdpReceiveResult r;
            try { r = await _stun.ReceiveAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            var req = r.Buffer;
            if (req.Length < 20 || req[0] != 0x00 || req[1] != 0x01) continue;
            var resp = new byte[32];
            resp[0] = 0x01; resp[1] = 0x01; resp[3] = 12;
            Buffer.BlockCopy(req, 4, resp, 4, 16); // magic cookie + transaction id
            resp[21] = 0x20; resp[23] = 8; resp[25] = 0x01;
            resp[26] = (byte)((r.RemoteEndPoint.Port >> 8) ^ 0x21);
            resp[27] = (byte)((r.RemoteEndPoint.Port & 0xFF) ^ 0x12);
            var addr = r.RemoteEndPoint.Address.MapToIPv4().GetAddressBytes();
            for (int i = 0; i < 4; i++) resp[28 + i] = (byte)(addr[i] ^ req[4 + i]);
            try { await _stun.SendAsync(resp, r.RemoteEndPoint); } catch (SocketException) { }
        }
    }

    private async Task ServeAsync(WebSocket ws)
    {
        var me = new Client { Ws = ws };
        lock (_gate) me.PeerId = ++_nextPeerId;
        await SendAsync(me, new { t = "welcome", peerId = me.PeerId });
        var buf = new byte[64 * 1024];
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                int n = 0;
                WebSocketReceiveResult res;
                do
                {
                    res = await ws.ReceiveAsync(new ArraySegment<byte>(buf, n, buf.Length - n), CancellationToken.None);
                    n += res.Count;
                } while (!res.EndOfMessage && n < buf.Length);
                if (res.MessageType == WebSocketMessageType.Close) break;
                if (res.MessageType == WebSocketMessageType.Binary) await RelayAsync(me, buf.AsSpan(0, n).ToArray());
                else
                {
                    using var doc = JsonDocument.Parse(buf.AsMemory(0, n));
                    await HandleAsync(me, doc.RootElement);
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or JsonException or OperationCanceledException) { }
        await LeaveAsync(me);
        if (ws.State == WebSocketState.CloseReceived)
            try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch { }
    }

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static int Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    private static object Error(string code, string message) => new { t = "error", code, message };

    private async Task HandleAsync(Client me, JsonElement msg)
    {
        var sends = new List<(Client, object)>();
        switch (Str(msg, "type"))
        {
            case "hello":
                me.Nick = Str(msg, "nick");
                break;
            case "room.list":
                lock (_gate)
                    sends.Add((me, new
                    {
                        t = "room.list",
                        rooms = _rooms.Values.Select(r => new { id = r.Id, name = r.Name, host = r.Host.Nick, players = r.Members.Count, max = r.Max, locked = r.Locked, gamePort = r.GamePort, salt = r.Salt, createdAt = r.CreatedAt }).ToList()
                    }));
                break;
            case "room.create":
            {
                await LeaveAsync(me);
                lock (_gate)
                {
                    var id = Str(msg, "roomId");
                    if (id.Length > 0 && _rooms.ContainsKey(id)) { sends.Add((me, Error("room-taken", "房号已被占用，请换一个"))); break; }
                    while (id.Length == 0 || _rooms.ContainsKey(id)) id = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6);
                    var room = new Room
                    {
                        Id = id, Name = Str(msg, "name"), Salt = Str(msg, "salt"), Verifier = Str(msg, "verifier"),
                        Max = Int(msg, "maxPlayers"), GamePort = Int(msg, "gamePort"), Host = me,
                        Locked = msg.TryGetProperty("locked", out var l) && l.ValueKind == JsonValueKind.True,
                        CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    };
                    _rooms[id] = room;
                    Enter(me, room, "10.88.0.1");
                    sends.Add((me, new { t = "room.created", room = room.Info, self = new { virtualIp = me.VirtualIp }, members = new[] { me.Member } }));
                }
                break;
            }
            case "room.join":
            {
                await LeaveAsync(me);
                lock (_gate)
                {
                    if (!_rooms.TryGetValue(Str(msg, "roomId").ToUpperInvariant(), out var room)) { sends.Add((me, Error("room-not-found", "房间不存在或已解散"))); break; }
                    if (room.Members.Count >= room.Max) { sends.Add((me, Error("room-full", "房间已满"))); break; }
                    if (!ProofMatches(Str(msg, "proof"), room.Verifier)) { sends.Add((me, Error("bad-password", "房间密码错误"))); break; }
                    var ip = Enumerable.Range(2, 253).Select(i => "10.88.0." + i).FirstOrDefault(a => room.Members.All(m => m.VirtualIp != a));
                    if (ip is null) { sends.Add((me, Error("room-full", "房间已满"))); break; }
                    Enter(me, room, ip);
                    foreach (var other in room.Members.Where(m => m != me)) sends.Add((other, new { t = "room.member", action = "join", member = me.Member }));
                    sends.Add((me, new { t = "room.joined", room = room.Info, self = new { virtualIp = ip }, members = room.Members.Select(m => m.Member).ToList() }));
                }
                break;
            }
            case "room.leave":
                await LeaveAsync(me);
                break;
            case "room.port":
                lock (_gate)
                {
                    if (me.Room?.Host != me) break;
                    me.Room.GamePort = Int(msg, "gamePort");
                    foreach (var other in me.Room.Members.Where(m => m != me)) sends.Add((other, new { t = "room.port", gamePort = me.Room.GamePort }));
                }
                break;
            case "peer.candidates":
                lock (_gate)
                {
                    if (me.Room is null || !msg.TryGetProperty("targets", out var targets) || !msg.TryGetProperty("candidates", out var cands)) break;
                    var ids = targets.EnumerateArray().Select(t => t.GetUInt32()).ToHashSet();
                    foreach (var other in me.Room.Members.Where(m => m != me && ids.Contains(m.PeerId)))
                        sends.Add((other, new { t = "peer.candidates", fromPeerId = me.PeerId, candidates = cands.Clone() }));
                }
                break;
            case "peer.punch":
                lock (_gate)
                {
                    var other = me.Room?.Members.FirstOrDefault(m => m != me && m.PeerId == (uint)Int(msg, "peerId"));
                    if (other is null) break;
                    var punch = new { t = "peer.punch", peers = new[] { me.PeerId, other.PeerId } };
                    sends.Add((me, punch));
                    sends.Add((other, punch));
                }
                break;
        }
        foreach (var (c, m) in sends) await SendAsync(c, m);
    }

    private static bool ProofMatches(string proof, string verifier)
    {
        try
        {
            var hash = SHA256.HashData(Encoding.ASCII.GetBytes("lanlink-verifier").Concat(Convert.FromBase64String(proof)).ToArray());
            return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(verifier));
        }
        catch (FormatException) { return false; }
    }

    private static void Enter(Client c, Room room, string ip)
    {
        c.Room = room;
        c.VirtualIp = ip;
        c.JoinedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        room.Members.Add(c);
    }

    /// <summary>离开房间（主动 room.leave、开新房/加入别的房间前，或断线）；房主离开即解散房间。</summary>
    private async Task LeaveAsync(Client me)
    {
        var sends = new List<(Client, object)>();
        lock (_gate)
        {
            var room = me.Room;
            if (room is null) return;
            var member = me.Member;
            room.Members.Remove(me);
            me.Room = null;
            if (room.Host == me)
            {
                _rooms.Remove(room.Id);
                foreach (var other in room.Members) { other.Room = null; sends.Add((other, new { t = "room.closed", reason = "host-left" })); }
            }
            else
                foreach (var other in room.Members) sends.Add((other, new { t = "room.member", action = "leave", member }));
        }
        foreach (var (c, m) in sends) await SendAsync(c, m);
    }

    /// <summary>二进制中继：[1][目标 peerId][包] 转给同房间成员，改写为 [1][来源 peerId][包]。</summary>
    private async Task RelayAsync(Client me, byte[] frame)
    {
        if (frame.Length < 5 || frame[0] != 1) return;
        var dst = (uint)(frame[1] << 24 | frame[2] << 16 | frame[3] << 8 | frame[4]);
        Client? target;
        lock (_gate) target = me.Room?.Members.FirstOrDefault(m => m.PeerId == dst && m != me);
        if (target is null) return;
        frame[1] = (byte)(me.PeerId >> 24); frame[2] = (byte)(me.PeerId >> 16); frame[3] = (byte)(me.PeerId >> 8); frame[4] = (byte)me.PeerId;
        await SendAsync(target, frame, WebSocketMessageType.Binary);
    }

    private static Task SendAsync(Client c, object message) =>
        SendAsync(c, JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text);

    private static async Task SendAsync(Client c, byte[] data, WebSocketMessageType type)
    {
        await c.SendLock.WaitAsync();
        try { if (c.Ws.State == WebSocketState.Open) await c.Ws.SendAsync(data, type, true, CancellationToken.None); }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
        finally { c.SendLock.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        _stun.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
    }
}
