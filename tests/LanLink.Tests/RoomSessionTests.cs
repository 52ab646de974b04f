/*
 * Drives whole RoomSession flows against a StandInServer that each test starts on free loopback
 * ports. The tests cover creating, listing and joining a password-locked room until both sides
 * reach a secured P2P path, and a forced relay path on which file sending is refused. They also
 * check that server and rule errors come back as exception messages, that leaving removes a member
 * and that a host leaving dissolves the room. Two lower-level clients, the SignalingClient and the
 * STUN query, are checked as well.
 */
namespace LanLink.Tests;

public class RoomSessionTests
{
    [Fact]
    public async Task CreateBrowseJoin_LockedRoomReachesP2P()
    {
        await using var server = await Rooms.StartServerAsync();
        using var host = Rooms.Session(server, "房主");
        using var guest = Rooms.Session(server, "小明");
        // The arguments are room name, password, maximum players and game port. A non-empty
        // password is what makes the listing show Locked.
        await host.CreateRoomAsync("周末联机", "secret", 4, 25565);
        Assert.Equal(SessionState.InRoom, host.State);

        var room = Assert.Single(await Rooms.ListAsync(guest));
        Assert.Equal(host.RoomId, room.Id);
        Assert.True(room.Locked);
        // Only the host is in the room at this point, out of 4 places.
        Assert.Equal("1/4", room.PlayersText);
        Assert.Equal("房主", room.Host);
        Assert.Equal(host.RoomSaltB64, room.Salt);

        // The counters are subscribed before the guest joins, so the join's member and peer events
        // are all counted.
        int membersChanged = 0, peerChanged = 0;
        host.MembersChanged += () => membersChanged++;
        host.PeerChanged += _ => peerChanged++;
        await guest.JoinRoomAsync(room, "secret");
        Assert.Equal(SessionState.InRoom, guest.State);
        // The guest learns the game port from the room, without setting it itself.
        Assert.Equal(25565, guest.GamePort);
        // Virtual addresses follow join order: the host gets .1 and the guest .2.
        Assert.Equal("10.88.0.1", host.MyVirtualIp);
        Assert.Equal("10.88.0.2", guest.MyVirtualIp);
        await Rooms.UntilAsync(() => host.Members.Count == 2);
        foreach (var s in new[] { host, guest })
        {
            // Both sides list the members in the same order, with the host first.
            Assert.Equal(new[] { "房主", "小明" }, s.Members.Select(m => m.Nick));
            Assert.Equal(new[] { "10.88.0.1", "10.88.0.2" }, s.Members.Select(m => m.VirtualIp));
            Assert.True(s.Members[0].IsHost);
        }

        var own = UdpTransport.LocalIPv4Addresses(false).Select(a => a.ToString()).ToList();
        await Rooms.UntilAsync(() => host.Peers.Count == 1 && guest.Peers.Count == 1
            && host.Peers[0].Path == PathKind.P2P && guest.Peers[0].Path == PathKind.P2P);
        Assert.True(membersChanged > 0 && peerChanged > 0);
        var stats = host.GetPeerStats(guest.MyPeerId);
        Assert.Equal(PathKind.P2P, stats.Path);
        Assert.True(stats.SecureReady);
        // The direct endpoint is "address:port". On one machine its address is one of the local
        // IPv4 addresses, and its port is the guest's own UDP port.
        Assert.Contains(stats.DirectEndpoint.Split(':')[0], own);
        Assert.EndsWith(":" + guest.LocalUdpPort, stats.DirectEndpoint);
    }

    [Fact]
    public async Task ForceRelay_PeersMeetThroughServerRelayAndFilesAreRefused()
    {
        await using var server = await Rooms.StartServerAsync();
        using var host = Rooms.Session(server, "房主", forceRelay: true);
        using var guest = Rooms.Session(server, "小明", forceRelay: true);
        await Rooms.JoinedPairAsync(host, guest);
        // With relay forced on both sides, the secure channel is still ready, but no direct
        // endpoint is recorded.
        Assert.True(host.Peers[0].SecureReady);
        Assert.Equal("", host.Peers[0].DirectEndpoint);

        // Files go over the direct path only, never through the server.
        using var files = new FileTransferService(host, FileTransferTests.TempDir());
        // SendFile throws because the peer has no P2P link, and the message says files are not
        // forwarded through the server.
        var ex = Assert.Throws<InvalidOperationException>(() => files.SendFile(guest.MyPeerId, FileTransferTests.RandomFile(FileTransferTests.TempDir(), "a.txt", 10)));
        Assert.Equal("对方还没有建立 P2P 直连，文件不会经服务器转发", ex.Message);
    }

