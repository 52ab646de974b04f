using System.Collections.Concurrent;

namespace LanLink.Tests;

public class FileTransferTests
{
    private static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lanlink-ft-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string RandomFile(string dir, string name, int size)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, Random.Shared.GetItems(Enumerable.Range(0, 256).Select(i => (byte)i).ToArray(), size));
        return path;
    }

    private static async Task<TransferUpdate> FinalAsync(ConcurrentQueue<TransferUpdate> updates, ulong id, Func<TransferUpdate, bool>? match = null)
    {
        TransferUpdate? last = null;
        await Rooms.UntilAsync(() => (last = updates.LastOrDefault(u => (id == 0 || u.Id == id) && (match?.Invoke(u) ?? true)
            && u.Status is TransferStatus.Completed or TransferStatus.Failed or TransferStatus.Canceled)) != null, 30000);
        return last!;
    }

    [Fact]
    public async Task SendFile_ArrivesVerifiedAndSameNameGetsNumbered()
    {
        await using var server = await Rooms.StartServerAsync();
        using var host = Rooms.Session(server, "房主");
        using var guest = Rooms.Session(server, "小明");
        await Rooms.JoinedPairAsync(host, guest);
        var src = TempDir();
        var inbox = TempDir();
        using var sender = new FileTransferService(host, TempDir());
        using var receiver = new FileTransferService(guest, inbox);
        var sent = new ConcurrentQueue<TransferUpdate>();
        var received = new ConcurrentQueue<TransferUpdate>();
        sender.Updated += sent.Enqueue;
        receiver.Updated += received.Enqueue;

        var path = RandomFile(src, "存档.zip", 300_001);
        var id = sender.SendFile(guest.MyPeerId, path);
        var done = await FinalAsync(sent, id);
        Assert.Equal(TransferStatus.Completed, done.Status);
        Assert.Equal("发送完成 · 对方已校验", done.Message);
        var got = await FinalAsync(received, id);
        Assert.Equal(TransferStatus.Completed, got.Status);
        Assert.Equal(Path.Combine(inbox, "存档.zip"), got.LocalPath);
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(got.LocalPath));

        var id2 = sender.SendFile(guest.MyPeerId, path);
        Assert.Equal(TransferStatus.Completed, (await FinalAsync(sent, id2)).Status);
        Assert.Equal(Path.Combine(inbox, "存档 (1).zip"), (await FinalAsync(received, id2)).LocalPath);
        Assert.Empty(Directory.GetFiles(inbox, "*.lanlink-part"));

        File.WriteAllBytes(Path.Combine(src, "empty.txt"), []);
        Assert.Throws<InvalidOperationException>(() => sender.SendFile(guest.MyPeerId, Path.Combine(src, "empty.txt")));
        Assert.Throws<FileNotFoundError>(() => sender.SendFile(guest.MyPeerId, Path.Combine(src, "missing.txt")));
    }

    [Fact]
    public async Task Cancel_DuringTransferEndsBothSidesAndRemovesPartFile()
    {
        await using var server = await Rooms.StartServerAsync();
        using var host = Rooms.Session(server, "房主");
        using var guest = Rooms.Session(server, "小明");
        await Rooms.JoinedPairAsync(host, guest);
        var inbox = TempDir();
        using var sender = new FileTransferService(host, TempDir());
        using var receiver = new FileTransferService(guest, inbox);
        var sent = new ConcurrentQueue<TransferUpdate>();
        var received = new ConcurrentQueue<TransferUpdate>();
        sender.Updated += sent.Enqueue;
        receiver.Updated += received.Enqueue;

        // Cancelled from the sender's first progress report, while most of the file is still to come.
        sender.Updated += u => { if (u.Status == TransferStatus.Active && u.Bytes > 0) sender.Cancel(u.Id); };
        var id = sender.SendFile(guest.MyPeerId, RandomFile(TempDir(), "big.bin", 16 * 1024 * 1024));
        Assert.Equal(TransferStatus.Canceled, (await FinalAsync(sent, id)).Status);
        var end = await FinalAsync(received, id);
        Assert.Equal(TransferStatus.Canceled, end.Status);
        Assert.Equal("对方已取消", end.Message);
        Assert.Empty(Directory.GetFiles(inbox));
    }

    [Fact]
    public async Task SendFile_RefusesMemberWithoutDirectPath()
    {
        await using var server = await Rooms.StartServerAsync();
        using var host = Rooms.Session(server, "房主", forceRelay: true);
        using var guest = Rooms.Session(server, "小明", forceRelay: true);
        await Rooms.JoinedPairAsync(host, guest);
        using var sender = new FileTransferService(host, TempDir());
        var ex = Assert.Throws<InvalidOperationException>(() => sender.SendFile(guest.MyPeerId, RandomFile(TempDir(), "a.txt", 10)));
        Assert.Equal("对方还没有建立 P2P 直连，文件不会经服务器转发", ex.Message);
    }
}
