/*
 * Immutable snapshot of one file transfer's state. Properties are init-only and fixed at
 * construction; strings default to empty rather than null, and numbers, enums and the flag default
 * to their zero values.
 */
namespace LanLink.Core;

public sealed class TransferUpdate
{
    public ulong Id { get; init; }
    public string PeerNick { get; init; } = "";
    public uint PeerId { get; init; }
    public string FileName { get; init; } = "";
    public long Bytes { get; init; }
    public long TotalBytes { get; init; }
    public double BytesPerSecond { get; init; }
    public TransferDirection Direction { get; init; }
    public string Message { get; init; } = "";
    public string LocalPath { get; init; } = "";
    public TransferStatus Status { get; init; }
    public bool CanCancel { get; init; }
}
