/*
 * Selectable recipient row in the send dialog. The PeerLink overload builds a meta line from the
 * virtual IP, adding RTT only when it is positive, then delegates to the raw overload. That
 * overload sets all fields and raises one all-properties notification.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using LanLink.Core;

namespace LanLink.Desktop;

/// <summary>发送弹窗里的可选对方成员行。</summary>
public sealed class TransferPeerRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public uint PeerId { get; private set; }
    public string Nick { get; private set; } = "";
    public string Initial { get; private set; } = "?";
    public string Meta { get; private set; } = "";

    public void Update(PeerLink peer)
    {
        Update(peer.Member.PeerId, peer.Member.Nick, peer.Member.VirtualIp,
            peer.RttMs > 0 ? $"{peer.Member.VirtualIp} · {peer.RttMs} ms" : peer.Member.VirtualIp);
    }

    public void Update(uint peerId, string nick, string virtualIp, string meta)
    {
        PeerId = peerId;
        Nick = nick;
        // Empty or whitespace nicknames fall back to "?" rather than slicing an empty string.
        Initial = string.IsNullOrWhiteSpace(Nick) ? "?" : Nick.Trim()[..1].ToUpperInvariant();
        Meta = meta;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
