/*
 * Tracks how many activations have been consumed in total, plus a baseline for each subscription
 * serial: the total at the moment that serial first appeared. Every line is sealed through
 * SealUtil and read from all mirrors. ReadFrom merges the copies by keeping the highest total and
 * the lowest baseline per serial, and Serialize writes one T line plus one B line per serial.
 * EnsureBaseline and Increment read, change and rewrite the whole snapshot, so lines that failed
 * their seal are dropped on the next write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Agent.Security;

namespace SysOptimizer.Licensing;

/// <summary>
/// 订阅激活用量台账。
///
/// <list type="bullet">
/// <item><c>T|累计消费|刻度|seal</c>——累计消费数。</item>
/// <item><c>B|订阅序列号|消费基线|刻度|seal</c>——每个订阅首次出现时，
///       记下它的消费基线（当时的 <c>T</c>）。</item>
/// </list>
///
/// <para>台账写入全部副本（用户态 + HKLM），读取时取并集。</para>
/// </summary>
internal static class UsageCounter
{
    internal sealed class Snapshot
    {
        public long Total;
        /// <summary>
        /// These are the ticks stored with the winning total; they are part of its seal.
        /// </summary>
        public long TotalTicks;
        /// <summary>
        /// Maps each serial to its baseline total and the UTC ticks when that baseline was
        /// recorded.
        /// </summary>
        public readonly Dictionary<string, (long ticks, long at)> Baselines = new();
    }

    private const string StoreName = "usage";

    private static Snapshot ReadAll(string mid) => ReadFrom(MirrorStore.ReadAll(StoreName), mid);

    /// <summary>仅按 HKLM 副本计算的累计消费数。</summary>
    public static long TotalProtected(string mid) => ReadFrom(GuardStore.ReadAll(StoreName), mid).Total;

    /// <summary>纯字符串版本；跨副本取最大值 = 并集语义。</summary>
    internal static Snapshot ReadFrom(IEnumerable<string> texts, string mid)
    {
        var snap = new Snapshot();
        foreach (var text in texts)
        {
            foreach (var rawLine in text.Split('\n'))
            {
                // Lines with the wrong shape, unparsable numbers or a failing seal are ignored.
                // With no valid T line, Total stays 0.
                var p = rawLine.Trim().Split('|');
                if (p.Length == 4 && p[0] == "T"
                    && long.TryParse(p[1], out var total)
                    && long.TryParse(p[2], out var ticks)
                    && SealUtil.UsageOk("T", "", total, ticks, mid, p[3]))
                {
                    // For example, copies holding totals 3 and 5 give 5, together with the ticks
                    // from the line that held 5. On a tie, the first line seen is kept.
                    if (total > snap.Total)
                    { snap.Total = total; snap.TotalTicks = ticks; }
                }
                else if (p.Length == 5 && p[0] == "B"
                    && long.TryParse(p[2], out var baseline)
                    && long.TryParse(p[3], out var at)
                    && SealUtil.UsageOk("B", p[1], baseline, at, mid, p[4]))
                {
                    // 取最小基线：最小值最保守
                    if (!snap.Baselines.TryGetValue(p[1], out var cur)
                        || baseline < cur.ticks)
                        snap.Baselines[p[1]] = (baseline, at);
                }
            }
        }
        return snap;
    }

    private static string Serialize(Snapshot s, string mid)
    {
        var lines = new List<string>
        {
            $"T|{s.Total}|{s.TotalTicks}|{SealUtil.Usage("T", "", s.Total, s.TotalTicks, mid)}"
        };
        foreach (var (serial, (baseline, at)) in s.Baselines)
            lines.Add($"B|{serial}|{baseline}|{at}|{SealUtil.Usage("B", serial, baseline, at, mid)}");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// 取该订阅的消费基线；首次出现时以当前累计 <c>T</c> 记录并写回。
    /// </summary>
    public static long EnsureBaseline(string serial, string mid)
    {
        var snap = ReadAll(mid);
        if (snap.Baselines.TryGetValue(serial, out var b)) return b.ticks;
        // 新订阅首次激活：消费基线取"当前累计 T"
        snap.Baselines[serial] = (snap.Total, DateTime.UtcNow.Ticks);
        MirrorStore.WriteAll(StoreName, Serialize(snap, mid));
        return snap.Total;
    }

    /// <summary>累计消费数。</summary>
    public static long Total(string mid) => ReadAll(mid).Total;

    /// <summary>累计消费数加一并写回全部副本（读-改-写），返回读回的值。</summary>
    public static long Increment(string mid)
    {
        var snap = ReadAll(mid);
        snap.Total += 1;
        snap.TotalTicks = DateTime.UtcNow.Ticks;
        MirrorStore.WriteAll(StoreName, Serialize(snap, mid));
        // The return value is read back from all mirrors rather than taken from snap.Total, so a
        // higher total in any copy wins.
        return ReadAll(mid).Total;
    }

}
