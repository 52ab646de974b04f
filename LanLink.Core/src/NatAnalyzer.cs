/*
 * Estimates NAT behaviour by sending STUN queries to several servers at once through the
 * transport's STUN client. The mapped endpoints gathered within a shared 1.8-second deadline are
 * compared with each other and with local addresses to choose a NatType and a port step.
 * BuildCandidates turns the report into a ranked, deduplicated list of local, observed and
 * predicted endpoints.
 */
using System.Net;
using System.Net.Sockets;

namespace LanLink.Core;

/// <summary>
/// NAT 分析（STUN 多服务器探测）。
/// 判据依据本地端点是否公网、是否对称 NAT（多端口），其余归为锥形 NAT/受限 UDP。
/// </summary>
public static class NatAnalyzer
{
    private static readonly (string Host, int Port)[] Servers =
    {
        ("stun.miwifi.com", 3478),
        ("stun.hitv.com", 3478),
        ("stun.l.google.com", 19302),
    };

    /// <summary>
    /// 探测公网映射。最多等待 1.8 秒，得到两个观测即停止。
    /// </summary>
    public static async Task<NatReport> AnalyzeAsync(Transport.UdpTransport transport)
    {
        // ToList forces the Select, so every query starts at once instead of one after another.
        var servers = Servers.Select(async t =>
        {
            var r = await transport.Stun.QueryAsync(t.Host, t.Port, 900, 2).ConfigureAwait(false);
            return r == null ? null : new StunObservation
            {
                Server = t.Host + ":" + t.Port,
                Address = r.PublicAddress.ToString(),
                Port = r.PublicPort,
                RttMs = r.RttMs,
            };
        }).ToList();

        var observations = new List<StunObservation>();
        // One deadline for the whole loop; a failed query (null) is removed without counting, and
        // the loop ends at the deadline, after two results, or when all queries finish.
        var deadline = Task.Delay(1800);
        var pending = servers.ToList();
        while (pending.Count > 0)
        {
            var done = await Task.WhenAny(pending.Cast<Task>().Append(deadline)).ConfigureAwait(false);
            if (done == deadline) break;
            // Any task other than the deadline came from the servers list, so this cast holds.
            var t = (Task<StunObservation?>)done;
            pending.Remove(t);
            var obs = await t.ConfigureAwait(false);
            if (obs != null) observations.Add(obs);
            if (observations.Count >= 2) break;
        }

        // No server answered in time, so UDP is treated as blocked.
        if (observations.Count == 0)
        {
            return new NatReport { Type = NatType.UdpBlocked, Summary = "UDP 受限，无法进行打洞（将使用中继）" };
        }

        var addrs = observations.Select(o => o.Address).Distinct().ToList();
        var ports = observations.Select(o => o.Port).Distinct().ToList();
        var local = Transport.UdpTransport.LocalIPv4Addresses(includeBroadcast: true)
            .Select(i => i.ToString()).ToList();
        // The first observation is the one that finished first.
        var publicAddr = observations[0].Address;
        var publicPort = observations[0].Port;

        int portStep = 0;
        // At most two observations are kept, so there is one delta: ports 40000 and 40004 give a
        // step of 4, while a gap of 4096 or more leaves the step at 0.
        if (ports.Count >= 2)
        {
            var sorted = observations.Select(o => o.Port).OrderBy(p => p).ToList();
            var deltas = new List<int>();
            for (int i = 1; i < sorted.Count; i++)
            {
                var d = sorted[i] - sorted[i - 1];
                if (d > 0 && d < 4096) deltas.Add(d);
            }
            if (deltas.Count > 0)
            {
                deltas.Sort();
                // Takes the median delta (the upper middle for an even count).
                portStep = deltas[deltas.Count / 2];
            }
        }

        NatType type;
        string summary;
        // Checks run in order: a local or unspecified address means no NAT, then a private or
        // CGNAT range, then several public addresses, then port consistency.
        if (local.Contains(publicAddr) || publicAddr == "0.0.0.0")
        {
            type = NatType.OpenInternet;
            summary = "公网直连（无 NAT）";
        }
        else if (IsPrivate(publicAddr))
        {
            type = NatType.Cgnat;
            summary = "运营商级 NAT（CGNAT），直连成功率较低";
        }
        else if (addrs.Count > 1)
        {
            type = NatType.SymmetricNat;
            summary = $"多出口 NAT（{addrs.Count} 个公网地址），将启用端口预测";
        }
        else if (ports.Count == 1)
        {
            type = NatType.ConeNat;
            summary = "端点无关 NAT，打洞成功率高";
        }
        else
        {
            type = NatType.SymmetricNat;
            summary = $"端点相关 NAT（对称型），端口步进 {portStep}，将启用端口预测";
        }

        return new NatReport
        {
            Type = type,
            Summary = summary,
            PublicAddress = publicAddr,
            PublicPort = publicPort,
            PortStep = portStep,
            Observations = observations,
        };
    }

    /// <summary>
    /// True for 10/8, 172.16/12, 192.168/16 and 100.64/10; unparsable or non-IPv4 text gives false.
    /// </summary>
    private static bool IsPrivate(string ip)
    {
        if (!IPAddress.TryParse(ip, out var a)) return false;
        var b = a.GetAddressBytes();
        if (b.Length != 4) return false;
        if (b[0] == 10) return true;
        if (b[0] == 172 && (b[1] >= 16 && b[1] <= 31)) return true;
        if (b[0] == 192 && b[1] == 168) return true;
        // 100.64.0.0/10 CGNAT
        if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return true;
        return false;
    }

    /// <summary>
    /// 将本机候选与 STUN 观测转换为候选列表，优先级：本地 > 观测端口 > 预测端口。
    /// </summary>
    public static List<Candidate> BuildCandidates(NatReport report, int localPort)
    {
        var list = new List<Candidate>();
        foreach (var ip in Transport.UdpTransport.LocalIPv4Addresses(false))
            list.Add(new Candidate { Kind = "host", Address = ip.ToString(), Port = localPort, Priority = 100, Source = "local" });
        foreach (var o in report.Observations)
            list.Add(new Candidate { Kind = "srflx", Address = o.Address, Port = o.Port, Priority = 70, Source = o.Server });

        // Without a measured step, predictions advance one port at a time.
        var step = report.PortStep > 0 ? report.PortStep : 1;
        foreach (var grp in report.Observations.GroupBy(o => o.Address))
        {
            var basePort = grp.OrderByDescending(o => o.At).First().Port;
            // Up to ten ports ahead of the base; the step is positive, so once a port passes 65535
            // every later one would too.
            for (int k = 1; k <= 10; k++)
            {
                var p = basePort + step * k;
                if (p <= 0 || p > 65535) break;
                list.Add(new Candidate { Kind = "pred", Address = grp.Key, Port = p, Priority = 50, Source = "pred" });
            }
            // Adds every port within 8 of the base at lower priority, skipping out-of-range
            // values.
            for (int k = -8; k <= 8; k++)
            {
                if (k == 0) continue;
                var p = basePort + k;
                if (p > 0 && p <= 65535) list.Add(new Candidate { Kind = "pred", Address = grp.Key, Port = p, Priority = 45, Source = "window" });
            }
        }
        // Keeps the highest-priority candidate for each address:port, so a window port equal to a
        // stepped one stays at 50, then returns at most the 56 best.
        return list.GroupBy(c => c.Key).Select(g => g.OrderByDescending(c => c.Priority).First())
            .OrderByDescending(c => c.Priority).Take(56).ToList();
    }
}