    [Fact]
    public async Task ErrorPaths_ServerAndRuleMessagesReachTheCaller()
    {
        await using var server = await Rooms.StartServerAsync();
        using var host = Rooms.Session(server, "房主");
        // The room id is requested as "duo1" and is stored upper-cased, with a capacity of 2.
        await host.CreateRoomAsync("两人房", "secret", 2, 25565, "duo1");
        Assert.Equal("DUO1", host.RoomId);

        using var wrong = Rooms.Session(server, "猜密码");
        var room = (await Rooms.ListAsync(wrong)).Single();
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => wrong.JoinRoomAsync(room, "nope"));
        Assert.Equal("房间密码错误", ex.Message);
        // A wrong password fails the join with the server's message and leaves the session in the
        // Error state.
        Assert.Equal(SessionState.Error, wrong.State);

        using var taken = Rooms.Session(server, "抢房号");
        // "DUO1" collides with the existing room. "a-b" passes the length rule but fails the
        // character rule and gets that rule's message.
        ex = await Assert.ThrowsAsync<InvalidOperationException>(() => taken.CreateRoomAsync("x", "", 4, 1, "DUO1"));
        Assert.Equal("房号已被占用，请换一个", ex.Message);
        ex = await Assert.ThrowsAsync<InvalidOperationException>(() => taken.CreateRoomAsync("x", "", 4, 1, "a-b"));
        Assert.Equal("房号只能使用大写字母 A-Z 和数字 0-9", ex.Message);

        using var second = Rooms.Session(server, "第二人");
        // A lower-case id still finds the room. The second member fills both places.
        await second.JoinRoomByIdAsync("duo1", "secret");
        using var third = Rooms.Session(server, "第三人");
        ex = await Assert.ThrowsAsync<InvalidOperationException>(() => third.JoinRoomAsync(room, "secret"));
        Assert.Equal("房间已满", ex.Message);
        ex = await Assert.ThrowsAsync<InvalidOperationException>(() => third.JoinRoomByIdAsync("NOSUCH", ""));
        // Only the start of the message is fixed, because more text follows it.
        Assert.StartsWith("没有找到这个房间", ex.Message);
    }

    [Fact]
    public async Task Leave_MemberDisappearsAndHostLeavingClosesRoom()
    {
        await using var server = await Rooms.StartServerAsync();
        using var host = Rooms.Session(server, "房主");
        using var guest = Rooms.Session(server, "小明");
        using var third = Rooms.Session(server, "小红");
        await host.CreateRoomAsync("周末联机", "", 4, 25565);
        await guest.JoinRoomByIdAsync(host.RoomId, "");
        await third.JoinRoomByIdAsync(host.RoomId, "");
        // The third member gets .3.
        Assert.Equal("10.88.0.3", third.MyVirtualIp);
        await Rooms.UntilAsync(() => host.Members.Count == 3 && guest.Members.Count == 3);

        await third.LeaveAsync();
        Assert.Equal(SessionState.Idle, third.State);
        // Once a non-host leaves, the other two see two members, and the host keeps a single peer.
        await Rooms.UntilAsync(() => host.Members.Count == 2 && guest.Members.Count == 2 && host.Peers.Count == 1);

        var notices = new List<string>();
        // The Notice handler is attached before the host leaves, so the dissolve notice is
        // captured.
        guest.Notice += notices.Add;
        await host.LeaveAsync();
        await Rooms.UntilAsync(() => guest.State == SessionState.Idle);
        Assert.Contains("房主已解散房间", notices);
        Assert.Empty(guest.Members);
        Assert.Equal("", guest.RoomId);
        // After the host leaves, the room disappears from the listing. ListAsync connects the idle
        // third session itself.
        Assert.Empty(await Rooms.ListAsync(third));
    }

    [Fact]
    public async Task SignalingClient_ReconnectEndsTheOldLoopsWithoutReportingClosure()
    {
        await using var server = await Rooms.StartServerAsync();
        using var client = new SignalingClient(server.WsUrl);
        var closed = new List<string>();
        client.Closed += closed.Add;
        // Connecting again while already connected must replace the old connection without raising
        // Closed. The 300 ms wait gives the old loops time to end and possibly report.
        await client.ConnectAsync(TimeSpan.FromSeconds(5));
        await client.ConnectAsync(TimeSpan.FromSeconds(5));
        await Task.Delay(300);
        Assert.Empty(closed);
        Assert.True(client.IsConnected);
    }

    [Fact]
    public async Task StunClient_StandInReportsTheTransportsOwnEndpoint()
    {
        await using var server = await Rooms.StartServerAsync();
        using var udp = new UdpTransport(0);
        var r = await udp.Stun.QueryAsync("127.0.0.1", server.StunPort);
        Assert.NotNull(r);
        Assert.Equal("127.0.0.1", r!.PublicAddress.ToString());
        Assert.Equal(udp.LocalPort, r.PublicPort);
    }
}
