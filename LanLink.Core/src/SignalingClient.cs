/*
 * Keeps one WebSocket connection to a signaling server and turns its traffic into events.
 * ConnectAsync opens the socket under a timeout, then starts a receive loop and a heartbeat loop
 * that share one cancellation token source, so cancelling it stops both. The receive loop
 * reassembles fragmented frames, raises MessageReceived for JSON text frames and BinaryReceived
 * for binary frames. All sends go through one semaphore, and a close frame or an unexpected
 * receive error raises Closed.
 */
using System.Net.WebSockets;
using System.Text.Json;

namespace LanLink.Core;

/// <summary>
/// WebSocket 信令客户端：负责 WS 通道与 JSON 协议的收发。
/// </summary>
public sealed class SignalingClient : IDisposable
{
    public bool IsConnected => _ws?.State == System.Net.WebSockets.WebSocketState.Open;

    public event Action<SigMessage>? MessageReceived;
    public event Action<byte[]>? BinaryReceived;
    public event Action<string>? Closed;

    public string Url { get; }

    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private Task? _receiveTask;
    private Task? _heartbeatTask;
    /// <summary>
    /// Serialises SendJsonAsync, SendBinaryAsync and heartbeat pings, because a ClientWebSocket
    /// allows only one outstanding send at a time.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public SignalingClient(string url) { Url = url; }

    public async Task ConnectAsync(TimeSpan timeout)
    {
        // A reconnect replaces the old socket; cancelling the previous token ends the old receive
        // and heartbeat loops without reporting a closure.
        _cts?.Cancel();
        _ws?.Dispose();
        _ws = new ClientWebSocket();
        _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        try { _ws.Options.Proxy = null; } catch { }

        // This source only bounds the handshake; when it expires the OperationCanceledException is
        // rethrown as TimeoutException.
        _cts = new CancellationTokenSource(timeout);
        try
        {
            await _ws.ConnectAsync(new Uri(Url), _cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw new TimeoutException("连接服务器超时");
        }

        // A fresh source without a timeout replaces it, otherwise both loops would be cancelled
        // once the connect timeout elapsed.
        _cts = new CancellationTokenSource();
        _receiveTask = Task.Run(() => ReceiveLoop(_cts.Token));
        _heartbeatTask = Task.Run(() => HeartbeatLoop(_cts.Token));
        Log.Info("信令服务器已连接: " + Url);
    }

    /// <summary>
    /// 应用层心跳：每 20s 发一次应用层 ping，保持连接活跃。
    /// </summary>
    private async Task HeartbeatLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(20), token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            // While the socket is not open the loop skips the ping but keeps running until
            // cancelled; a failed send ends it.
            if (token.IsCancellationRequested || !IsConnected) continue;
            try { await SendJsonAsync(new { t = "ping", ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }).ConfigureAwait(false); }
            catch { break; }
        }
    }

    private async Task ReceiveLoop(CancellationToken token)
    {
        var buffer = new byte[8192];
        // The socket is captured once, so a reconnect that replaces _ws cannot switch this loop
        // onto the new socket.
        var ws = _ws;
        if (ws == null) return;
        try
        {
            while (!token.IsCancellationRequested && ws.State == System.Net.WebSockets.WebSocketState.Open)
            {
                using var ms = new System.IO.MemoryStream();
                WebSocketReceiveResult result;
                var tooLarge = false;
                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                    if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                    {
                        Closed?.Invoke("服务器关闭了连接");
                        return;
                    }
                    // Past 64 KB the rest of the message is read and dropped with it.
                    if (ms.Length > 64 * 1024) tooLarge = true;
                    else ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                // Size is checked before each write, so a message is dropped only when a chunk
                // arrives after more than 65,536 bytes are buffered; one ending within that last
                // 8,192-byte chunk is still delivered, e.g. at 73,728 bytes.
                if (tooLarge) continue;

                if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Text)
                {
                    var text = System.Text.Encoding.UTF8.GetString(ms.ToArray());
                    try
                    {
                        using var doc = JsonDocument.Parse(text);
                        // Cloning detaches the element from the document disposed at the end of
                        // this block, so handlers may keep Root.
                        var root = doc.RootElement.Clone();
                        // A missing or non-string "t" property, or a root that is not an object,
                        // yields an empty Type rather than an error.
                        var type = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("t", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()! : "";
                        MessageReceived?.Invoke(new SigMessage { Type = type, Root = root });
                    }
                    catch (JsonException ex)
                    {
                        Log.Warn("信令 JSON 解析失败: " + ex.Message);
                    }
                }
                else if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Binary)
                {
                    BinaryReceived?.Invoke(ms.ToArray());
                }
            }
        }
        catch (OperationCanceledException) { /* ignore */ }
        catch (Exception ex)
        {
            // Errors after cancellation come from a local close or reconnect and are not reported;
            // others are logged and raised as Closed with the exception message.
            if (!token.IsCancellationRequested)
            {
                Log.Exception("信令接收循环", ex);
                Closed?.Invoke(ex.Message);
            }
        }
    }

    public async Task SendJsonAsync(object payload)
    {
        var ws = _ws;
        // Unlike SendBinaryAsync, this throws when the socket is missing or not open, which is how
        // the heartbeat loop learns to stop.
        if (ws == null || ws.State != System.Net.WebSockets.WebSocketState.Open)
            throw new InvalidOperationException("信令未连接");
        var data = JsonSerializer.SerializeToUtf8Bytes(payload);
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await ws.SendAsync(new ArraySegment<byte>(data), System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
        }
        finally { _sendLock.Release(); }
    }

    public async Task SendBinaryAsync(byte[] data)
    {
        var ws = _ws;
        if (ws == null || ws.State != System.Net.WebSockets.WebSocketState.Open) return;
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try { await ws.SendAsync(new ArraySegment<byte>(data), System.Net.WebSockets.WebSocketMessageType.Binary, true, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { Log.Debug("relay send: " + ex.Message); }
        finally { _sendLock.Release(); }
    }

    public async Task CloseAsync()
    {
        try
        {
            // Cancelling first stops the heartbeat and marks any later receive-loop error as
            // expected, so this local close is not reported through Closed.
            _cts?.Cancel();
            if (_ws?.State == System.Net.WebSockets.WebSocketState.Open)
                await _ws.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).ConfigureAwait(false);
        }
        catch { /* ignore */ }
        try { _ws?.Dispose(); }
        catch { /* ignore */ }
        finally
        {
            // _ws is cleared even if disposal throws, so IsConnected reports false and both send
            // methods refuse to send afterwards.
            _ws = null;
            _heartbeatTask = null;
        }
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); }
        catch { }
        try { _ws?.Dispose(); }
        catch { }
        // Waits at most 500 ms for the receive loop to end after cancellation and socket disposal;
        // a timeout or fault is ignored.
        try { _receiveTask?.Wait(500); }
        catch { }
        _sendLock.Dispose();
    }
}

public sealed class SigMessage
{
    public string Type { get; init; } = "";
    public JsonElement Root { get; init; }
}
