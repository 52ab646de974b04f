/*
 * Plain data types shared by the room session, NAT analysis and the UI. They carry no logic apart
 * from the computed PlayersText and Candidate.Key, and all are immutable except
 * RoomSessionOptions, whose settable properties hold the defaults used to start a session.
 */
using System.Net.Sockets;
using LanLink.Core.Protocol;

namespace LanLink.Core;

/// <summary>房间信息。</summary>
public sealed class RoomSummary
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public int Players { get; init; }
    public int Max { get; init; }
    public string Host { get; init; } = "";
    public bool Locked { get; init; }
    public int GamePort { get; init; }
    public string Salt { get; init; } = "";
    public long CreatedAt { get; init; }
    /// <summary>
    /// Display form, e.g. Players 3 and Max 8 give "3/8".
    /// </summary>
    public string PlayersText => $"{Players}/{Max}";
}

/// <summary>成员信息。</summary>
public sealed class MemberInfo
{
    public uint PeerId { get; init; }
    public string Nick { get; init; } = "";
    public string VirtualIp { get; init; } = "";
    public bool IsHost { get; init; }
    public long JoinedAt { get; init; }
}

/// <summary>一个本机候选端点（服务器反射 + STUN）。</summary>
public sealed class Candidate
{
    /// <summary>
    /// NatAnalyzer.BuildCandidates sets this to host, srflx or pred; a candidate built without a
    /// Kind gets srflx.
    /// </summary>
    public string Kind { get; init; } = "srflx";
    public string Address { get; init; } = "";
    public int Port { get; init; }
    /// <summary>
    /// Higher values sort first; BuildCandidates uses 100 for local, 70 for observed, 50 for
    /// stepped predictions and 45 for the nearby window.
    /// </summary>
    public int Priority { get; init; }
    public string Source { get; init; } = "";

    public string Key => Address + ":" + Port;
}

/// <summary>一次 STUN 绑定观测。</summary>
public sealed class StunObservation
{
    public string Server { get; init; } = "";
    public string Address { get; init; } = "";
    public int Port { get; init; }
    public int RttMs { get; init; }
    /// <summary>
    /// Defaults to the UTC creation time; BuildCandidates uses it to pick the latest observation
    /// for each address.
    /// </summary>
    public DateTime At { get; init; } = DateTime.UtcNow;
}

/// <summary>NAT 分析报告。</summary>
public sealed class NatReport
{
    public NatType Type { get; init; }
    public string Summary { get; init; } = "未检测";
    public string PublicAddress { get; init; } = "";
    public int PublicPort { get; init; }
    /// <summary>观测到的端口步进（对称 NAT）。</summary>
    public int PortStep { get; init; }
    /// <summary>
    /// Holds only the observations that returned a result, at most two from AnalyzeAsync, in
    /// completion order.
    /// </summary>
    public IReadOnlyList<StunObservation> Observations { get; init; } = Array.Empty<StunObservation>();
    public DateTime At { get; init; } = DateTime.UtcNow;
}

/// <summary>界面显示用的链路状态。</summary>
public sealed class PeerStats
{
    public uint PeerId { get; init; }
    public string Nick { get; init; } = "";
    public string VirtualIp { get; init; } = "";
    public bool IsHost { get; init; }
    public PathKind Path { get; init; }
    public int RttMs { get; init; }
    public double LossPercent { get; init; }
    public string DirectEndpoint { get; init; } = "";
    public bool RelayAvailable { get; init; }
    public bool SecureReady { get; init; }
    public long PacketsSent { get; init; }
    public long PacketsReceived { get; init; }
    public long BytesSent { get; init; }
    public long BytesReceived { get; init; }
    public DateTime UpdatedAt { get; init; } = DateTime.UtcNow;
}

/// <summary>房间会话创建选项。</summary>
public sealed class RoomSessionOptions
{
    public string ServerUrl { get; set; } = "wss://lanlink-server.example/__lanlink/ws";
    public string ServerUdpHost { get; set; } = "203.0.113.7";
    public int ServerUdpPort { get; set; } = 7801;
    public int PreferredUdpPort { get; set; } = 45777;
    /// <summary>
    /// MTU applied to the virtual adapter.
    /// </summary>
    public int Mtu { get; set; } = 1400;
    public string Nickname { get; set; } = "玩家";
    public bool ForceRelay { get; set; } = false;
    /// <summary>启用发现桥（UDP 多播/广播合成为虚拟 IP 单播）。</summary>
    public bool EnableDiscoveryBridge { get; set; } = true;
    /// <summary>启用虚拟网卡。</summary>
    public bool EnableTun { get; set; } = true;
    public string AdapterName { get; set; } = "LanLink";
    /// <summary>
    /// Only the first three octets, e.g. 10.88.0; the firewall rules and the broadcast check write
    /// this same prefix as literals.
    /// </summary>
    public string VirtualSubnet { get; set; } = "10.88.0";
}
