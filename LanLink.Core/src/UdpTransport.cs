using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LanLink.Core.Transport;

/// <summary>
/// 本机 UDP 端点：P2P 包与 STUN 共用同一个套接字，使 STUN 观测到的映射就是成员直连使用的映射。
/// </summary>
public sealed class UdpTransport : IDisposable
{
    private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private volatile bool _running = true;

    public int LocalPort { get; }
    public StunClient Stun { get; }

    /// <summary>收到可解析的 LanLink 包；viaRelay 恒为 false（中继包由 RoomSession 从信令通道送入）。</summary>
    public event Action<LanPacket, IPEndPoint?, bool>? PacketReceived;

    public UdpTransport(int preferredPort)
    {
        try { _socket.Bind(new IPEndPoint(IPAddress.Any, preferredPort)); }
        catch (SocketException ex)
        {
            // 固定端口被占用（如同机第二个实例）时改用系统分配的端口。
            Log.Warn($"UDP 端口 {preferredPort} 不可用（{ex.SocketErrorCode}），改用随机端口");
            _socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        }
        LocalPort = ((IPEndPoint)_socket.LocalEndPoint!).Port;
        Stun = new StunClient(this);
        new Thread(ReceiveLoop) { IsBackground = true, Name = "LanLink-UdpRx" }.Start();
    }

    private void ReceiveLoop()
    {
        var buf = new byte[2048];
        while (_running)
        {
            try
            {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                var n = _socket.ReceiveFrom(buf, ref remote);
                var data = buf.AsSpan(0, n);
                if (n >= 20 && data[0] == 0x01 && data[1] == 0x01 && data[4] == 0x21 && data[5] == 0x12 && data[6] == 0xA4 && data[7] == 0x42)
                {
                    Stun.HandleResponse(data.ToArray());
                    continue;
                }
                var packet = LanProtocol.Parse(data);
                if (packet != null) PacketReceived?.Invoke(packet, (IPEndPoint)remote, false);
            }
            catch (SocketException ex)
            {
                // Windows 上发往关闭端口会在下一次接收时报 ConnectionReset，忽略继续收。
                if (_running) Log.Debug("UDP 接收: " + ex.SocketErrorCode);
            }
            catch (ObjectDisposedException) { return; }
            catch (Exception ex)
            {
                if (_running) Log.Exception("UDP 接收", ex);
            }
        }
    }

    public void Send(byte[] data, IPEndPoint endpoint)
    {
        try { _socket.SendTo(data, endpoint); }
        catch (Exception ex) { Log.Debug($"UDP 发送到 {endpoint} 失败: {ex.Message}"); }
    }

    /// <summary>本机非回环网卡的 IPv4 单播地址；includeBroadcast 时附带各自的定向广播地址。</summary>
    public static List<IPAddress> LocalIPv4Addresses(bool includeBroadcast)
    {
        var list = new List<IPAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Down || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ua.Address)) continue;
                    list.Add(ua.Address);
                    if (!includeBroadcast) continue;
                    var ip = ua.Address.GetAddressBytes();
                    var mask = ua.IPv4Mask.GetAddressBytes();
                    for (int i = 0; i < 4; i++) ip[i] |= (byte)~mask[i];
                    list.Add(new IPAddress(ip));
                }
            }
        }
        catch (Exception ex) { Log.Warn("枚举本机地址失败: " + ex.Message); }
        return list;
    }

    public void Dispose()
    {
        _running = false;
        try { _socket.Close(); } catch { }
    }
}
