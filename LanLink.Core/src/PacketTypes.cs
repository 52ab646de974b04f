/*
 * Picks out the nine packet types that carry application data: chat, clipboard, screen, input and
 * file transfer.
 */
namespace LanLink.Core;

public static class PacketTypes
{
    public static bool IsAppData(PacketType type) =>
        type is PacketType.Chat or PacketType.Clipboard or PacketType.Screen or PacketType.Input
            or PacketType.FileOffer or PacketType.FileChunk or PacketType.FileAck or PacketType.FileDone
            or PacketType.FileCancel;
}
