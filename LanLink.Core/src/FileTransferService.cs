/*
 * Moves files between room peers over the session's direct P2P app-packet channel, using a
 * windowed protocol where the receiver acknowledges chunks. A send first hashes the file with
 * SHA-256 on its own background thread. It then offers the id, size, chunk geometry, hash and
 * name, and streams chunks paced by cumulative acks plus a 256-chunk selective-ack bitmap. Finally
 * it repeats FileDone until the receiver reports a verified file. The receiver writes chunks in
 * order to a .lanlink-part file, buffers out-of-order ones, hashes as it writes, and renames the
 * file only when the hash matches. _lock guards the three transfer tables, each transfer has its
 * own lock for ack or write state, and progress in both directions goes out through Updated.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LanLink.Core;

/// <summary>通过同一个 P2P 链接发送文件；消耗尽量接近 1× 文件大小，不经过服务器。</summary>
public sealed class FileTransferService : IDisposable
{
    // 在 1500 MTU 下用 1400 以留出隧道/校验空间，减少分片；保持 1200 别名仅用于读取旧偏移之外的兼容。
    private const int ChunkSize = 1400;
    /// <summary>
    /// Only the receiver checks this value: an offer may declare either 1400 or 1200 as its chunk
    /// size, and every offset and length check then uses the declared size.
    /// </summary>
    private const int LegacyChunkSize = 1200;
    /// <summary>
    /// The receiver sends an in-order ack whenever its count of written chunks is a multiple of
    /// this, unless a 30 ms timer or completion forces one sooner.
    /// </summary>
    private const int AckEveryChunks = 4;
    /// <summary>
    /// Starting send window in chunks for low-RTT peers; SendFile picks 48 instead when RTT exceeds
    /// 25 ms and halves the result when loss exceeds 2%.
    /// </summary>
    private const int InitialWindowChunks = 64;
    /// <summary>
    /// Width of the selective-ack range: 256 bits fill the 32-byte bitmap, and the receiver drops
    /// chunks more than 256 past its next expected index.
    /// </summary>
    private const int MaxWindowChunks = 256;
    /// <summary>
    /// Ceiling for window growth in RunOutgoing, so a window can grow back to 64 after halving but
    /// never beyond it.
    /// </summary>
    private const int MaxInFlightChunks = 64;
    private const int AckBitmapBytes = 32;
    /// <summary>
    /// An incoming transfer with no accepted chunk for this many seconds is torn down by
    /// IncomingWatchdog.
    /// </summary>
    private const int IncomingTimeoutSeconds = 25;
    private const long MaxFileBytes = 8L * 1024 * 1024 * 1024; // 第一版保护内存/等待队列，最多 8 GB。

    private readonly RoomSession _session;
    private readonly string _receiveDir;
    /// <summary>
    /// Guards only the three dictionaries below; per-transfer fields use Outgoing.AckLock or
    /// Incoming.Sync instead.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<ulong, Outgoing> _outgoing = new();
    private readonly Dictionary<ulong, Incoming> _incoming = new();
    /// <summary>
    /// Short-lived record of received files, keyed by id, so that a late offer or FileDone can
    /// still be answered with a status-1 ack. TrimCompleted keeps entries for about 30 seconds.
    /// </summary>
    private readonly Dictionary<ulong, CompletedReceipt> _completed = new();
    private bool _disposed;

    public FileTransferService(RoomSession session, string receiveDir)
    {
        _session = session;
        _receiveDir = receiveDir;
        // A failure to create the directory is ignored here and only surfaces later, when
        // HandleOffer cannot create its temp file.
        try { Directory.CreateDirectory(_receiveDir); } catch { }
        // Every file packet enters through OnAppPacket from this subscription; Dispose removes it.
        _session.AppPacketReceived += OnAppPacket;
    }

    public string ReceiveDirectory => _receiveDir;
    public event Action<TransferUpdate>? Updated;

    /// <summary>
    /// Validates the request, registers the transfer and starts a background thread for it, then
    /// returns the new id right away. Hashing, offering and streaming all happen on that thread,
    /// and the outcome is reported through Updated.
    /// </summary>
    public ulong SendFile(uint peerId, string filePath)
    {
        if (_disposed) throw new InvalidOperationException("文件传输已关闭");
        if (!_session.IsPeerP2P(peerId)) throw new InvalidOperationException("对方还没有建立 P2P 直连，文件不会经服务器转发");
        var file = new FileInfo(filePath);
        if (!file.Exists) throw new FileNotFoundError("文件不存在");
        if (file.Length <= 0) throw new InvalidOperationException("不能发送空文件");
        if (file.Length > MaxFileBytes) throw new InvalidOperationException("单个文件最大 8 GB");
        var peer = _session.Peers.FirstOrDefault(p => p.Member.PeerId == peerId);
        if (peer == null) throw new InvalidOperationException("玩家已离开房间");
        // Ceiling division. For example, a 3000-byte file gives (3000 + 1399) / 1400 = 3 chunks,
        // the last one holding 200 bytes.
        uint chunks = (uint)((file.Length + ChunkSize - 1) / ChunkSize);
        var id = NewId();
        var state = new Outgoing
        {
            Id = id,
            PeerId = peerId,
            PeerNick = peer.Member.Nick,
            FileName = file.Name,
            TotalBytes = file.Length,
            ChunkCount = chunks,
            ChunkSize = ChunkSize,
            Path = filePath,
            CreatedAt = DateTime.UtcNow
        };
        var stats = _session.GetPeerStats(peerId);
        bool continentLike = stats.RttMs > 80;
        // Both RTT branches above 25 ms give 48, so the choice is 64 for fast paths and 48
        // otherwise. A loss rate over 2% then halves it with a floor of 24: 64 becomes 32, and 48
        // becomes 24.
        state.WindowChunks = continentLike ? 48 : (stats.RttMs > 25 ? 48 : InitialWindowChunks);
        if (stats.LossPercent > 2) state.WindowChunks = Math.Max(24, state.WindowChunks / 2);
        // The transfer is registered before the thread starts, so acks or a cancel that arrive
        // early can find it.
        lock (_lock) _outgoing[id] = state;
        Raise(state, TransferStatus.Preparing, 0, "正在校验文件");
        var thread = new Thread(() => RunOutgoing(state)) { IsBackground = true, Name = "LanLink-FileSend-" + id.ToString() };
        thread.Start();
        return id;
    }

    public void Cancel(ulong id)
    {
        Outgoing? outgoing;
        Incoming? incoming;
        lock (_lock)
        {
            outgoing = _outgoing.GetValueOrDefault(id);
            incoming = _incoming.GetValueOrDefault(id);
        }
        if (outgoing != null)
        {
            outgoing.Cancelled = true;
            try { SendCancel(outgoing.PeerId, id); } catch { }
            lock (outgoing.AckLock) Monitor.PulseAll(outgoing.AckLock);
            Raise(outgoing, TransferStatus.Canceled, outgoing.BytesDone, "已取消");
            lock (_lock) _outgoing.Remove(id);
        }
        if (incoming != null)
        {
            incoming.Cancelled = true;
            try { SendCancel(incoming.PeerId, id); } catch { }
            lock (incoming.Sync)
            {
                CleanupIncoming(incoming, deleteTemp: true);
                incoming.Completed = true;
            }
            Raise(incoming, TransferStatus.Canceled, incoming.Received, "已取消");
            lock (_lock) _incoming.Remove(id);
        }
    }

    public void CancelAll()
    {
        List<ulong> ids;
        // Takes a snapshot of the ids under the lock and cancels outside it, because Cancel takes
        // _lock itself and raises events.
        lock (_lock) ids = _outgoing.Keys.Concat(_incoming.Keys).Distinct().ToList();
        foreach (var id in ids) { try { Cancel(id); } catch { } }
    }

    /// <summary>
    /// Runs the whole send on its own thread. It hashes the file, offers it, then repeats a loop
    /// that sends the window, waits up to 55 ms for acks, and reacts to progress or a stall. After
    /// every chunk is acked it waits for the receiver's status-1 ack. Each exit path either returns
    /// after Cancel or Fail has already reported, or reports Completed itself.
    /// </summary>
    private void RunOutgoing(Outgoing o)
    {
        FileStream? fs = null;
        try
        {
            var hash = HashFile(o.Path, o);
            if (o.Cancelled) return;
            if (hash == null) return;
            o.Hash = hash;
            var offer = BuildOffer(o);
            Log.Debug($"[file] offer send {o.FileName} id={o.Id} peer={o.PeerId} bytes={offer.Length}");
            if (!_session.SendApp(o.PeerId, PacketType.FileOffer, offer))
            {
                // 发送期间链路切换极少见；等一会儿再试。
                if (!WaitForP2P(o, seconds: 15, message: "直连中断，等待恢复"))
                {
                    Fail(o, "P2P 直连已断开，未发送");
                    return;
                }
                if (!_session.SendApp(o.PeerId, PacketType.FileOffer, offer))
                {
                    Fail(o, "P2P 发送失败，未发送");
                    return;
                }
            }
            Raise(o, TransferStatus.Waiting, 0, "等待对方接收");
            // This is a second stream, separate from the one used for hashing. It stays open for
            // the rest of the send because SendChunk seeks to arbitrary chunk offsets for
            // retransmits, and the finally block disposes it.
            fs = new FileStream(o.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan);
            o.Stream = fs;
            var started = DateTime.UtcNow;
            var lastProgress = started;
            var lastFastRetransmit = DateTime.MinValue;
            var lastDiag = started;
            var lastOffer = DateTime.UtcNow;
            var lastProgressRaise = DateTime.MinValue;
            // acked counts chunks the receiver has written contiguously, and next is the first
            // chunk not yet sent. Chunks in flight span [acked, next).
            int window = o.WindowChunks;
            int acked = 0;
            int next = 0;

            while (!o.Cancelled && acked < o.ChunkCount)
            {
                // Any ack from the receiver sets Accepted. Until then the offer is repeated every
                // 600 ms, and the send fails 8 seconds after the offer phase started.
                if (!o.Accepted)
                {
                    var now0 = DateTime.UtcNow;
                    if (now0 - lastOffer > TimeSpan.FromMilliseconds(600))
                    {
                        _session.SendApp(o.PeerId, PacketType.FileOffer, offer);
                        lastOffer = now0;
                    }
                    if (now0 - started > TimeSpan.FromSeconds(8))
                    {
                        Fail(o, "对方没有收到文件请求，传输未开始");
                        return;
                    }
                    lock (o.AckLock)
                        if (!o.Accepted && !o.Cancelled) Monitor.Wait(o.AckLock, 55);
                    continue;
                }
                if (!_session.IsPeerP2P(o.PeerId))
                {
                    if (!WaitForP2P(o, seconds: 15, message: "直连中断，等待恢复"))
                    {
                        Fail(o, "P2P 直连没有恢复，传输停止");
                        return;
                    }
                    lastProgress = DateTime.UtcNow;
                    continue;
                }

                // Fills the window. With acked = 100 and window = 64, chunks up to index 163 may
                // be sent; a failed send stops the burst, and the chunk is tried again on the next
                // pass.
                while (next < (int)o.ChunkCount && next < acked + window)
                {
                    if (!SendChunk(o, next))
                        break;
                    next++;
                }

                int oldAck = acked;
                lock (o.AckLock)
                {
                    // Sleeps only if no new cumulative ack has arrived yet. HandleAck, Cancel and
                    // Fail pulse AckLock to end the wait early.
                    if (o.Acked <= acked && !o.Cancelled)
                        Monitor.Wait(o.AckLock, 55);
                    // Local acked never moves backwards and never exceeds ChunkCount.
                    acked = Math.Min((int)o.ChunkCount, Math.Max(acked, o.Acked));
                }
                if (o.Cancelled) return;
                if (acked >= o.ChunkCount) break;

                var now = DateTime.UtcNow;
                if ((now - lastDiag).TotalSeconds >= 1)
                {
                    lastDiag = now;
                    Log.Debug($"[transfer] {o.FileName} acked={acked} next={next} window={window} " +
                              $"sack={(o.HasSack ? o.SackBase.ToString() : "-")} missing={MissingCount(o, acked)} " +
                              $"path={(_session.IsPeerP2P(o.PeerId) ? "P2P" : "WAIT")}");
                }
                if (acked > oldAck)
                {
                    lastProgress = now;
                    // Each pass that sees progress grows the window by 4 chunks, up to 64.
                    window = Math.Min(MaxInFlightChunks, window + 4);
                    if (now - lastProgressRaise > TimeSpan.FromMilliseconds(120))
                    {
                        lastProgressRaise = now;
                        Raise(o, TransferStatus.Active, ChunkBytes(o, acked), "正在发送", Speed(o, started, acked));
                    }
                    continue;
                }

                // This branch covers a stall with chunks still in flight.
                if (next > acked)
                {
                    int missing = MissingCount(o, acked);
                    // Fast retransmit resends holes below the highest selectively acked chunk, at
                    // most 64 per batch and at most once every 120 ms.
                    if (missing > 0 && now - lastFastRetransmit > TimeSpan.FromMilliseconds(120)
                        && RetransmitMissingBatch(o, acked, 64) > 0)
                        lastFastRetransmit = now;
                    if (now - lastProgress > TimeSpan.FromMilliseconds(1500))
                    {
                        // No progress at all after 1.5 s suggests the receiver may not have the
                        // offer yet, so the offer is resent instead of the data.
                        if (acked == 0)
                        {
                            if (now - lastOffer > TimeSpan.FromMilliseconds(600))
                            {
                                _session.SendApp(o.PeerId, PacketType.FileOffer, offer);
                                lastOffer = now;
                            }
                        }
                        else
                        {
                            // After a stall the window is halved but kept at least AckBitmapBytes
                            // (32) chunks; for example 64 becomes 32, and 40 also becomes 32.
                            window = Math.Max(AckBitmapBytes, window / 2);
                            if (now - lastFastRetransmit > TimeSpan.FromMilliseconds(120))
                            {
                                RetransmitMissingBatch(o, acked, 64);
                                lastFastRetransmit = now;
                            }
                        }
                    }
                    // Twenty seconds without any cumulative-ack progress ends the send.
                    if (now - lastProgress > TimeSpan.FromSeconds(20))
                    {
                        Fail(o, "对方长时间没有确认，传输停止");
                        return;
                    }
                    continue;
                }

                // This is reached with nothing in flight, for example when SendChunk failed for
                // chunk 0. The offer is repeated at the same 600 ms pace.
                if (next == 0 && now - lastOffer > TimeSpan.FromMilliseconds(600))
                {
                    _session.SendApp(o.PeerId, PacketType.FileOffer, offer);
                    lastOffer = now;
                }
            }
            if (o.Cancelled) return;
            if (acked < o.ChunkCount)
            {
                Fail(o, "传输未完成");
                return;
            }
            // Every chunk is acked, so FileDone asks the receiver to verify the hash. Only a
            // status-1 ack, which sets RemoteDone, counts as success.
            _session.SendApp(o.PeerId, PacketType.FileDone, BuildId(o.Id));

            var doneDeadline = DateTime.UtcNow.AddSeconds(20);
            var lastDone = DateTime.UtcNow;
            while (!o.RemoteDone && !o.Cancelled && DateTime.UtcNow < doneDeadline)
            {
                if (!_session.IsPeerP2P(o.PeerId))
                {
                    if (!WaitForP2P(o, seconds: 15, message: "直连中断，等待恢复"))
                        break;
                    lastDone = DateTime.UtcNow;
                    continue;
                }
                lock (o.AckLock)
                    if (!o.RemoteDone)
                        Monitor.Wait(o.AckLock, 120);
                if (o.RemoteDone || o.Cancelled) break;
                // FileDone is resent once per second until the 20-second deadline, in case the
                // receiver never got it.
                if (DateTime.UtcNow - lastDone > TimeSpan.FromSeconds(1))
                {
                    lastDone = DateTime.UtcNow;
                    _session.SendApp(o.PeerId, PacketType.FileDone, BuildId(o.Id));
                }
            }
            if (o.Cancelled) return;
            if (!o.RemoteDone)
            {
                Fail(o, "对方未确认文件完整性，未标记完成");
                return;
            }
            o.BytesDone = o.TotalBytes;
            Raise(o, TransferStatus.Completed, o.TotalBytes, "发送完成 · 对方已校验", Speed(o, started, acked));
            lock (_lock) _outgoing.Remove(o.Id);
        }
        catch (Exception ex)
        {
            Fail(o, "发送失败：" + Friendly(ex));
        }
        finally
        {
            try { fs?.Dispose(); } catch { }
            o.Stream = null;
        }
    }

    /// <summary>
    /// Polls the session every 100 ms until the peer is back on P2P or the deadline passes. It
    /// raises Waiting once on the first miss, and raises Active when the link comes back after such
    /// a notice. The final check gives a recovery that lands exactly at the deadline one last
    /// chance.
    /// </summary>
    private bool WaitForP2P(Outgoing o, int seconds, string message)
    {
        bool notified = false;
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!o.Cancelled && DateTime.UtcNow < deadline)
        {
            if (_session.IsPeerP2P(o.PeerId))
            {
                if (notified) Raise(o, TransferStatus.Active, o.BytesDone, "直连已恢复");
                return true;
            }
            if (!notified)
            {
                notified = true;
                Raise(o, TransferStatus.Waiting, o.BytesDone, message);
            }
            Thread.Sleep(100);
        }
        return _session.IsPeerP2P(o.PeerId);
    }

    /// <summary>
    /// Reads chunk index from the open stream at index × ChunkSize and frames it as an 8-byte id,
    /// then a 4-byte index, then the data, all big-endian. It returns false on a bad index, a
    /// closed stream, a read error or zero bytes read.
    /// </summary>
    private bool SendChunk(Outgoing o, int index)
    {
        if (o.Stream == null || index < 0 || index >= o.ChunkCount) return false;
        var raw = new byte[ChunkSize];
        int n;
        try
        {
            long pos = (long)index * o.ChunkSize;
            o.Stream.Seek(pos, SeekOrigin.Begin);
            // On the last chunk this read returns fewer bytes; for example it returns 200 for
            // chunk 2 of a 3000-byte file, and the payload is sized to match.
            n = o.Stream.Read(raw, 0, o.ChunkSize);
        }
        catch { return false; }
        if (n <= 0) return false;
        var payload = new byte[12 + n];
        BinaryPrimitives.WriteUInt64BigEndian(payload.AsSpan(0, 8), o.Id);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(8, 4), (uint)index);
        Buffer.BlockCopy(raw, 0, payload, 12, n);
        return _session.SendApp(o.PeerId, PacketType.FileChunk, payload);
    }

    /// <summary>
    /// Counts the unacknowledged indices from acked up to the highest selectively acked chunk. For
    /// example, with acked = 10, SackBase = 10 and bits 2 and 5 set, the highest is 15; indices 12
    /// and 15 are acked, so 4 are missing (10, 11, 13, 14).
    /// </summary>
    private static int MissingCount(Outgoing o, int acked)
    {
        lock (o.AckLock)
        {
            int highest = HighestSackedLocked(o);
            if (highest < acked) return 0;
            int count = 0;
            for (int i = acked; i <= highest; i++)
                if (!IsSackedLocked(o, i)) count++;
            return count;
        }
    }

    /// <summary>
    /// Scans all 256 bits, least significant bit first within each byte, and maps the top set bit
    /// back to an absolute chunk index. It returns -1 when no bitmap has arrived, and the caller
    /// must hold AckLock.
    /// </summary>
    private static int HighestSackedLocked(Outgoing o)
    {
        if (!o.HasSack) return -1;
        int highest = -1;
        for (int i = 0; i < MaxWindowChunks; i++)
            if ((o.SackBits[i / 8] & (1 << (i % 8))) != 0)
                highest = o.SackBase + i;
        return highest;
    }

    /// <summary>
    /// Collects holes under AckLock, then sends them outside the lock so HandleAck is not blocked
    /// by file reads. Only holes below the highest selectively acked chunk count; chunks sent after
    /// it are assumed still in flight. It returns the number actually sent.
    /// </summary>
    private int RetransmitMissingBatch(Outgoing o, int acked, int limit)
    {
        var missing = new List<int>(limit);
        lock (o.AckLock)
        {
            int highest = HighestSackedLocked(o);
            for (int i = acked; i <= highest && missing.Count < limit; i++)
                if (!IsSackedLocked(o, i))
                    missing.Add(i);
        }

        int sent = 0;
        foreach (var index in missing)
        {
            if (o.Cancelled) break;
            if (SendChunk(o, index)) sent++;
        }
        if (missing.Count <= 8)
            Log.Debug($"[retransmit] {o.FileName} acked={acked} missing={missing.Count} sent={sent}");
        return sent;
    }

    /// <summary>
    /// Resends up to 64 holes starting at acked, using the same rules as RetransmitMissingBatch.
    /// </summary>
    private void RetransmitMissing(Outgoing o, int acked)
    {
        RetransmitMissingBatch(o, acked, 64);
    }

    /// <summary>
    /// Bit offset is measured from SackBase, which HandleAck sets to the cumulative ack that came
    /// with the bitmap. An index below SackBase, or 256 or more above it, reads as not acked.
    /// </summary>
    private static bool IsSackedLocked(Outgoing o, int index)
    {
        if (!o.HasSack || index < o.SackBase) return false;
        int offset = index - o.SackBase;
        if (offset < 0 || offset >= MaxWindowChunks) return false;
        return (o.SackBits[offset / 8] & (1 << (offset % 8))) != 0;
    }

    private void OnAppPacket(PeerLink peer, PacketType type, byte[] payload)
    {
        // File packets that arrive on any path other than P2P are ignored, which keeps file data
        // off relayed paths.
        if (_disposed || peer.Path != PathKind.P2P) return;
        try
        {
            switch (type)
            {
                case PacketType.FileOffer: HandleOffer(peer, payload); break;
                case PacketType.FileChunk: HandleChunk(peer, payload); break;
                case PacketType.FileAck: HandleAck(payload); break;
                case PacketType.FileDone: HandleDone(payload); break;
                case PacketType.FileCancel: HandleCancel(payload); break;
            }
        }
        catch (Exception ex) { Log.Exception("文件传输", ex); }
    }

    /// <summary>
    /// Parses an offer: id at offset 0, total size at 8, chunk size at 16, chunk count at 20, name
    /// length at 24, the 32-byte hash at 26, and the UTF-8 name from 58. A repeated offer for a
    /// live or recently finished transfer is answered with an ack instead of starting a new file.
    /// </summary>
    private void HandleOffer(PeerLink peer, byte[] payload)
    {
        Log.Debug($"[file] offer recv peer={peer.Member.PeerId} bytes={payload.Length} path={peer.Path}");
        if (payload.Length < 58) return;
        ulong id = BinaryPrimitives.ReadUInt64BigEndian(payload.AsSpan(0, 8));
        long total = BinaryPrimitives.ReadInt64BigEndian(payload.AsSpan(8, 8));
        int chunkSize = (int)BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(16, 4));
        uint chunks = BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(20, 4));
        ushort nameLen = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(24, 2));
        if (nameLen == 0 || nameLen > 250 || payload.Length < 58 + nameLen) return;
        if (total <= 0 || total > MaxFileBytes) return;
        if (chunkSize != ChunkSize && chunkSize != LegacyChunkSize) return;
        // The declared count must match the size. For example, total = 3000 with chunkSize = 1400
        // must declare 3 chunks, so the last chunk's length can be derived later.
        if (chunks == 0 || chunks != (uint)((total + chunkSize - 1L) / chunkSize)) return;
        string requestedName = Encoding.UTF8.GetString(payload, 58, nameLen);
        // AckBitmapBytes is used here only as the length 32, which matches the SHA-256 digest the
        // sender places at offsets 26 to 57.
        var hash = payload.AsSpan(26, AckBitmapBytes).ToArray();
        Incoming? existing;
        CompletedReceipt? completed;
        lock (_lock)
        {
            existing = _incoming.GetValueOrDefault(id);
            completed = _completed.GetValueOrDefault(id);
        }
        if (existing != null)
        {
            // The sender is still offering, so this re-acks current progress with the bitmap. The
            // status-0 ack sets Accepted on the sender.
            lock (existing.Sync) SendAck(peer, id, existing.Expected, 0, BuildBitmap(existing));
            return;
        }
        if (completed != null && completed.PeerId == peer.Member.PeerId)
        {
            // The same peer is re-offering a file that was already received and verified, so
            // status 1 tells the sender it is done.
            SendAck(peer, id, (int)completed.ChunkCount, 1);
            return;
        }

        // The temp file sits beside the chosen final name, and UniquePath avoids both existing
        // names. CreateNew still fails if the temp path appeared in between, and that case is
        // answered with status 2, which makes the sender Fail.
        string finalPath = UniquePath(requestedName);
        string tempPath = finalPath + ".lanlink-part";
        FileStream? fs;
        try
        {
            fs = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.None);
        }
        catch (Exception ex)
        {
            SendAck(peer, id, 0, 2);
            Log.Warn("接收文件创建失败: " + ex.Message);
            return;
        }
        var state = new Incoming
        {
            Id = id,
            PeerId = peer.Member.PeerId,
            PeerNick = peer.Member.Nick,
            FileName = Path.GetFileName(finalPath),
            TotalBytes = total,
            ChunkCount = chunks,
            ChunkSize = chunkSize,
            Expected = 0,
            Stream = fs,
            TempPath = tempPath,
            FinalPath = finalPath,
            Hash = hash,
            Hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256),
            LastChunkAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
        lock (_lock) _incoming[id] = state;
        // An ack with next = 0 and status 0 is the acceptance that releases the sender from its
        // offer loop.
        SendAck(peer, id, 0, 0);
        Raise(state, TransferStatus.Active, 0, "正在接收");
        _ = Task.Run(() => IncomingWatchdog(state));
    }

    /// <summary>
    /// Places one chunk. An in-order chunk is written along with any buffered successors, a chunk
    /// ahead of order is buffered, and anything else triggers a re-ack. All state changes happen
    /// under Sync, which serialises writes with Cancel, HandleCancel and the watchdog.
    /// </summary>
    private void HandleChunk(PeerLink peer, byte[] payload)
    {
        if (payload.Length <= 12) return;
        ulong id = BinaryPrimitives.ReadUInt64BigEndian(payload.AsSpan(0, 8));
        int index = (int)BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(8, 4));
        Incoming? state;
        lock (_lock) state = _incoming.GetValueOrDefault(id);
        if (state == null || state.Cancelled || state.PeerId != peer.Member.PeerId) return;
        var data = payload.AsSpan(12).ToArray();
        int expectedBytes = ExpectedChunkBytes(state, index);
        // ExpectedChunkBytes returns -1 for an out-of-range index, so this one check also rejects
        // bad indices as well as wrong lengths.
        if (data.Length != expectedBytes) return;
        lock (state.Sync)
        {
            if (state.Cancelled || state.Completed) return;
            // An already-written chunk means an ack was lost, so the current state is re-sent to
            // stop the retransmits.
            if (index < state.Expected)
            {
                SendAck(peer, id, state.Expected, 0, BuildBitmap(state));
                return;
            }
            // Chunks beyond the 256-chunk bitmap range are not stored, which bounds the buffer to
            // 256 entries.
            if (index >= state.Expected + MaxWindowChunks)
            {
                SendAck(peer, id, state.Expected, 0, BuildBitmap(state));
                return;
            }
            state.LastChunkAt = DateTime.UtcNow;
            if (state.Buffered.ContainsKey(index))
            {
                SendAck(peer, id, state.Expected, 0, BuildBitmap(state));
                return;
            }

            if (index > state.Expected)
            {
                state.Buffered[index] = data;
                state.BufferedBytes += data.Length;
                state.Received = state.WrittenBytes + state.BufferedBytes;
                var nowBuffered = DateTime.UtcNow;
                // Acks sent for chunks ahead of order are throttled to one per 25 ms; each carries
                // the bitmap the sender uses to find holes.
                if (nowBuffered - state.LastAckAt > TimeSpan.FromMilliseconds(25))
                {
                    state.LastAckAt = nowBuffered;
                    SendAck(peer, id, state.Expected, 0, BuildBitmap(state));
                }
                NotifyIncoming(state);
                return;
            }

            try
            {
                WriteChunk(state, data);
                // Draining consecutive buffered chunks keeps the file and the hash in chunk order.
                // For example, with Expected = 5 and chunks 6 and 7 buffered, writing 5 also
                // writes 6 and 7, leaving Expected = 8.
                while (state.Buffered.TryGetValue(state.Expected, out var next))
                {
                    state.Buffered.Remove(state.Expected);
                    state.BufferedBytes -= next.Length;
                    WriteChunk(state, next);
                }
                state.Received = state.WrittenBytes + state.BufferedBytes;
            }
            catch (Exception ex)
            {
                state.Cancelled = true;
                SendAck(peer, id, state.Expected, 2);
                CleanupIncoming(state, deleteTemp: true);
                lock (_lock) _incoming.Remove(id);
                Raise(state, TransferStatus.Failed, state.Received, "写入失败：" + Friendly(ex));
                return;
            }

            var now = DateTime.UtcNow;
            // With Expected = 8, 8 % 4 = 0 forces an ack; with Expected = 9, an ack goes out only
            // if more than 30 ms have passed or the file is complete.
            bool shouldAck = state.Expected >= state.ChunkCount ||
                             state.Expected % AckEveryChunks == 0 ||
                             (now - state.LastAckAt).TotalMilliseconds > 30;
            if (shouldAck)
            {
                state.LastAckAt = now;
                // At completion nothing is buffered, so the final progress ack carries no bitmap.
                SendAck(peer, id, state.Expected, 0, state.Expected >= state.ChunkCount ? Array.Empty<byte>() : BuildBitmap(state));
            }
            NotifyIncoming(state);
            // CompleteIncoming locks Sync again; the Monitor is re-entrant for the same thread, so
            // calling it from inside this lock works.
            if (state.Expected >= state.ChunkCount)
                CompleteIncoming(state);
        }
    }

    /// <summary>
    /// Returns the exact length chunk index must have: ChunkSize for every chunk but the last, and
    /// the remainder for the last. For example, chunk 2 of a 3000-byte file at 1400 gives min(1400,
    /// 3000 − 2800) = 200.
    /// </summary>
    private static int ExpectedChunkBytes(Incoming state, int index)
    {
        if (index < 0 || index >= state.ChunkCount) return -1;
        long pos = (long)index * state.ChunkSize;
        return (int)Math.Min((long)state.ChunkSize, state.TotalBytes - pos);
    }

    /// <summary>
    /// Appends to the file and to the incremental hash in the same order, and advances Expected.
    /// Callers must call it only for chunk Expected and only while holding Sync.
    /// </summary>
    private static void WriteChunk(Incoming state, byte[] data)
    {
        if (state.Stream == null) throw new InvalidOperationException("接收文件已关闭");
        state.Stream.Write(data, 0, data.Length);
        state.Hasher.AppendData(data);
        state.WrittenBytes += data.Length;
        state.Expected++;
    }

    /// <summary>
    /// Logs at most once a second and raises progress at most every 120 ms. The reported speed is
    /// Received divided by time since the offer, with a 1 ms floor.
    /// </summary>
    private void NotifyIncoming(Incoming state)
    {
        var now = DateTime.UtcNow;
        if (now - state.LastDiagAt >= TimeSpan.FromSeconds(1))
        {
            state.LastDiagAt = now;
            Log.Debug($"[incoming] {state.FileName} expected={state.Expected} buffered={state.Buffered.Count} " +
                      $"written={state.WrittenBytes} received={state.Received}");
        }
        if (now - state.LastNotifyAt < TimeSpan.FromMilliseconds(120)) return;
        state.LastNotifyAt = now;
        double elapsed = Math.Max(0.001, (now - state.CreatedAt).TotalSeconds);
        Raise(state, TransferStatus.Active, state.Received, "正在接收", state.Received / elapsed);
    }

    /// <summary>
    /// Bit i, least significant first within byte i / 8, marks chunk Expected + i as buffered.
    /// Scanning stops at ChunkCount so no bits are set past the end of the file.
    /// </summary>
    private static byte[] BuildBitmap(Incoming state)
    {
        var bitmap = new byte[AckBitmapBytes];
        for (int i = 0; i < MaxWindowChunks; i++)
        {
            int offset = state.Expected + i;
            if (offset >= state.ChunkCount) break;
            if (state.Buffered.ContainsKey(offset))
                bitmap[i / 8] |= (byte)(1 << (i % 8));
        }
        return bitmap;
    }

    /// <summary>
    /// Completes at most once, guarded by Completed. It closes the file, compares the SHA-256 of
    /// the written bytes with the offered hash using CryptoUtil.FixedEquals, and deletes the temp
    /// file with status 2 on a mismatch. On a match it renames the temp file, acks status 1 and
    /// records a receipt.
    /// </summary>
    private void CompleteIncoming(Incoming state)
    {
        lock (state.Sync)
        {
            if (state.Completed) return;
            state.Completed = true;
            try { state.Stream?.Dispose(); } catch { }
            state.Stream = null;
            try
            {
                var actual = state.Hasher.GetHashAndReset();
                state.Hasher.Dispose();
                if (!CryptoUtil.FixedEquals(actual, state.Hash))
                {
                    CleanupIncoming(state, deleteTemp: true);
                    lock (_lock) _incoming.Remove(state.Id);
                    SendAck(state.PeerId, state.Id, state.Expected, 2);
                    Raise(state, TransferStatus.Failed, state.Received, "文件校验失败，已删除");
                    return;
                }
                // Renaming with overwrite disabled throws if the final name now exists; the catch
                // below then reports failure and acks status 2.
                File.Move(state.TempPath, state.FinalPath, overwrite: false);
                state.BytesDone = state.TotalBytes;
                SendAck(state.PeerId, state.Id, (int)state.ChunkCount, 1);
                double elapsed = Math.Max(0.001, (DateTime.UtcNow - state.CreatedAt).TotalSeconds);
                Raise(state, TransferStatus.Completed, state.TotalBytes, "接收完成", state.TotalBytes / elapsed);
                lock (_lock)
                {
                    _completed[state.Id] = new CompletedReceipt
                    {
                        PeerId = state.PeerId,
                        ChunkCount = state.ChunkCount,
                        At = DateTime.UtcNow
                    };
                    // TrimCompleted runs only here, while _lock is held, so receipts are pruned
                    // only when another receive completes.
                    TrimCompleted();
                    _incoming.Remove(state.Id);
                }
            }
            catch (Exception ex)
            {
                lock (_lock) _incoming.Remove(state.Id);
                Raise(state, TransferStatus.Failed, state.Received, "保存失败：" + Friendly(ex));
                try { SendAck(state.PeerId, state.Id, state.Expected, 2); } catch { }
            }
        }
    }

    /// <summary>
    /// Parses an ack: id, then the cumulative next index clamped to int range, then a status byte
    /// (0 progress, 1 verified, 2 receiver failure), then an optional 32-byte bitmap. Updates
    /// happen under AckLock and wake the sender thread.
    /// </summary>
    private void HandleAck(byte[] payload)
    {
        if (payload.Length < 13) return;
        ulong id = BinaryPrimitives.ReadUInt64BigEndian(payload.AsSpan(0, 8));
        int next = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(8, 4)), int.MaxValue);
        byte status = payload[12];
        Outgoing? o;
        lock (_lock) o = _outgoing.GetValueOrDefault(id);
        if (o == null) return;
        if (status == 2)
        {
            Fail(o, "对方接收失败");
            return;
        }
        lock (o.AckLock)
        {
            o.Accepted = true;
            if (next > o.Acked) o.Acked = next;
            // Since Acked has just been raised to at least next, this holds only when next equals
            // the new maximum. A late ack with a lower next therefore cannot overwrite a newer
            // bitmap.
            if (payload.Length >= 13 + AckBitmapBytes && next >= o.Acked)
            {
                o.SackBase = next;
                Buffer.BlockCopy(payload, 13, o.SackBits, 0, AckBitmapBytes);
                o.HasSack = true;
            }
            if (status == 1) o.RemoteDone = true;
            Monitor.PulseAll(o.AckLock);
        }
    }

    /// <summary>
    /// The sender has all chunks acked. A live transfer that has written every chunk is completed
    /// here if the last chunk has not done so already, and a recently completed one gets its
    /// status-1 ack again.
    /// </summary>
    private void HandleDone(byte[] payload)
    {
        if (payload.Length < 8) return;
        ulong id = BinaryPrimitives.ReadUInt64BigEndian(payload.AsSpan(0, 8));
        Incoming? state;
        CompletedReceipt? completed;
        lock (_lock)
        {
            state = _incoming.GetValueOrDefault(id);
            completed = _completed.GetValueOrDefault(id);
        }
        if (state == null)
        {
            if (completed != null) SendAck(completed.PeerId, id, (int)completed.ChunkCount, 1);
            return;
        }
        lock (state.Sync)
            if (state.Expected >= state.ChunkCount && !state.Completed)
                CompleteIncoming(state);
    }

    /// <summary>
    /// Handles the peer's cancel the same way Cancel does, except it sends no FileCancel back, so
    /// the peers do not keep cancelling each other.
    /// </summary>
    private void HandleCancel(byte[] payload)
    {
        if (payload.Length < 8) return;
        ulong id = BinaryPrimitives.ReadUInt64BigEndian(payload.AsSpan(0, 8));
        Outgoing? o;
        Incoming? incoming;
        lock (_lock)
        {
            o = _outgoing.GetValueOrDefault(id);
            incoming = _incoming.GetValueOrDefault(id);
        }
        if (o != null)
        {
            o.Cancelled = true;
            lock (o.AckLock) Monitor.PulseAll(o.AckLock);
            Raise(o, TransferStatus.Canceled, o.BytesDone, "对方已取消");
            lock (_lock) _outgoing.Remove(id);
        }
        if (incoming != null)
        {
            incoming.Cancelled = true;
            lock (incoming.Sync)
            {
                CleanupIncoming(incoming, deleteTemp: true);
                incoming.Completed = true;
            }
            Raise(incoming, TransferStatus.Canceled, incoming.Received, "对方已取消");
            lock (_lock) _incoming.Remove(id);
        }
    }

    private void SendAck(PeerLink peer, ulong id, int next, byte status, byte[]? bitmap = null)
    {
        SendAck(peer.Member.PeerId, id, next, status, bitmap);
    }

    /// <summary>
    /// The ack frame is 13 bytes: id, next and status. A bitmap is appended only when it is exactly
    /// 32 bytes, and a negative next is sent as 0.
    /// </summary>
    private void SendAck(uint peerId, ulong id, int next, byte status, byte[]? bitmap = null)
    {
        int bitmapLen = bitmap != null && bitmap.Length == AckBitmapBytes ? AckBitmapBytes : 0;
        var payload = new byte[13 + bitmapLen];
        BinaryPrimitives.WriteUInt64BigEndian(payload.AsSpan(0, 8), id);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(8, 4), (uint)Math.Max(0, next));
        payload[12] = status;
        if (bitmapLen > 0) Buffer.BlockCopy(bitmap!, 0, payload, 13, bitmapLen);
        _session.SendApp(peerId, PacketType.FileAck, payload);
    }

    private void SendCancel(uint peerId, ulong id)
    {
        _session.SendApp(peerId, PacketType.FileCancel, BuildId(id));
    }

    private static byte[] BuildId(ulong id)
    {
        byte[] b = new byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(b, id);
        return b;
    }

    /// <summary>
    /// Builds the frame that HandleOffer parses, with the hash at offsets 26 to 57 and the name
    /// from 58. The name length is written as a 16-bit value.
    /// </summary>
    private static byte[] BuildOffer(Outgoing o)
    {
        byte[] name = Encoding.UTF8.GetBytes(o.FileName);
        byte[] payload = new byte[58 + name.Length];
        BinaryPrimitives.WriteUInt64BigEndian(payload.AsSpan(0, 8), o.Id);
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(8, 8), o.TotalBytes);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(16, 4), (uint)o.ChunkSize);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(20, 4), o.ChunkCount);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(24, 2), (ushort)name.Length);
        o.Hash.CopyTo(payload.AsSpan(26, AckBitmapBytes));
        name.CopyTo(payload.AsSpan(58));
        return payload;
    }

    /// <summary>
    /// Reads the whole file once, in 64 KiB blocks, to get the SHA-256 digest that goes into the
    /// offer. It returns null on cancel or on a read error; in the error case Fail has already
    /// reported.
    /// </summary>
    private byte[]? HashFile(string path, Outgoing o)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan);
            using var sha = SHA256.Create();
            byte[] buf = new byte[64 * 1024];
            long total = 0;
            int n;
            while ((n = fs.Read(buf, 0, buf.Length)) > 0)
            {
                if (o.Cancelled) return null;
                sha.TransformBlock(buf, 0, n, null, 0);
                total += n;
                // Raises Preparing progress whenever the running total is a multiple of 1 MiB (1
                // << 20) and once at the end of the file.
                if ((total & ((1 << 20) - 1)) == 0 || total == o.TotalBytes)
                    Raise(o, TransferStatus.Preparing, total, "正在校验文件");
            }
            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return sha.Hash;
        }
        catch (Exception ex)
        {
            Fail(o, "读取文件失败：" + Friendly(ex));
            return null;
        }
    }

    /// <summary>
    /// Picks a name in the receive directory that is free both as a final file and as a
    /// .lanlink-part temp. It tries "a.txt", then "a (1).txt" up to "a (999).txt", and otherwise
    /// uses a random GUID with the same extension.
    /// </summary>
    private string UniquePath(string name)
    {
        string safe = SanitizeName(name);
        string path = Path.Combine(_receiveDir, safe);
        if (!File.Exists(path) && !File.Exists(path + ".lanlink-part")) return path;
        string stem = Path.GetFileNameWithoutExtension(safe);
        string ext = Path.GetExtension(safe);
        for (int i = 1; i < 1000; i++)
        {
            path = Path.Combine(_receiveDir, $"{stem} ({i}){ext}");
            if (!File.Exists(path) && !File.Exists(path + ".lanlink-part")) return path;
        }
        return Path.Combine(_receiveDir, Guid.NewGuid().ToString("N") + ext);
    }

    /// <summary>
    /// Keeps only the last path component of the remote name, replaces invalid characters with '_',
    /// and substitutes "file" when the name is blank. Names over 180 characters keep their
    /// extension; a 200-character name ending ".zip" becomes its first 176 characters plus ".zip".
    /// </summary>
    private static string SanitizeName(string name)
    {
        string s = Path.GetFileName(name).Trim();
        if (s.Length == 0) s = "file";
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        if (s.Length > 180)
        {
            string ext = Path.GetExtension(s);
            s = s.Substring(0, Math.Max(1, 180 - ext.Length)) + ext;
        }
        return s;
    }

    /// <summary>
    /// Can run on the send thread or on the packet thread through HandleAck, and the Failed flag
    /// lets only the first call report. Setting Cancelled and pulsing AckLock makes RunOutgoing
    /// leave its waits, and the FileCancel tells the receiver to drop its temp file.
    /// </summary>
    private void Fail(Outgoing o, string message)
    {
        if (o.Failed) return;
        o.Cancelled = true;
        o.Failed = true;
        lock (o.AckLock) Monitor.PulseAll(o.AckLock);
        try { SendCancel(o.PeerId, o.Id); } catch { }
        Raise(o, TransferStatus.Failed, o.BytesDone, message);
        lock (_lock) _outgoing.Remove(o.Id);
    }

    /// <summary>
    /// Releases the file handle and the hasher, and deletes the temp file when asked. Every error
    /// is swallowed, so this can be called again on an already cleaned-up transfer.
    /// </summary>
    private void CleanupIncoming(Incoming state, bool deleteTemp)
    {
        try { state.Stream?.Dispose(); } catch { }
        state.Stream = null;
        try { state.Hasher.Dispose(); } catch { }
        if (deleteTemp)
        {
            try { if (File.Exists(state.TempPath)) File.Delete(state.TempPath); } catch { }
        }
    }

    /// <summary>
    /// Checks once a second whether chunks have stopped arriving, for as long as the transfer is
    /// neither cancelled nor completed. After 25 idle seconds it marks the transfer completed under
    /// Sync so that HandleChunk stops, cleans up, tells the sender, and reports the failure.
    /// </summary>
    private void IncomingWatchdog(Incoming state)
    {
        while (!state.Cancelled && !state.Completed)
        {
            Thread.Sleep(1000);
            if (state.Cancelled || state.Completed) return;
            if ((DateTime.UtcNow - state.LastChunkAt).TotalSeconds >= IncomingTimeoutSeconds)
            {
                lock (state.Sync)
                {
                    if (state.Cancelled || state.Completed) break;
                    state.Cancelled = true;
                    CleanupIncoming(state, deleteTemp: true);
                    state.Completed = true;
                }
                try { SendCancel(state.PeerId, state.Id); } catch { }
                RaiseInternal(state, TransferStatus.Failed, state.Received, "接收超时，已清理临时文件");
                RemoveIncoming(state.Id);
                return;
            }
        }
    }

    /// <summary>
    /// Converts acked chunks to bytes, capped at the file size because the last chunk is short. For
    /// example, 3 chunks of a 3000-byte file give min(3000, 4200) = 3000.
    /// </summary>
    private static long ChunkBytes(Outgoing o, int chunks)
    {
        return Math.Min(o.TotalBytes, (long)chunks * o.ChunkSize);
    }

    private static double Speed(Outgoing o, DateTime started, int chunks)
    {
        double s = Math.Max(0.001, (DateTime.UtcNow - started).TotalSeconds);
        return ChunkBytes(o, chunks) / s;
    }

    /// <summary>
    /// Clamps bytes to the file size, stores it as BytesDone, and publishes a snapshot of the
    /// transfer. Handlers run on whichever thread is reporting: the send thread, the packet thread
    /// or a caller of Cancel.
    /// </summary>
    private void Raise(Outgoing o, TransferStatus status, long bytes, string message, double speed = 0)
    {
        if (bytes > o.TotalBytes) bytes = o.TotalBytes;
        o.BytesDone = bytes;
        Updated?.Invoke(new TransferUpdate
        {
            Id = o.Id,
            PeerId = o.PeerId,
            PeerNick = o.PeerNick,
            FileName = o.FileName,
            Bytes = bytes,
            TotalBytes = o.TotalBytes,
            BytesPerSecond = speed,
            Direction = TransferDirection.Send,
            Status = status,
            Message = message,
            LocalPath = o.Path,
            CanCancel = status is TransferStatus.Preparing or TransferStatus.Waiting or TransferStatus.Active
        });
    }

    /// <summary>
    /// The receive-side version only exposes the final path once the file is completed, and allows
    /// cancelling only while the transfer is active.
    /// </summary>
    private void Raise(Incoming o, TransferStatus status, long bytes, string message, double speed = 0)
    {
        if (bytes > o.TotalBytes) bytes = o.TotalBytes;
        o.BytesDone = bytes;
        Updated?.Invoke(new TransferUpdate
        {
            Id = o.Id,
            PeerId = o.PeerId,
            PeerNick = o.PeerNick,
            FileName = o.FileName,
            Bytes = bytes,
            TotalBytes = o.TotalBytes,
            BytesPerSecond = speed,
            Direction = TransferDirection.Receive,
            Status = status,
            Message = message,
            LocalPath = status == TransferStatus.Completed ? o.FinalPath : "",
            CanCancel = status == TransferStatus.Active
        });
    }

    /// <summary>
    /// Used from the watchdog task, where an exception thrown by an Updated handler would otherwise
    /// be unobserved.
    /// </summary>
    private void RaiseInternal(Incoming o, TransferStatus status, long bytes, string message)
    {
        try { Raise(o, status, bytes, message); } catch { }
    }

    private void RemoveIncoming(ulong id)
    {
        lock (_lock) _incoming.Remove(id);
    }

    /// <summary>
    /// Draws a random positive 64-bit id that is never zero. Both sides use the id to key all
    /// packets for one transfer.
    /// </summary>
    private static ulong NewId()
    {
        ulong id;
        do { id = (ulong)Random.Shared.NextInt64(1, long.MaxValue); } while (id == 0);
        return id;
    }

    private static string Friendly(Exception ex)
    {
        string msg = ex.Message;
        return string.IsNullOrWhiteSpace(msg) ? ex.GetType().Name : msg;
    }

    /// <summary>
    /// Sets _disposed first so SendFile and OnAppPacket refuse new work, then cancels each live
    /// transfer, sending FileCancel to each peer, and finally clears the tables.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _session.AppPacketReceived -= OnAppPacket; } catch { }
        List<ulong> ids;
        lock (_lock) ids = _outgoing.Keys.Concat(_incoming.Keys).Distinct().ToList();
        foreach (var id in ids) { try { Cancel(id); } catch { } }
        lock (_lock)
        {
            _outgoing.Clear();
            _incoming.Clear();
        }
    }

    /// <summary>
    /// Drops receipts older than 30 seconds; the caller must hold _lock.
    /// </summary>
    private void TrimCompleted()
    {
        var cutoff = DateTime.UtcNow.AddSeconds(-30);
        foreach (var id in _completed.Where(kv => kv.Value.At < cutoff).Select(kv => kv.Key).ToList())
            _completed.Remove(id);
    }

    /// <summary>
    /// Sender state. Acked, SackBase, SackBits, HasSack, Accepted and RemoteDone change only under
    /// AckLock, and changes are signalled with a pulse on it. Cancelled is volatile so the send
    /// loop can poll it without the lock.
    /// </summary>
    private sealed class Outgoing
    {
        public ulong Id;
        public uint PeerId;
        public string PeerNick = "";
        public string FileName = "";
        public long TotalBytes;
        public long BytesDone;
        public uint ChunkCount;
        public int ChunkSize;
        public int WindowChunks;
        public string Path = "";
        public byte[] Hash = Array.Empty<byte>();
        public FileStream? Stream;
        /// <summary>
        /// Highest cumulative ack seen, meaning the number of chunks the receiver has written in
        /// order.
        /// </summary>
        public int Acked;
        public volatile bool Cancelled;
        public bool Failed;
        public bool RemoteDone;
        public readonly object AckLock = new();
        public readonly byte[] SackBits = new byte[AckBitmapBytes];
        public bool HasSack;
        public bool Accepted;
        /// <summary>
        /// The chunk index that bit 0 of SackBits refers to.
        /// </summary>
        public int SackBase;
        public DateTime CreatedAt;
        public DateTime LastNotifyAt = DateTime.MinValue;
    }

    /// <summary>
    /// Receiver state, changed under Sync. Expected is both the count of chunks written and the
    /// index of the next chunk to write. Buffered holds chunks ahead of order within 256 of
    /// Expected, and Received = WrittenBytes + BufferedBytes.
    /// </summary>
    private sealed class Incoming
    {
        public ulong Id;
        public uint PeerId;
        public string PeerNick = "";
        public string FileName = "";
        public long TotalBytes;
        public long BytesDone;
        public uint ChunkCount;
        public int ChunkSize;
        public int Expected;
        public long WrittenBytes;
        public long BufferedBytes;
        public long Received;
        public string TempPath = "";
        public string FinalPath = "";
        public byte[] Hash = Array.Empty<byte>();
        public IncrementalHash? Hasher;
        public FileStream? Stream;
        public readonly Dictionary<int, byte[]> Buffered = new();
        public readonly object Sync = new();
        /// <summary>
        /// Updated for every chunk that passes validation, including duplicates that were already
        /// buffered; IncomingWatchdog measures idle time from it.
        /// </summary>
        public DateTime LastChunkAt;
        public DateTime LastAckAt = DateTime.MinValue;
        public DateTime LastNotifyAt = DateTime.MinValue;
        public DateTime LastDiagAt = DateTime.MinValue;
        public volatile bool Cancelled;
        public bool Completed;
        public DateTime CreatedAt;
    }

    /// <summary>
    /// Kept in _completed so that repeated offers or FileDone for a finished file can be answered
    /// with status 1 and the full chunk count.
    /// </summary>
    private sealed class CompletedReceipt
    {
        public uint PeerId;
        public uint ChunkCount;
        public DateTime At;
    }
}
