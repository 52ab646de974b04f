/*
 * View-model row for one room member, turning member data and an optional link into display text
 * and brushes for the member list and diagnostics table. Update fills every field from live
 * MemberInfo and PeerLink data, and UpdatePreview fills the same fields from plain values. Both
 * end in a single change notification with an empty property name, so bound views re-read
 * everything at once. SetSpeaking is the lightweight path that raises only Speaking. Avatar colour
 * is a deterministic hash of the nickname into a fixed palette, and every path-state brush is a
 * static instance shared by all rows.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using LanLink.Core;

namespace LanLink.Desktop;

/// <summary>成员列表/诊断表里的一行（UI 视图模型）。</summary>
public sealed class PeerRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public uint PeerId { get; private set; }
    public string Nick { get; private set; } = "";
    public string Initial { get; private set; } = "?";
    public string VirtualIp { get; private set; } = "";
    public bool IsHost { get; private set; }
    public bool IsSelf { get; private set; }
    public string RoleText { get; private set; } = "玩家";

    /// <summary>头像底色（按昵称稳定散列到一组低调色）。</summary>
    public Brush AvatarBrush { get; private set; } = AvatarPalette[0];

    public string PathText { get; private set; } = "连接中";
    /// <summary>
    /// The initial brushes match the default "连接中" text, so a row that has not been updated yet
    /// shows the waiting style.
    /// </summary>
    public Brush PathForeground { get; private set; } = WaitFg;
    public Brush PathBackground { get; private set; } = WaitBg;
    public Brush PathBorder { get; private set; } = WaitBorder;
    public string MetricText { get; private set; } = "";
    public string TrafficText { get; private set; } = "";
    public string Endpoint { get; private set; } = "";

    /// <summary>当前是否在说话。</summary>
    public bool Speaking { get; private set; }

    /// <summary>设置说话态，变化时只通知 Speaking 属性（轻量，不重建整行）。</summary>
    public void SetSpeaking(bool speaking)
    {
        if (Speaking == speaking) return;
        Speaking = speaking;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Speaking)));
    }

    /// <summary>
    /// Overwrites every displayed property except Speaking and raises one notification at the end.
    /// A null peer means no link exists yet, and that case is shown as key negotiation in progress.
    /// </summary>
    public void Update(MemberInfo member, bool isSelf, PeerLink? peer)
    {
        PeerId = member.PeerId;
        Nick = member.Nick;
        VirtualIp = member.VirtualIp;
        IsHost = member.IsHost;
        IsSelf = isSelf;
        RoleText = isSelf
            ? (member.IsHost ? "房主 · 我" : "玩家 · 我")
            : (member.IsHost ? "房主" : "玩家");
        // Takes the first character after trimming. Empty or whitespace-only nicknames fall back
        // to "?", since slicing an empty string would throw.
        Initial = string.IsNullOrWhiteSpace(Nick) ? "?" : Nick.Trim()[..1].ToUpperInvariant();
        // For example, nick "ab" hashes to 97*31+98 = 3105, and 3105 % 6 = 3 selects the fourth
        // palette colour. The same nickname always gets the same colour.
        AvatarBrush = AvatarPalette[StableHash(Nick) % AvatarPalette.Length];

        // The local member never has a path of its own, so its traffic and endpoint are cleared
        // whatever link data is passed.
        if (isSelf)
        {
            PathText = "本机";
            PathForeground = SelfFg;
            PathBackground = SelfBg;
            PathBorder = SelfBorder;
            MetricText = "当前设备";
            TrafficText = "";
            Endpoint = "";
        }
        else if (peer != null)
        {
            Endpoint = peer.DirectEndpoint;
            switch (peer.Path)
            {
                case PathKind.P2P:
                    PathText = "P2P 直连";
                    PathForeground = P2PFg;
                    PathBackground = P2PBg;
                    PathBorder = P2PBorder;
                    // An RTT of zero or less drops the millisecond figure and shows the LAN label
                    // instead. Loss is rounded to a whole percent by F0.
                    MetricText = peer.RttMs > 0
                        ? $"{peer.RttMs} ms · 丢包 {peer.LossPercent:F0}%"
                        : $"局域网 · 丢包 {peer.LossPercent:F0}%";
                    break;
                case PathKind.Relay:
                    PathText = "中继 · 仅信令";
                    PathForeground = RelayFg;
                    PathBackground = RelayBg;
                    PathBorder = RelayBorder;
                    MetricText = "数据已暂停";
                    break;
                case PathKind.Failed:
                    PathText = "未连通";
                    PathForeground = FailFg;
                    PathBackground = FailBg;
                    PathBorder = FailBorder;
                    MetricText = "等待重试";
                    break;
                default:
                    PathText = "连接中";
                    PathForeground = WaitFg;
                    PathBackground = WaitBg;
                    PathBorder = WaitBorder;
                    MetricText = "正在协商路径";
                    break;
            }
            // Traffic stays blank until at least one byte has moved in either direction.
            TrafficText = peer.BytesSent + peer.BytesReceived > 0
                ? $"↑ {FormatBytes(peer.BytesSent)}  ↓ {FormatBytes(peer.BytesReceived)}"
                : "";
        }
        else
        {
            PathText = "连接中";
            PathForeground = WaitFg;
            PathBackground = WaitBg;
            PathBorder = WaitBorder;
            MetricText = "正在协商密钥";
            TrafficText = "";
            Endpoint = "";
        }

        NotifyAll();
    }

    /// <summary>
    /// A Java-style 31-multiplier string hash. The mask clears the sign bit after each step, so a
    /// value that wraps in the default unchecked context stays non-negative and the modulo always
    /// gives a valid palette index.
    /// </summary>
    private static int StableHash(string text)
    {
        int hash = 0;
        foreach (char c in text)
            hash = (hash * 31 + c) & int.MaxValue;
        return hash;
    }

    /// <summary>
    /// For example, 1536 gives "1.5 KB". There is no GB step, so 2 GiB shows as "2048 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.#") + " KB";
        return (bytes / (1024.0 * 1024.0)).ToString("0.#") + " MB";
    }

    /// <summary>
    /// Builds a row from raw values without MemberInfo or PeerLink. Any non-self path other than
    /// P2P gets the relay styling with the label "未直连", and Endpoint is always cleared.
    /// </summary>
    public void UpdatePreview(string nick, string vip, bool isHost, bool isSelf, PathKind path, int rtt, double loss, long sent, long recv)
    {
        // The id comes from the nickname's string hash. .NET randomizes string hashes per process,
        // so this id holds only within one run.
        PeerId = (uint)Math.Abs(nick.GetHashCode());
        Nick = nick;
        VirtualIp = vip;
        IsHost = isHost;
        IsSelf = isSelf;
        RoleText = isSelf ? (isHost ? "房主 · 我" : "玩家 · 我") : (isHost ? "房主" : "玩家");
        Initial = string.IsNullOrWhiteSpace(nick) ? "?" : nick.Trim()[..1].ToUpperInvariant();
        AvatarBrush = AvatarPalette[StableHash(nick) % AvatarPalette.Length];
        // Assigned directly without its own event; the all-properties notification at the end
        // covers it.
        Speaking = false;

        if (isSelf)
        {
            PathText = "本机";
            PathForeground = SelfFg;
            PathBackground = SelfBg;
            PathBorder = SelfBorder;
            MetricText = "当前设备";
            TrafficText = "";
        }
        else if (path == PathKind.P2P)
        {
            PathText = "P2P 直连";
            PathForeground = P2PFg;
            PathBackground = P2PBg;
            PathBorder = P2PBorder;
            MetricText = $"{rtt} ms · 丢包 {loss:F0}%";
        }
        else
        {
            PathText = "未直连";
            PathForeground = RelayFg;
            PathBackground = RelayBg;
            PathBorder = RelayBorder;
            MetricText = "数据已暂停";
        }
        TrafficText = (sent + recv > 0) ? $"↑ {FormatBytes(sent)}  ↓ {FormatBytes(recv)}" : "";
        Endpoint = "";
        NotifyAll();
    }

    private void NotifyAll()
    {
        // 空串命名 = 刷新该对象上所有属性。
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>
    /// Parses a "#RRGGBB" string into a new SolidColorBrush. Static fields call it once at type
    /// initialization, so rows reuse the same brush instances.
    /// </summary>
    private static Brush B(string hex)
        => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// Six colours. Its length is the modulo divisor for the avatar hash.
    /// </summary>
    private static readonly Brush[] AvatarPalette =
    {
        B("#4A6A8A"), B("#6A5A7A"), B("#3F6B57"),
        B("#7A6440"), B("#53657A"), B("#7A5050")
    };

    private static readonly Brush P2PFg = B("#0A7A55");
    private static readonly Brush P2PBg = B("#E8F8F0");
    private static readonly Brush P2PBorder = B("#B7EAD6");
    private static readonly Brush RelayFg = B("#8A5A12");
    private static readonly Brush RelayBg = B("#FCF4E3");
    private static readonly Brush RelayBorder = B("#F0DCB0");
    private static readonly Brush WaitFg = B("#5E6B7A");
    private static readonly Brush WaitBg = B("#F2F6FA");
    private static readonly Brush WaitBorder = B("#DDE4EC");
    private static readonly Brush FailFg = B("#B33A3A");
    private static readonly Brush FailBg = B("#FCF0F0");
    private static readonly Brush FailBorder = B("#F4CECE");
    private static readonly Brush SelfFg = B("#6B7788");
    private static readonly Brush SelfBg = B("#F2F6FA");
    private static readonly Brush SelfBorder = B("#DDE4EC");
}
