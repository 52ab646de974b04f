namespace LanLink.Core.Protocol;

/// <summary>LanLink 包类型（线上占一个字节）。</summary>
public enum PacketType : byte
{
    Hello = 1,
    Punch,
    Ping,
    Pong,
    Data,
    Discovery,
    Bye,
    FileOffer,
    FileChunk,
    FileAck,
    FileDone,
    FileCancel,
    Voice,
    Chat,
    Clipboard,
    Screen,
    Input
}

/// <summary>到某个成员的数据路径。</summary>
public enum PathKind { Connecting, P2P, Relay, Failed }

public enum NatType { Unknown, OpenInternet, ConeNat, SymmetricNat, Cgnat, UdpBlocked }

public enum SessionState { Idle, Connecting, Connected, Joining, InRoom, Closing, Error }

public enum TransferStatus { Preparing, Waiting, Active, Completed, Failed, Canceled }

public enum TransferDirection { Send, Receive }
