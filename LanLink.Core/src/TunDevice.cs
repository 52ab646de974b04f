/*
 * Wraps a Wintun virtual adapter. Open creates or reopens the adapter, starts a packet session,
 * assigns a /24 IPv4 address and MTU, adjusts network profile and firewall, then starts a
 * background thread that raises PacketReceived for each packet read from the session. Send writes
 * packets the other way through the same session under a lock. Dispose stops the read thread
 * before ending the session and closing the adapter. NetworkImpairment separately holds clamped
 * loss, delay and bandwidth settings with three presets.
 */
using System.Runtime.InteropServices;

namespace LanLink.Core;

/// <summary>
/// Wintun 虚拟网卡包装：create → start-session → 配 IP/MTU → 读包线程。
/// 调用方通过 <see cref="PacketReceived"/> 接收"入向"包，通过 <see cref="Send"/> 写"出向"包。
/// </summary>
public sealed class TunDevice : IDisposable
{
    public string VirtualIp { get; private set; } = "";
    public bool IsOpen => _session != IntPtr.Zero;
    public string AdapterName => _adapterName;

    private readonly string _adapterName;
    private IntPtr _adapter = IntPtr.Zero;
    private IntPtr _session = IntPtr.Zero;
    private Thread? _readThread;
    private volatile bool _running;
    private readonly object _sendLock = new();

    public event Action<byte[]>? PacketReceived;

    private DateTime _lastDropLog = DateTime.MinValue;

    public TunDevice(string adapterName = "LanLink")
    {
        _adapterName = adapterName;
    }

    public bool Open(string virtualIp, int mtu)
    {
        // A second call on an open device returns true without changing VirtualIp or the assigned
        // address.
        if (IsOpen) return true;
        VirtualIp = virtualIp;

        // 1) create
        _adapter = WintunNative.WintunCreateAdapter(_adapterName, "LanLink", IntPtr.Zero);
        if (_adapter == IntPtr.Zero)
        {
            // 可能已经存在(同名) - 尝试打开
            _adapter = WintunNative.WintunOpenAdapter(_adapterName);
        }
        if (_adapter == IntPtr.Zero)
        {
            Log.Error("WintunCreateAdapter 失败，错误码 " + Marshal.GetLastWin32Error());
            return false;
        }

        // 2) start session
        _session = WintunNative.WintunStartSession(_adapter, 0x40000u);
        if (_session == IntPtr.Zero)
        {
            Log.Error("WintunStartSession 失败，错误码 " + Marshal.GetLastWin32Error());
            WintunNative.WintunCloseAdapter(_adapter);
            _adapter = IntPtr.Zero;
            return false;
        }

        // 3) 配置 IP
        // 虚拟网卡刚创建后 IP Helper 尚未完成绑定，首次赋 IP 往往失败，必须重试。
        var ipOk = false;
        // Eight tries with a 350 ms sleep after every failure mean a persistent failure costs
        // about 2.8 s before giving up.
        for (var tryNo = 0; tryNo < 8 && !ipOk; tryNo++)
        {
            ipOk = NetworkConfigurator.SetIpv4Address(_adapterName, virtualIp, 24);
            if (!ipOk) Thread.Sleep(350);
        }
        if (!ipOk)
        {
            Log.Error("为虚拟网卡设置 IP 失败: " + virtualIp);
            // Ends the session and closes the adapter; no read thread has been started yet.
            Dispose();
            return false;
        }

        NetworkConfigurator.SetMtu(_adapterName, mtu);

        // 4) 防火墙/网络位置（使 UDP 数据可入站）
        NetworkConfigurator.SetPrivateProfile(_adapterName);
        NetworkConfigurator.EnsureFirewallRules();

        // 5) 读取循环线程：GetReadWaitEvent + ReceivePacket
        _running = true;
        _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "LanLink-TunRx" };
        _readThread.Start();

