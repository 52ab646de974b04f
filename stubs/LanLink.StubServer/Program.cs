// 替身：代替 LanLink 的信令/中继服务器与公共 STUN 服务器（这些机器上没有）。
// 用法：dotnet run --project stubs/LanLink.StubServer -- --urls http://127.0.0.1:7800 --stun-port 3478
using LanLink.StubServer;

await using var server = await StandInServer.StartAsync(args);
Console.WriteLine($"LanLink 替身服务器: {server.WsUrl}  STUN: udp/{server.StunPort}");
await server.App.WaitForShutdownAsync();
