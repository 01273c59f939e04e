/*
 * Measures how long the machine takes to become usable after boot by pairing the kernel-phase time
 * from BootDurationService with a short CPU and disk-queue settle observation. TriggerMeasure runs
 * MeasureSettleAsync on a background task guarded by one flag. RecordSettle then stamps the result
 * with the kernel time and boot proximity and appends it to a JSON history file. GetTrace reads
 * that history newest first, joins the latest record with a fresh kernel reading, and asks
 * ComputeDelta to compare the two newest boot-proximate usable times. The history file is the only
 * state shared between measuring and reading.
 */
namespace Agent.System;

using global::System.Diagnostics;
using global::System.Text.Json;
using Agent.Security;

/// <summary>一次 boot 量测记录（最新在前）。JSON 持久化；本模组不跑特权子行程。</summary>
/// <param name="At">量测时间戳（本机时区）。</param>
/// <param name="KernelMs">系统 boot 核心阶段毫秒数。</param>
/// <param name="SettleMs">本次观测到的 CPU 与磁盘稳定毫秒数。</param>
/// <param name="UsableMs">kernel + settle 的总毫秒数；无法合成时为 null。</param>
/// <param name="BootProximate">量测是否落在开机后 5 分钟内。</param>
public sealed record BootTraceRecord(DateTime At, long KernelMs, long SettleMs, long? UsableMs, bool BootProximate);

/// <summary>合成后的 boot trace 状态。</summary>
public sealed record BootTraceResult(
    long? KernelMs,
    long? SettleMs,
    long? UsableMs,
    bool BootProximate,
    long? DeltaMs,
    string? DeltaText,
    IReadOnlyList<BootTraceRecord> History);

/// <summary>
/// boot trace：把 kernel+settle 合成「可用」时间（前台量算，不常驻、不写服务）。
/// kernel 读 <see cref="BootDurationService.GetLastBoot"/>（核心阶段）；settle 用短命观测定「开机后再闲
/// 多久」：CPU 合计与磁盘队列低于阈值连续 3 次（每 5 秒一次，MaxSamples=24）或超时即判闲。
/// </summary>
public sealed class BootTraceService
{
    // 历史记录保留上限。
    private const int MaxRecords = 60;
    // 闲阈值：CPU 合计 < 6% 且 磁盘队列长度 < 3（避免 CPU 低但 IO 仍忙）。
    private const int IdleCpuPct = 6;
    /// <summary>
    /// Both limits must hold on the same sample for it to count as idle.
    /// </summary>
    private const int IdleDiskQueue = 3;
    // 连续闲 3 次视为稳定（每次 5 秒 → ~15 秒 + 等待开销）
    private const int IdleConsecutive = 3;
    // 观测上限：SampleInterval × MaxSamples(24) ≈ 2 分钟。
    private const int MaxSamples = 24;
    private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Source of the kernel-phase duration and the boot end time that RecordSettle uses to judge
    /// proximity.
    /// </summary>
    private readonly BootDurationService _boot;
    private readonly string _historyPath;

    // 串行量测避免自启与按点互阻
    private int _measuring;

    // 量测时间落在 boot 开始后此时限内视为靠近 boot
    private static readonly TimeSpan BootProximity = TimeSpan.FromMinutes(5);

    /// <summary>
    /// When historyPath is null, the history goes to a boot-trace.json file in a subfolder of the
    /// user's local application data folder.
    /// </summary>
    public BootTraceService(BootDurationService boot, string? historyPath = null)
    {
        _boot = boot;
        _historyPath = historyPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SysOptimizer", "boot-trace.json");
    }

