/*
 * Shared helpers for the session tests: they start a StandInServer with OS-chosen HTTP and STUN
 * ports and build RoomSessions aimed at it. UntilAsync is the polling wait used throughout.
 * ListAsync turns the event-based room list into an awaited result. JoinedPairAsync leaves a host
 * and a guest in one room, connected on the path they are expected to use.
 */
using LanLink.StubServer;

namespace LanLink.Tests;

/// <summary>Starts the stand-in server on free loopback ports and makes sessions pointed at it.</summary>
internal static class Rooms
{
    /// <summary>
    /// Port 0 in both "--urls" and "--stun-port" makes each server bind free ports, so tests can
    /// run side by side.
    /// </summary>
    public static Task<StandInServer> StartServerAsync() =>
        StandInServer.StartAsync(["--urls", "http://127.0.0.1:0", "--stun-port", "0"]);

    /// <summary>
    /// PreferredUdpPort 0 gives each session its own free UDP port. The TUN adapter stays off
    /// unless tun is set.
    /// </summary>
    public static RoomSession Session(StandInServer server, string nick, bool forceRelay = false, bool tun = false, string adapter = "LanLink") =>
        new(new RoomSessionOptions { ServerUrl = server.WsUrl, Nickname = nick, PreferredUdpPort = 0, ForceRelay = forceRelay, EnableTun = tun, AdapterName = adapter });

    /// <summary>
    /// The condition is checked before the deadline, so one that is already true returns at once.
    /// Otherwise it is retried every 50 ms, and TimeoutException is thrown once the deadline has
    /// passed: the default of 15,000 ms allows about 300 checks.
    /// </summary>
    public static async Task UntilAsync(Func<bool> condition, int timeoutMs = 15000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met in time");
            await Task.Delay(50);
        }
    }

    public static async Task<List<RoomSummary>> ListAsync(RoomSession session)
    {
        // The session must be connected before it can ask for the list.
        await session.ConnectAsync();
        // RunContinuationsAsynchronously keeps the awaiting code from running inside the
        // RoomsChanged call itself. The handler is subscribed before the request so that the reply
        // cannot be missed, and TrySetResult ignores any later lists.
        var tcs = new TaskCompletionSource<List<RoomSummary>>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<List<RoomSummary>> handler = r => tcs.TrySetResult(r);
        session.RoomsChanged += handler;
        try
        {
            await session.RequestRoomListAsync();
            // WaitAsync throws TimeoutException after 5 s, and the finally block still removes the
            // handler.
            return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        finally { session.RoomsChanged -= handler; }
    }

    /// <summary>A host with a room and a guest that joined it, both in P2P (or Relay when forced).</summary>
    public static async Task JoinedPairAsync(RoomSession host, RoomSession guest, string password = "")
    {
        await host.CreateRoomAsync("周末联机", password, 4, 25565);
        var room = (await ListAsync(guest)).Single(r => r.Id == host.RoomId);
        await guest.JoinRoomAsync(room, password);
        // The expected path follows the host's ForceRelay setting, and both sides must show it
        // before the method returns.
        var path = host.Options.ForceRelay ? PathKind.Relay : PathKind.P2P;
        await UntilAsync(() => host.Peers.Count == 1 && guest.Peers.Count == 1 && host.Peers[0].Path == path && guest.Peers[0].Path == path);
    }
}
