/*
 * Immutable text triple for one STUN probe result, set once through init.
 */
namespace LanLink.Desktop;

/// <summary>P2P 诊断页某个 STUN 服务器的探测行。</summary>
public sealed class StunRow
{
    public string Server { get; init; } = "";
    public string Endpoint { get; init; } = "";
    public string Latency { get; init; } = "";
}
