using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace LanLink.Tests;

/// <summary>
/// Virtual adapter (Wintun stand-in over Linux TUN, netsh stand-in) and discovery bridge; needs root. Run alone,
/// and the side without an adapter is disposed first, so no session keeps a 10.88.0.x candidate once its adapter
/// is gone (a packet to it would then leave the machine).
/// </summary>
[CollectionDefinition(nameof(TunnelTests), DisableParallelization = true)]
[Collection(nameof(TunnelTests))]
public class TunnelTests
{
    /// <summary>
    /// The announcement carries port 25570, which the discovery test expects as the room's
    /// GamePort.
    /// </summary>
    private static readonly byte[] Announcement = Encoding.UTF8.GetBytes("[MOTD]周末联机[/MOTD][AD]25570[/AD]");

    /// <summary>
    /// Interfaces are matched by exact name, which confirms the adapter is created on join and gone
    /// after disposal.
    /// </summary>
    private static bool AdapterExists(string name) => NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == name);

    private static UdpClient Listen(IPEndPoint at)
    {
        var s = new UdpClient();
        // ReuseAddress is set before Bind so that the port can be bound even if another socket
        // already uses it.
        s.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        s.Client.Bind(at);
        return s;
    }

    [Fact]
    public async Task Tunnel_GamePacketsCrossBothWaysAndDiscoveryIsInjected()
    {
        await using var server = await Rooms.StartServerAsync();
        var host = Rooms.Session(server, "房主");
        var guest = Rooms.Session(server, "小明", tun: true, adapter: "llk-tun1");
        try
        {
            await Rooms.JoinedPairAsync(host, guest);
            Assert.True(AdapterExists("llk-tun1"));
            // Discovery on the guest must become available within 3 s of the join.
            await Rooms.UntilAsync(() => guest.DiscoveryAvailable, 3000);

            using var game = Listen(new IPEndPoint(IPAddress.Parse("10.88.0.2"), 6000));
            var payload = Encoding.UTF8.GetBytes("来自房主的游戏包");
            host.SendRawToPeer(guest.MyPeerId, Ipv4Packet.BuildUdp(IPAddress.Parse("10.88.0.1"), 5000, IPAddress.Parse("10.88.0.2"), 6000, payload));
            var got = await game.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(payload, got.Buffer);
            Assert.Equal(new IPEndPoint(IPAddress.Parse("10.88.0.1"), 5000), got.RemoteEndPoint);

            var before = Interlocked.Read(ref host.PacketsReceivedFromPeers);
            await game.SendAsync(Encoding.UTF8.GetBytes("回复"), new IPEndPoint(IPAddress.Parse("10.88.0.1"), 5000));
            await Rooms.UntilAsync(() => Interlocked.Read(ref host.PacketsReceivedFromPeers) > before, 5000);

            using var lan = Listen(new IPEndPoint(IPAddress.Any, 4445));
            var heard = lan.ReceiveAsync();
            // The host sends the announcement to its only peer, and the guest re-emits it on 4445
            // as coming from 10.88.0.1.
            host.Peers[0].SendDiscovery(Announcement);
            var ad = await heard.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(Announcement, ad.Buffer);
            Assert.Equal(new IPEndPoint(IPAddress.Parse("10.88.0.1"), 4445), ad.RemoteEndPoint);
        }
        finally { host.Dispose(); guest.Dispose(); }
        Assert.False(AdapterExists("llk-tun1"));
    }

    [Fact]
    public async Task Discovery_LocalAnnouncementSetsGamePortForTheRoom()
    {
        await using var server = await Rooms.StartServerAsync();
        var host = Rooms.Session(server, "房主", tun: true, adapter: "llk-tun2");
        var guest = Rooms.Session(server, "小明");
        try
        {
            await Rooms.JoinedPairAsync(host, guest);
            Assert.True(AdapterExists("llk-tun2"));
            await Rooms.UntilAsync(() => host.DiscoveryAvailable, 3000);
            // First throws if the machine has no address outside 10.88.0.x.
            var own = UdpTransport.LocalIPv4Addresses(false).First(a => !a.ToString().StartsWith("10.88.0."));
            using var gameHost = new UdpClient(new IPEndPoint(own, 0));
            // The announcement is sent again on every poll until both sessions report 25570, so an
            // early datagram that is lost does not fail the test.
            await Rooms.UntilAsync(() =>
            {
                gameHost.Send(Announcement, new IPEndPoint(own, 4445));
                return host.GamePort == 25570 && guest.GamePort == 25570;
            }, 5000);
        }
        finally { guest.Dispose(); host.Dispose(); }
        Assert.False(AdapterExists("llk-tun2"));
    }
}