    /// <summary>当前合成结果（kernel 来自 GetLastBoot，settle 来自最近一次量测；无合成则 null）。</summary>
    public BootTraceResult GetTrace()
    {
        IReadOnlyList<BootTraceRecord> history = ReadHistory();

        // Any failure or stale summary leaves kernelMs null, so the result still returns history
        // without a usable time.
        long? kernelMs = null;
        try
        {
            BootSummary last = _boot.GetLastBoot(2);
            if (!last.IsStale && last.LastMs.HasValue)
                kernelMs = last.LastMs.Value;
        }
        catch { }

        BootTraceRecord? latest = history.Count > 0 ? history[0] : null;
        long? settleMs = latest?.SettleMs;
        // A usable time is reported only when the newest record was boot-proximate and a kernel
        // time is available now.
        long? usableMs = latest?.BootProximate == true && kernelMs.HasValue
            ? kernelMs.Value + (settleMs ?? 0)
            : null;

        (long? deltaMs, string? deltaText) = ComputeDelta(history);

        return new BootTraceResult(
            KernelMs: kernelMs,
            SettleMs: settleMs,
            UsableMs: usableMs,
            BootProximate: latest?.BootProximate ?? false,
            DeltaMs: deltaMs,
            DeltaText: deltaText,
            History: history);
    }

    /// <summary>点按时量算。若已在量测返回 false（按钮不重复按）。</summary>
    public bool TriggerMeasure()
    {
        // Exchange returns the previous flag value, so only the caller that flips it from 0 to 1
        // starts a measurement, and a concurrent automatic or button trigger gets false.
        if (Interlocked.Exchange(ref _measuring, 1) == 1) return false;
        // Fire-and-forget: true means a measurement started, not that it finished or was recorded.
        _ = Task.Run(async () =>
        {
            try
            {
                long settle = await MeasureSettleAsync();
                // A result of -1 means the counters failed, so nothing is written to history.
                if (settle >= 0) RecordSettle(settle);
            }
            finally { Interlocked.Exchange(ref _measuring, 0); }
        });
        return true;
    }

    /// <summary>自动触发一次量算；若已在量测则直接返回。</summary>
    public void AutoMeasureOnce() => TriggerMeasure();

    /// <summary>
    /// 短命 settle 观测（读 CPU 与磁盘队列性能计数器，结束即止，不常驻）。
    /// 返回从开始到判闲或超时所经过的毫秒数；计数器不可用时返回 -1。
    /// </summary>
    public async Task<long> MeasureSettleAsync()
    {
        DateTime start = DateTime.Now;
        PerformanceCounter? cpu = null;
        PerformanceCounter? disk = null;
        try
        {
            cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            try { disk = new PerformanceCounter("PhysicalDisk", "Current Disk Queue Length", "_Total"); } catch { disk = null; }

            // A rate counter's first NextValue has no earlier sample to compare against, so this
            // call only primes it and its value is discarded.
            cpu.NextValue();
            if (disk != null) { try { disk.NextValue(); } catch { disk = null; } }

            // Example: idle, busy, idle, idle, idle ends after the fifth sample, about 25 s; the
            // streak never reaches 3 in 24 samples only if the system stays busy, which ends near
            // 120 s.
            int idleStreak = 0;
            for (int i = 0; i < MaxSamples; i++)
            {
                await Task.Delay(SampleInterval);
                float c = cpu.NextValue();
                // A missing or failing disk counter counts as an empty queue, so only CPU decides
                // idleness.
                float d = disk != null ? SafeDisk(disk) : 0f;
                bool idle = c < IdleCpuPct && d < IdleDiskQueue;
                idleStreak = idle ? idleStreak + 1 : 0;
                if (idleStreak >= IdleConsecutive)
                    return (long)(DateTime.Now - start).TotalMilliseconds;
            }
            return (long)(DateTime.Now - start).TotalMilliseconds;
        }
        catch
        {
            // On counter failure -1 is returned, and the callers record nothing.
            return -1;
        }
        finally
        {
            cpu?.Dispose();
            disk?.Dispose();
        }
    }

