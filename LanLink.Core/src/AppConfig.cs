/*
 * Holds the player's settings as a JSON file in the roaming application data folder. Load reads it
 * and Save writes it back. Load falls back to a fresh default instance when the file is missing,
 * when it deserializes to null, or when anything throws. Save logs failures instead of throwing,
 * so neither call throws. ToSessionOptions copies the network fields into a RoomSessionOptions and
 * substitutes a fallback name for a blank nickname.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace LanLink.Core;

/// <summary>
/// 玩家端持久化配置（%AppData%\LanLink\config.json）。改昵称/线路/默认开房参数后下次启动沿用。
/// </summary>
public sealed class AppConfig
{
    /// <summary>昵称。</summary>
    public string Nickname { get; set; } = Environment.UserName;

    /// <summary>上次使用的昵称。</summary>
    public string LastNickname { get; set; } = "";

    public string ServerUrl { get; set; } = "wss://relay.example/__lanlink/ws";
    public string ServerUdpHost { get; set; } = "203.0.113.7";
    public int ServerUdpPort { get; set; } = 7801;

    /// <summary>
    /// 玩家本地固定 UDP 端口，默认 45777。
    /// </summary>
    public int PreferredUdpPort { get; set; } = 45777;

    public int Mtu { get; set; } = 1400;

    /// <summary>开房默认游戏端口。</summary>
    public int DefaultGamePort { get; set; } = 25565;

    /// <summary>开房默认人数上限。</summary>
    public int DefaultMaxPlayers { get; set; } = 8;

    /// <summary>
    /// 是否启用 UDP/4445 局域网发现桥。默认开启。
    /// </summary>
    public bool EnableDiscoveryBridge { get; set; } = true;

    public bool StartWithWindows { get; set; }

    private static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanLink", "config.json");

    /// <summary>
    /// Properties missing from the JSON keep their initializer values, because the deserializer
    /// first builds a default instance and only overwrites the members it finds.
    /// </summary>
    public static AppConfig Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                var json = File.ReadAllText(ConfigPath, Encoding.UTF8);
                var cfg = JsonSerializer.Deserialize<AppConfig>(json);
                // A file containing the JSON literal null deserializes to null and falls through
                // to the defaults below.
                if (cfg != null) return cfg;
            }
        }
        catch (Exception e)
        {
            Log.Warn("读取配置失败，使用默认配置: " + e.Message);
        }
        return new AppConfig();
    }

    public void Save()
    {
        try
        {
            // The path always has the LanLink folder as its parent, so the null-forgiving operator
            // holds, and creating a folder that already exists does nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            // Every public property is written, including LastNickname and StartWithWindows, which
            // ToSessionOptions does not copy.
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(ConfigPath, json, Encoding.UTF8);
        }
        catch (Exception e)
        {
            Log.Warn("保存配置失败: " + e.Message);
        }
    }

    /// <summary>转换为会话参数。</summary>
    public RoomSessionOptions ToSessionOptions() => new()
    {
        Nickname = string.IsNullOrWhiteSpace(Nickname) ? "玩家" : Nickname.Trim(),
        ServerUrl = ServerUrl,
        ServerUdpHost = ServerUdpHost,
        ServerUdpPort = ServerUdpPort,
        PreferredUdpPort = PreferredUdpPort,
        Mtu = Mtu,
        EnableDiscoveryBridge = EnableDiscoveryBridge
    };
}
