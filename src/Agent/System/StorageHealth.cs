/*
 * Measures the health of the physical disk that holds C: by sampling two performance counters and
 * counting System event log entries with IDs 129, 153 and 1001, then grades what it finds. Get
 * reads the counters first. It then builds the event stats, using a 7-day window for resets and
 * retries and a 30-day window for bugchecks. It looks up the counts by key and passes them to
 * Conclude, which picks the level and verdict text. Unreadable counters come back as -1, which the
 * status helpers map to "unknown", while unreadable logs count as zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Threading;

namespace Agent.System;

/// <summary>存储健康实测：性能计数器 + 系统事件日志。</summary>
public sealed record StorageHealth(
    double DiskMs,                          // 平均响应（ms），C: 所在实例
    int Queue,                              // 当前队列长度，C: 所在实例
    string DiskStatus,                      // ok | warn | crit | unknown
    string QueueStatus,
    string Level,                           // ok | warn | crit | unknown 整体判级
    IReadOnlyList<StorageEventStat> Events, // 记录级，不派生结论
    int Reset7d,                            // 129 次数（reset）
    int Retry7d,                            // 153 次数（retry）
    int BugCheck30d,                        // 1001 次数（bugcheck）
    DateTime? LastResetAt,
    string Verdict,
    string Disclaimer);

public sealed class StorageHealthService
{
    /// <summary>
    /// Response boundaries are inclusive: 20 ms is ok, 50 ms is warn and 50.1 ms is crit.
    /// </summary>
    public const double RespOkMs = 20;
    public const double RespWarnMs = 50;
    /// <summary>
    /// Queue grading is strict at the low end: 0 or 1 is ok, 2 to 5 is warn and 6 or more is crit.
    /// </summary>
    public const int QueueOk = 2;
    public const int QueueWarn = 5;
    public const int ResetCritThreshold = 3;

    public StorageHealth Get()
    {
        var (ms, queue) = ReadDiskPerf();
        var events = BuildEvents(resetDays: 7, bugDays: 30);
        // These keys must match the ones BuildEvents assigns; a missing key yields 0 or a null
        // time.
        int reset7d = events.FirstOrDefault(e => e.Key == "reset")?.Count ?? 0;
        int retry7d = events.FirstOrDefault(e => e.Key == "retry")?.Count ?? 0;
        DateTime? lastReset = events.FirstOrDefault(e => e.Key == "reset")?.LastAt;
        int bugCheck30d = events.FirstOrDefault(e => e.Key == "bugcheck")?.Count ?? 0;

        var (level, verdict) = Conclude(ms, queue, reset7d, retry7d, lastReset, bugCheck30d);

        // Only the stored value is rounded; the statuses and Conclude use the unrounded reading.
        return new StorageHealth(
            Math.Round(ms, 2),
            queue,
            DiskResponseStatus(ms),
            DiskQueueStatus(queue),
            level,
            events,
            reset7d,
            retry7d,
            bugCheck30d,
            lastReset,
            verdict,
            "只读实测：不修盘、不改设置、不上报。数值可用性能监视器/事件查看器自行复核；本软件不据此推断硬盘寿命。");
    }

    public static string DiskResponseStatus(double ms)
    {
        if (ms < 0) return "unknown";
        // For example, 35 ms fails the first test and passes the second, so it is "warn".
        return ms <= RespOkMs ? "ok" : ms <= RespWarnMs ? "warn" : "crit";
    }

    public static string DiskQueueStatus(int q)
    {
        if (q < 0) return "unknown";
        return q < QueueOk ? "ok" : q <= QueueWarn ? "warn" : "crit";
    }

    /// <summary>判级：129 反复出现 → crit；否则 warn 表示"已出现异常但未成灾"；都正常才 ok。</summary>
    public static (string Level, string Verdict) Conclude(
        double ms, int queue, int resets7d, int retries7d, DateTime? lastResetAt, int bugCheck30d)
    {
        string msDesc = ms < 0 ? "响应读不到" : $"当前平均响应 {ms:F1} ms";
        string qDesc = queue < 0 ? "队列读不到" : $"队列 {queue}";
        string resetDesc = resets7d <= 0
            ? "近 7 天无磁盘无响应记录"
            : $"近 7 天磁盘无响应 {resets7d} 次（最近 {(lastResetAt is { } t ? t.ToString("MM-dd HH:mm") : "未知")}）";

        // Repeated resets are checked first, so three resets give crit even when speed and queue
        // look normal.
        if (resets7d >= ResetCritThreshold)
        {
            string bugCheck = bugCheck30d > 0 ? $"同期有 {bugCheck30d} 次蓝屏记录。" : "";
            return ("crit", $"{resetDesc}：存储控制器多次判定磁盘掉线并复位。{msDesc}、{qDesc}。{bugCheck}这类故障是间歇的，平时指标正常不代表没问题——先备份数据，再查数据线/接口与供电。");
        }
        if (resets7d > 0 || retries7d > 0 || bugCheck30d > 0)
        {
            var bits = new List<string>();
            if (resets7d > 0) bits.Add(resetDesc);
            if (retries7d > 0) bits.Add($"I/O 重试 {retries7d} 次");
            if (bugCheck30d > 0) bits.Add($"近 30 天 {bugCheck30d} 次蓝屏");
            return ("warn", $"{string.Join("；", bits)}。{msDesc}、{qDesc}。已出现异常但未成灾，建议尽早排查存储链路。");
        }
        // Slowness is judged only when there are no events; a -1 from an unreadable counter can
        // never pass these tests.
        if (ms > RespWarnMs || queue > QueueWarn)
        {
            return ("warn", $"磁盘偏慢：{msDesc}、{qDesc}，超过正常阈值。可能来自后台扫描/更新或磁盘本身性能不足。");
        }
        // Only both counters failing gives unknown; if only one fails, the result is ok with a
        // "读不到" phrase in the text.
        if (ms < 0 && queue < 0)
        {
            return ("unknown", "性能计数器不可用（可能未以管理员运行或系统精简了计数器），磁盘响应无法判定；事件日志部分仍有效。");
        }
        return ("ok", $"{msDesc}、{qDesc}，近 7 天无存储异常事件。");
    }

    /// <summary>读一次 PhysicalDisk，含 sample 预热 + 250ms 间隔算速率。</summary>
    public static (double Ms, int Queue) ReadDiskPerf()
    {
        try
        {
            // 取第一个含 C: 的实例，找不到时回落到 "0 C:"
            string instance = new PerformanceCounterCategory("PhysicalDisk")
                .GetInstanceNames().FirstOrDefault(n => n.Contains("C:", StringComparison.OrdinalIgnoreCase)) ?? "0 C:";
            using var ms = new PerformanceCounter("PhysicalDisk", "Avg. Disk sec/Transfer", instance);
            using var q = new PerformanceCounter("PhysicalDisk", "Current Disk Queue Length", instance);
            // A rate counter's first NextValue has no earlier sample to compare with, so these
            // calls only prime it, and the 250 ms sleep sets the sampling window.
            ms.NextValue();
            q.NextValue();
            Thread.Sleep(250);
            // The counter reports seconds per transfer, so 0.012 becomes 12 ms.
            double msRaw = ms.NextValue() * 1000;
            int queue = (int)q.NextValue();
            return (double.IsFinite(msRaw) ? msRaw : -1, queue);
        }
        catch
        {
            // Any failure, such as a missing category or instance, reports both values as
            // unreadable.
            return (-1, -1);
        }
    }

    /// <summary>近 N 天 129/153/1001 的事件日志聚合。</summary>
    public static IReadOnlyList<StorageEventStat> ReadStorageEvents(int days) =>
        BuildEvents(resetDays: days, bugDays: days);

    private static IReadOnlyList<StorageEventStat> BuildEvents(int resetDays, int bugDays)
    {
        DateTime resetSince = DateTime.Now.AddDays(-resetDays);
        var list = new List<StorageEventStat>();

        var (resetCount, resetLast) = CountEvents(129, resetSince);
        list.Add(new StorageEventStat("reset", "磁盘无响应（控制器复位）", resetCount, resetDays, resetLast,
            "磁盘在超时时间内没有响应，控制器只能复位重试；用户体感就是整机卡住几秒"));

        var (retryCount, retryLast) = CountEvents(153, resetSince);
        list.Add(new StorageEventStat("retry", "I/O 重试", retryCount, resetDays, retryLast,
            "某次读写失败后由磁盘驱动重试；伴随 129 出现时通常指向同一条链路"));

        // Bugchecks use their own window, which is why Get can ask for 30 days here and 7 for the
        // others.
        var (bugCount, bugLast) = CountEvents(1001, DateTime.Now.AddDays(-bugDays));
        list.Add(new StorageEventStat("bugcheck", "蓝屏记录", bugCount, bugDays, bugLast,
            "系统记录了 BugCheck（蓝屏）；转储文件可能已被清理，事件日志才是完整账本"));
        return list;
    }

    private static (int Count, DateTime? LastAt) CountEvents(int eventId, DateTime since)
    {
        int count = 0;
        DateTime? newest = null;
        try
        {
            // The XPath filters by event ID, and reading newest first lets the loop stop at the
            // first event older than the cutoff.
            var q = new EventLogQuery("System", PathType.LogName, $"*[System[(EventID={eventId})]]") { ReverseDirection = true };
            using var reader = new EventLogReader(q);
            for (var ev = reader.ReadEvent(); ev != null; ev = reader.ReadEvent())
            {
                using (ev)
                {
                    // An event with no timestamp becomes MinValue, which ends the scan.
                    var time = ev.TimeCreated ?? DateTime.MinValue;
                    if (time < since) break;
                    count++;
                    newest ??= time; // 反向读取 = 从新到旧
                }
            }
        }
        catch { /* 日志通道不可读时按 0 处理，相信其它指标 */ }
        // If reading throws partway through, the count gathered so far is still returned.
        return (count, newest);
    }
}