    /// <summary>寫入一筆 settle 量测记录。</summary>
    public BootTraceRecord RecordSettle(long settleMs)
    {
        long? kernelMs = null;
        bool proximate = false;
        try
        {
            BootSummary last = _boot.GetLastBoot(2);
            if (!last.IsStale && last.LastMs.HasValue && last.LastTime.HasValue)
            {
                kernelMs = last.LastMs.Value;
                // Boot start is the reported end time minus the kernel duration: an end of
                // 08:00:30 with 30000 ms gives 08:00:00, and measuring at 08:04:00 is within the
                // five-minute window.
                DateTime bootStart = last.LastTime.Value.AddMilliseconds(-last.LastMs.Value);
                DateTime now = DateTime.Now;
                proximate = now >= bootStart && (now - bootStart) <= BootProximity;
            }
        }
        catch { }

        // Example: 30000 ms kernel plus 25000 ms settle stores 55000 ms; outside the window no
        // usable time is stored.
        long? usableMs = proximate && kernelMs.HasValue ? kernelMs.Value + settleMs : null;
        // An unknown kernel time is saved as 0.
        var rec = new BootTraceRecord(DateTime.Now, kernelMs ?? 0, settleMs, usableMs, proximate);
        AppendHistory(rec);
        // The metrics are sent only after the record has been appended to history.
        if (kernelMs.HasValue) FeedbackService.Metric(FeedbackService.MetricNames.BootKernelMs, kernelMs.Value, "ms");
        if (usableMs.HasValue) FeedbackService.Metric(FeedbackService.MetricNames.BootUsableMs, usableMs.Value, "ms");
        return rec;
    }

    /// <summary>进程起始时间是否落在 boot 落后 5 分钟内（纯判断，可测）。</summary>
    public static bool IsBootProximate(DateTime bootStart, DateTime processStart)
        => processStart >= bootStart && processStart - bootStart <= BootProximity;

    /// <summary>两筆最新的 boot-proximate 记录的 UsableMs 差（UsableMs 差值；无则 null）。</summary>
    public static (long? deltaMs, string? deltaText) ComputeDelta(IReadOnlyList<BootTraceRecord> history)
    {
        // History is newest first, so these are the two most recent records that carry a usable
        // time.
        var proximate = history.Where(r => r.BootProximate && r.UsableMs.HasValue).Take(2).ToList();
        if (proximate.Count < 2) return (null, null);
        BootTraceRecord newer = proximate[0];
        BootTraceRecord older = proximate[1];
        if (newer.UsableMs is null || older.UsableMs is null) return (null, null);
        // A positive delta means the newer boot was faster: older 55000 ms and newer 50000 ms give
        // 5000 ms, reported as 5 s faster.
        long delta = older.UsableMs.Value - newer.UsableMs.Value;
        string text = delta >= 0
            ? $"本次比上次快 {Math.Round(delta / 1000.0, 1)} 秒"
            : $"本次比上次慢 {Math.Round(-delta / 1000.0, 1)} 秒";
        return (delta, text);
    }

    private static float SafeDisk(PerformanceCounter disk)
    {
        // A failed disk read turns into 0 for that sample instead of ending the whole observation.
        try { return disk.NextValue(); }
        catch { return 0f; }
    }

    internal IReadOnlyList<BootTraceRecord> ReadHistory()
    {
        try
        {
            if (!File.Exists(_historyPath)) return Array.Empty<BootTraceRecord>();
            string json = File.ReadAllText(_historyPath);
            // A missing file, null JSON or any read or parse error yields an empty list.
            var list = JsonSerializer.Deserialize<List<BootTraceRecord>>(json);
            if (list == null) return Array.Empty<BootTraceRecord>();
            // Sorted newest first, so index 0 is the latest record for GetTrace and AppendHistory.
            list.Sort((a, b) => b.At.CompareTo(a.At));
            return list;
        }
        catch { return Array.Empty<BootTraceRecord>(); }
    }

    private void AppendHistory(BootTraceRecord rec)
    {
        // Read-modify-write of the whole file: the new record goes first and only the 60 newest
        // are kept.
        var list = ReadHistory().ToList();
        list.Insert(0, rec);
        if (list.Count > MaxRecords) list = list.Take(MaxRecords).ToList();
        try
        {
            // Creates the folder on first use; a write failure is swallowed and the record is
            // lost.
            Directory.CreateDirectory(Path.GetDirectoryName(_historyPath)!);
            AtomicFile.WriteAllText(_historyPath,
                JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
