/*
 * Exercises file sending between two room members over a loopback P2P link. Pair starts a
 * StandInServer, joins a host and a guest session until both see a P2P path, and then gives each
 * side a FileTransferService with its own directory. Every Updated event is queued into Sent or
 * Received, and FinalAsync polls a queue for the last terminal update of one transfer id. The
 * tests check delivery and content, renaming on a name clash, refusal of empty or missing files,
 * and cancellation seen by both sides.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using LanLink.StubServer;

namespace LanLink.Tests;

public class FileTransferTests
{
    /// <summary>
    /// Each call makes a new directory whose name ends in a GUID in "N" form (32 hex digits, no
    /// hyphens), so parallel tests never share files. Nothing here deletes it. RoomSessionTests
    /// also uses it.
    /// </summary>
    internal static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lanlink-ft-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// GetItems draws size bytes, with replacement, from all 256 byte values, so the content is
    /// random and may repeat. A size of 0 gives an empty file.
    /// </summary>
    internal static string RandomFile(string dir, string name, int size)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, Random.Shared.GetItems(Enumerable.Range(0, 256).Select(i => (byte)i).ToArray(), size));
        return path;
    }

    /// <summary>
    /// Polls through Rooms.UntilAsync every 50 ms for up to 30 s, and throws TimeoutException if no
    /// Completed, Failed or Canceled update for id arrives. LastOrDefault picks the newest such
    /// update. The lambda assigns it to last as a side effect, so the value that ended the wait is
    /// the one returned.
    /// </summary>
    private static async Task<TransferUpdate> FinalAsync(ConcurrentQueue<TransferUpdate> updates, ulong id)
    {
        TransferUpdate? last = null;
        await Rooms.UntilAsync(() => (last = updates.LastOrDefault(u => u.Id == id
            && u.Status is TransferStatus.Completed or TransferStatus.Failed or TransferStatus.Canceled)) != null, 30000);
        // last cannot be null here, because UntilAsync returns only after the condition saw a
        // non-null value.
        return last!;
    }

    /// <summary>Two members in P2P, each with its own FileTransferService as the program creates them.</summary>
    private sealed class Pair : IAsyncDisposable
    {
        /// <summary>
        /// These are set by StartAsync right after construction. A Pair made any other way has null
        /// members.
        /// </summary>
        public StandInServer Server = null!;
        public RoomSession Host = null!, Guest = null!;
        public FileTransferService Sender = null!, Receiver = null!;
        /// <summary>
        /// This is the receiver's download directory, new for each Pair, so the file-count
        /// assertions see only this test's files.
        /// </summary>
        public readonly string Inbox = TempDir();
        /// <summary>
        /// ConcurrentQueue lets FinalAsync enumerate a queue while the Updated handlers keep adding
        /// to it.
        /// </summary>
        public readonly ConcurrentQueue<TransferUpdate> Sent = new(), Received = new();

        public static async Task<Pair> StartAsync()
        {
            var p = new Pair { Server = await Rooms.StartServerAsync() };
            p.Host = Rooms.Session(p.Server, "房主");
            p.Guest = Rooms.Session(p.Server, "小明");
            // Both sessions must already be on a P2P path before the services exist, because
            // SendFile refuses peers without a direct link (see
            // ForceRelay_PeersMeetThroughServerRelayAndFilesAreRefused).
            await Rooms.JoinedPairAsync(p.Host, p.Guest);
            p.Sender = new FileTransferService(p.Host, TempDir());
            p.Receiver = new FileTransferService(p.Guest, p.Inbox);
            // The queues are subscribed before any SendFile, so no update of a transfer can be
            // missed.
            p.Sender.Updated += p.Sent.Enqueue;
            p.Receiver.Updated += p.Received.Enqueue;
            return p;
        }

        public async ValueTask DisposeAsync()
        {
            // The services are released before the sessions they use, and the server goes last,
            // once no session talks to it.
            Sender.Dispose();
            Receiver.Dispose();
            Host.Dispose();
            Guest.Dispose();
            await Server.DisposeAsync();
        }
    }

    [Fact]
    public async Task SendFile_ArrivesVerifiedAndSameNameGetsNumbered()
    {
        await using var p = await Pair.StartAsync();
        // A corrupted ping and offer with far-ahead sequence numbers must not move the receiver's replay window.
        using (var stray = new UdpClient())
            foreach (var type in new[] { PacketType.Ping, PacketType.FileOffer })
                stray.Send(LanProtocol.Build(type, p.Host.MyPeerId, p.Guest.MyPeerId, uint.MaxValue - 1, new byte[12], new byte[16], new byte[32]), new IPEndPoint(IPAddress.Loopback, p.Guest.LocalUdpPort));
        // Gives the guest time to receive and drop both stray packets before the genuine transfer
        // starts. If the window had moved, the real packets that follow, with lower sequence
        // numbers, would fall behind it.
        await Task.Delay(200);
        var src = TempDir();
        // 300,001 is odd, so it is not a multiple of any power-of-two chunk size and the last
        // piece is a short one.
        var path = RandomFile(src, "存档.zip", 300_001);
        var id = p.Sender.SendFile(p.Guest.MyPeerId, path);
        var done = await FinalAsync(p.Sent, id);
        Assert.Equal(TransferStatus.Completed, done.Status);
        Assert.Equal("发送完成 · 对方已校验", done.Message);
        var got = await FinalAsync(p.Received, id);
        Assert.Equal(TransferStatus.Completed, got.Status);
        // The first copy keeps its original name inside the Inbox.
        Assert.Equal(Path.Combine(p.Inbox, "存档.zip"), got.LocalPath);
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(got.LocalPath));

        var id2 = p.Sender.SendFile(p.Guest.MyPeerId, path);
        Assert.Equal(TransferStatus.Completed, (await FinalAsync(p.Sent, id2)).Status);
        // The second copy clashes with the first, so " (1)" goes in before the extension: "存档.zip"
        // becomes "存档 (1).zip".
        Assert.Equal(Path.Combine(p.Inbox, "存档 (1).zip"), (await FinalAsync(p.Received, id2)).LocalPath);
        // After both completions, no ".lanlink-part" working file is left behind.
        Assert.Empty(Directory.GetFiles(p.Inbox, "*.lanlink-part"));

        File.WriteAllBytes(Path.Combine(src, "empty.txt"), []);
        // A zero-length file is refused at once with InvalidOperationException, and a missing path
        // with FileNotFoundError. No transfer id is returned in either case.
        Assert.Throws<InvalidOperationException>(() => p.Sender.SendFile(p.Guest.MyPeerId, Path.Combine(src, "empty.txt")));
        Assert.Throws<FileNotFoundError>(() => p.Sender.SendFile(p.Guest.MyPeerId, Path.Combine(src, "missing.txt")));
    }

    [Fact]
    public async Task Cancel_DuringTransferEndsBothSidesAndRemovesPartFile()
    {
        await using var p = await Pair.StartAsync();
        // Cancelled from the sender's first progress report, while most of the file is still to come.
        p.Sender.Updated += u => { if (u.Status == TransferStatus.Active && u.Bytes > 0) p.Sender.Cancel(u.Id); };
        // 16 × 1024 × 1024 = 16,777,216 bytes, large enough that the first progress report comes
        // long before the end. This handler was added after the Sent.Enqueue handler from
        // StartAsync, so it runs after the update has been queued.
        var id = p.Sender.SendFile(p.Guest.MyPeerId, RandomFile(TempDir(), "big.bin", 16 * 1024 * 1024));
        Assert.Equal(TransferStatus.Canceled, (await FinalAsync(p.Sent, id)).Status);
        var end = await FinalAsync(p.Received, id);
        Assert.Equal(TransferStatus.Canceled, end.Status);
        Assert.Equal("对方已取消", end.Message);
        // The Inbox must be wholly empty: the partial file is removed, and no finished file was
        // ever produced.
        Assert.Empty(Directory.GetFiles(p.Inbox));
    }
}