        Log.Info($"虚拟网卡已就绪: {_adapterName} {virtualIp}/24 mtu={mtu}");
        return true;
    }

    private void ReadLoop()
    {
        var evt = WintunNative.WintunGetReadWaitEvent(_session);
        while (_running)
        {
            IntPtr buf = WintunNative.WintunReceivePacket(_session, out uint size);
            if (buf == IntPtr.Zero)
            {
                const int ERROR_NO_MORE_ITEMS = 259;
                int err = Marshal.GetLastWin32Error();
                // An empty ring waits on the read event for at most 200 ms so _running is
                // rechecked regularly; other errors back off 50 ms.
                if (err == ERROR_NO_MORE_ITEMS)
                {
                    WintunNative.WaitForSingleObject(evt, 200);
                }
                else
                {
                    Thread.Sleep(50);
                }
                continue;
            }
            try
            {
                // Packets of zero or over 1600 bytes are dropped; continue still runs the finally,
                // so the ring slot is released.
                if (size == 0 || size > 1600) continue;
                var data = new byte[size];
                // Data is copied out because the buffer goes back to Wintun in the finally; a
                // handler exception is logged so reading continues.
                Marshal.Copy(buf, data, 0, (int)size);
                try { PacketReceived?.Invoke(data); }
                catch (Exception ex) { Log.Exception("TUN packet handler", ex); }
            }
            finally
            {
                WintunNative.WintunReleaseReceivePacket(_session, buf);
            }
        }
    }

    /// <summary>把一个 IP 包写入虚拟网卡（内核当作本机入向数据来处理）。</summary>
    public bool Send(byte[] packet)
    {
        if (_session == IntPtr.Zero || packet.Length == 0) return false;
        // Keeps each allocate, copy and send together per packet and guards _lastDropLog.
        lock (_sendLock)
        {
            var buffer = WintunNative.WintunAllocateSendPacket(_session, (uint)packet.Length);
            if (buffer == IntPtr.Zero)
            {
                // A full ring drops the packet, and the warning is logged at most once per 10 s.
                if ((DateTime.Now - _lastDropLog).TotalSeconds > 10)
                {
                    _lastDropLog = DateTime.Now;
                    Log.Warn("虚拟网卡发送缓冲已满，丢弃数据包");
                }
                return false;
            }
            Marshal.Copy(packet, 0, buffer, packet.Length);
            WintunNative.WintunSendPacket(_session, buffer);
            return true;
        }
    }

    public void Dispose()
    {
        _running = false;
        if (_readThread != null)
        {
            // Waits up to 700 ms; an idle read loop rechecks _running at least every 200 ms.
            try { _readThread.Join(700); } catch { /* ignore */ }
            _readThread = null;
        }
        if (_session != IntPtr.Zero)
        {
            try { WintunNative.WintunEndSession(_session); } catch { /* ignore */ }
            _session = IntPtr.Zero;
        }
        if (_adapter != IntPtr.Zero)
        {
            try { WintunNative.WintunCloseAdapter(_adapter); } catch { /* ignore */ }
            _adapter = IntPtr.Zero;
        }
        Log.Info("虚拟网卡已关闭");
    }
}

public sealed class NetworkImpairment
{
    public NetworkImpairment(string name, double lossPercent, int minDelayMs, int maxDelayMs, double maxMbps = 0)
    {
        Name = name;
        // Out-of-range values are clamped: new("x", 150, 50, 20) gives 100 % loss and both delays
        // 50 ms; a negative bandwidth becomes 0.
        LossPercent = Math.Clamp(lossPercent, 0, 100);
        MinDelayMs = Math.Max(0, minDelayMs);
        MaxDelayMs = Math.Max(MinDelayMs, maxDelayMs);
        MaxMbps = Math.Max(0, maxMbps);
    }

    public string Name { get; }
    public double LossPercent { get; }
    public int MinDelayMs { get; }
    public int MaxDelayMs { get; }
    public double MaxMbps { get; }

    public static NetworkImpairment Lan { get; } = new("局域网", 0, 0, 0, 0);
    public static NetworkImpairment Wifi { get; } = new("Wi-Fi", 2, 20, 45, 0);
    public static NetworkImpairment Weak { get; } = new("弱网", 8, 70, 110, 0);
}
