using System.Net;
using System.Net.Sockets;

namespace LanLink.Tests;

public class ConfigLogStunTests
{
    [Fact]
    public void AppConfig_SavesAndLoadsAndMapsToSessionOptions()
    {
        var path = Path.Combine(TestEnvironment.ConfigHome, "LanLink", "config.json");
        var cfg = new AppConfig { Nickname = "  小明 ", ServerUrl = "ws://127.0.0.1:7800/__lanlink/ws", PreferredUdpPort = 40000, DefaultMaxPlayers = 4, EnableDiscoveryBridge = false };
        cfg.Save();
        Assert.True(File.Exists(path));
        var loaded = AppConfig.Load();
        Assert.Equal("  小明 ", loaded.Nickname);
        Assert.Equal(4, loaded.DefaultMaxPlayers);
        var opts = loaded.ToSessionOptions();
        Assert.Equal("小明", opts.Nickname);
        Assert.Equal("ws://127.0.0.1:7800/__lanlink/ws", opts.ServerUrl);
        Assert.Equal(40000, opts.PreferredUdpPort);
        Assert.False(opts.EnableDiscoveryBridge);
        Assert.Equal("玩家", new AppConfig { Nickname = " " }.ToSessionOptions().Nickname);

        File.WriteAllText(path, "{ not json");
        Assert.Equal(8, AppConfig.Load().DefaultMaxPlayers);
        File.Delete(path);
    }

    [Fact]
    public void DeviceIdentity_IsStoredAndStable()
    {
        var id = DeviceIdentity.Id;
        Assert.True(id.Length >= 16);
        Assert.Equal(id, File.ReadAllText(Path.Combine(TestEnvironment.ConfigHome, "LanLink", "device.id")));
        Assert.Equal(id, DeviceIdentity.Id);
    }

    [Fact]
    public void Log_KeepsFiveNewestAndWritesTodaysFile()
    {
        var dir = Path.Combine(TestEnvironment.ConfigHome, "LanLink", "logs");
        Log.Info("warm-up");
        for (int i = 1; i <= 7; i++)
        {
            var f = Path.Combine(dir, $"lanlink-2020010{i}.log");
            File.WriteAllText(f, "old");
            File.SetLastWriteTimeUtc(f, new DateTime(2020, 1, i, 0, 0, 0, DateTimeKind.Utc));
        }
        Log.Init(dir);
        var left = Directory.GetFiles(dir, "lanlink-*.log").Select(Path.GetFileName).ToList();
        Assert.Equal(5, left.Count);
        Assert.DoesNotContain("lanlink-20200103.log", left);
        Assert.Contains("lanlink-20200104.log", left);

        var marker = "marker-" + Guid.NewGuid();
        Log.Exception("出错了 " + marker, new InvalidOperationException("outer", new IOException("inner")));
        var today = Path.Combine(dir, $"lanlink-{DateTime.Today:yyyyMMdd}.log");
        using var reader = new StreamReader(new FileStream(today, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        var text = reader.ReadToEnd();
        Assert.Contains("[ERROR] 出错了 " + marker + " | InvalidOperationException: outer", text);
        Assert.Contains("INNER1 | IOException: inner", text);
    }

    [Fact]
    public async Task StunClient_XorMappedAddressWinsInEitherOrder()
    {
        using var transport = new UdpTransport(0);
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var serverPort = ((IPEndPoint)server.Client.LocalEndPoint!).Port;
        foreach (var xorFirst in new[] { true, false })
        {
            var query = transport.Stun.QueryAsync("127.0.0.1", serverPort, 3000, 1);
            var req = await server.ReceiveAsync();
            Assert.Equal(transport.LocalPort, req.RemoteEndPoint.Port);
            var mapped = new byte[] { 0x00, 0x01, 0x00, 0x08, 0, 0x01, 0x04, 0x57, 1, 2, 3, 4 }; // 1.2.3.4:1111
            // 198.51.100.7:40000 xored with the magic cookie
            var xor = new byte[] { 0x00, 0x20, 0x00, 0x08, 0, 0x01, 40000 >> 8 ^ 0x21, 40000 & 0xFF ^ 0x12, 198 ^ 0x21, 51 ^ 0x12, 100 ^ 0xA4, 7 ^ 0x42 };
            var attrs = xorFirst ? xor.Concat(mapped).ToArray() : mapped.Concat(xor).ToArray();
            var resp = new byte[] { 0x01, 0x01, 0, (byte)attrs.Length }.Concat(req.Buffer.AsSpan(4, 16).ToArray()).Concat(attrs).ToArray();
            await server.SendAsync(resp, req.RemoteEndPoint);
            var result = await query;
            Assert.NotNull(result);
            Assert.Equal(IPAddress.Parse("198.51.100.7"), result!.PublicAddress);
            Assert.Equal(40000, result.PublicPort);
        }
    }
}
