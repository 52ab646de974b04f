/*
 * Applies Windows network settings by running netsh and PowerShell commands through Run. Run
 * captures exit code and combined output with a timeout, and turns start failures, timeouts and
 * exceptions into exit code -1 instead of throwing. SetIpv4Address reports success; the other
 * operations only log or ignore failures.
 */
using System.Diagnostics;
using System.Text;

namespace LanLink.Core;

/// <summary>
/// 虚拟网络配置：IP、子网掩码、MTU；以及 Windows 防火墙放行规则。
/// </summary>
public static class NetworkConfigurator
{
    /// <summary>
    /// Set before any rule is created, so rules are attempted once per process even if adding them
    /// fails.
    /// </summary>
    private static bool _firewallChecked;

    /// <summary>静态配置虚拟网卡 IPv4 地址与子网掩码。</summary>
    public static bool SetIpv4Address(string interfaceName, string ip, int prefix)
    {
        var mask = PrefixToMask(prefix);
        var name = CommandSafe(interfaceName);
        // Tries the positional netsh syntax first and falls back to named parameters only on a
        // non-zero exit.
        var r = Run("netsh", $"interface ipv4 set address name=\"{name}\" static {ip} {mask}");
        if (r.ExitCode != 0)
            r = Run("netsh", $"interface ipv4 set address name=\"{name}\" source=static address={ip} mask={mask} gateway=none");
        return r.ExitCode == 0;
    }

    public static void SetMtu(string interfaceName, int mtu)
    {
        Run("netsh", $"interface ipv4 set subinterface \"{CommandSafe(interfaceName)}\" mtu={mtu} store=persistent");
    }

    /// <summary>
    /// 将虚拟网卡标记为专用网络，使 Windows 对常见服务应用更宽松的策略。
    /// </summary>
    public static void SetPrivateProfile(string interfaceName)
    {
        // 用 PowerShell 将虚拟网卡标记为专用；失败不影响主流程。
        try { Run("powershell", "-NoProfile -NonInteractive -Command \"Set-NetConnectionProfile -InterfaceAlias '" + CommandSafe(interfaceName).Replace("'", "''") + "' -NetworkCategory Private -ErrorAction SilentlyContinue\""); } catch (Exception ex) { Log.Debug("set profile: " + ex.Message); }
    }

    /// <summary>添加防火墙入站放行规则。重复调用自动跳过已存在规则。</summary>
    public static void EnsureFirewallRules()
    {
        if (_firewallChecked) return;
        _firewallChecked = true;
        EnsureRule("LanLink-VirtualLan-TCP", "protocol=TCP localip=10.88.0.0/24");
        EnsureRule("LanLink-VirtualLan-UDP", "protocol=UDP localip=10.88.0.0/24");
        EnsureRule("LanLink-Discovery-UDP", "protocol=UDP localport=4445");
    }

    private static void EnsureRule(string name, string parameters)
    {
        var r = Run("netsh", $"advfirewall firewall show rule name=\"{name}\"");
        // Treats a rule as existing only if netsh succeeds and echoes the rule name.
        if (r.ExitCode == 0 && r.Output.Contains(name)) return;
        var a = Run("netsh", $"advfirewall firewall add rule name=\"{name}\" dir=in action=allow {parameters} profile=any");
        if (a.ExitCode != 0) Log.Warn("添加防火墙规则失败 " + name + ": " + a.Output.Trim());
    }

    private static string PrefixToMask(int prefix)
    {
        // Prefix 0 is special-cased because C# masks a uint shift count to five bits, so << 32
        // would leave all ones; prefix 24 gives 0xFFFFFF00, i.e. 255.255.255.0.
        var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
        return $"{(mask >> 24) & 255}.{(mask >> 16) & 255}.{(mask >> 8) & 255}.{mask & 255}";
    }

    /// <summary>
    /// Removes double quotes so the name cannot end the quoted netsh argument; null becomes an
    /// empty string.
    /// </summary>
    private static string CommandSafe(string value) => value?.Replace("\"", "") ?? "";

    public sealed record ProcessResult(int ExitCode, string Output);

    public static ProcessResult Run(string file, string arguments, int timeoutMs = 8000)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            });
            if (p == null) return new ProcessResult(-1, "process start failed");
            var sb = new StringBuilder();
            var reader = p.StandardOutput;
            var errReader = p.StandardError;
            // Drains the output on a background task so the child is not blocked by a full pipe;
            // stderr is read only after stdout closes.
            var readTask = Task.Run(() =>
            {
                sb.Append(reader.ReadToEnd());
                sb.Append(errReader.ReadToEnd());
            });
            // On timeout the process is killed and its output discarded.
            if (!p.WaitForExit(timeoutMs))
            {
                try { p.Kill(); } catch { }
                return new ProcessResult(-1, "timeout");
            }
            // Gives the reader up to two seconds after exit to collect remaining output before it
            // is returned.
            try { readTask.Wait(2000); } catch { }
            return new ProcessResult(p.ExitCode, sb.ToString());
        }
        catch (Exception ex)
        {
            return new ProcessResult(-1, ex.Message);
        }
    }
}
