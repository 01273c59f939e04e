/*
 * Builds a system health report from seven readings: C: free space, disk response time, disk queue
 * length, free memory, last cold boot time, C: shadow storage size and a storage failure
 * prediction. Get reads the raw values from the two injected services and from WMI, and maps each
 * one to a status of ok, warn, crit or unknown. It then turns those statuses into a 0–100 score
 * and a grade, and attaches the stored history. Snapshot calls Get, parses the display text of the
 * metrics back into numbers, and appends the record to a JSON file that keeps 60 entries. A
 * negative number or a missing value marks a reading that could not be taken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.Json;
using Agent.Security;

namespace Agent.System;

/// <summary>系统健康度：C 盘空间 / 磁盘响应 / 磁盘队列 / 可用内存 / 开机耗时 / 卷影占用 / SSD 预测 七项 + 趋势。</summary>
public sealed class HealthService
{
    private readonly SystemInfoService _info;
    private readonly BootDurationService _boot;
    public HealthService(SystemInfoService info, BootDurationService boot) { _info = info; _boot = boot; }

    /// <summary>
    /// Each reading falls back to a sentinel when it cannot be taken, so one failed source gives an
    /// unknown status and a small score deduction instead of an exception.
    /// </summary>
    public HealthResult Get()
    {
        var info = _info.Get();
        // The disk is matched case-insensitively on a leading C; if no disk matches, cFreePct
        // stays -1 and the metric reports unknown.
        var disk = info.Disks.FirstOrDefault(d => d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase));

        // --- 磁盘容量 ---
        double cFreePct = -1;
        // The guard avoids dividing by zero when the disk reports no capacity.
        if (disk != null && disk.UsedGb + disk.FreeGb > 0)
        {
            // For example, 30 GB free and 70 GB used gives 30 / 100 * 100 = 30.0.
            cFreePct = Math.Round(disk.FreeGb / (disk.UsedGb + disk.FreeGb) * 100, 1);
        }

        // --- 内存负载 ---
        int memPct = _info.GetMemoryLoadPercent();
        // memPct is the percentage in use, so 56 in use gives 44 free; a negative load stays -1.
        // The status line below grades memPct, not this free figure.
        double memFreePct = memPct >= 0 ? Math.Round((double)(100 - memPct), 1) : -1;

        // --- 开机耗时 ---
        int? boot = _boot.GetLastBoot(2).LastMs;

        // --- 存储健康 ---
        var (diskRespMs, diskQueueLen) = ReadDiskPerf();
        // Returns -1 when the query fails and 0 when C: has no shadow storage.
        double vssGb = ReadVssUsedGb();
        // Only 0, 100 or -1 come back, so SsdLifeStatus yields only crit, ok or unknown here.
        int ssdLifePct = ReadSsdHealth();

        // --- 评分 ---
        var metrics = new List<HealthMetric>
        {
            Mk("cFree", "C盘剩余空间",
                cFreePct < 0 ? "—" : $"{cFreePct}%",
                DiskFreeStatus(cFreePct),
                cFreePct < 0 ? "未能读取 C 盘容量"
                : cFreePct < 10 ? "空间严重不足，尽快清理（SSD 还需余量做磨损均衡）"
                : cFreePct < 15 ? "空间偏紧，建议清理缓存"
                : "空间充足"),

            Mk("diskResp", "磁盘平均响应",
                diskRespMs < 0 ? "—" : $"{diskRespMs:F1} ms",
                DiskResponseStatus(diskRespMs),
                diskRespMs < 0 ? "性能计数器不可用"
                : diskRespMs > StorageHealthService.RespWarnMs ? "磁盘明显瓶颈（多为 HDD 或满载）"
                : diskRespMs > StorageHealthService.RespOkMs ? "磁盘偏慢，可能影响程序启动"
                : "响应正常"),

            Mk("diskQueue", "磁盘队列长度",
                diskQueueLen < 0 ? "—" : $"{diskQueueLen}",
                DiskQueueStatus(diskQueueLen),
                diskQueueLen < 0 ? "性能计数器不可用"
                : diskQueueLen > StorageHealthService.QueueWarn ? "磁盘 I/O 拥堵，常伴随卡顿"
                : "队列正常"),

            Mk("memFree", "可用内存",
                memFreePct < 0 ? "—" : $"{memFreePct}%",
                MemoryLoadStatus(memPct),
                memFreePct < 0 ? "未能读取内存状态"
                : memFreePct < 10 ? "内存紧张，建议关闭程序或加内存条"
                : "内存充足"),

            Mk("boot", "冷启动时间",
                boot.HasValue ? $"{boot.Value / 1000.0:F1} s" : "—",
                BootStatus(boot),
                boot.HasValue ? (boot.Value > 60_000 ? "开机偏慢，可禁用自启动项" : boot.Value > 30_000 ? "开机尚可" : "开机很快")
                : "暂无记录（重启一次后自动生成）"),

            Mk("vss", "系统还原/卷影占用",
                vssGb < 0 ? "—" : $"{vssGb:F1} GB",
                VssStatus(vssGb),
                vssGb < 0 ? "卷影副本不可用（或无权限读取）"
                : vssGb > 15 ? "占用偏高，可限制还原点最大空间"
                : "占用正常"),

            Mk("ssd", "SSD 健康预测",
                ssdLifePct < 0 ? "—" : ssdLifePct == 0 ? "将失效" : "正常",
                SsdLifeStatus(ssdLifePct),
                ssdLifePct < 0 ? "SMART 不可用（需管理员或硬盘不支持）"
                : ssdLifePct == 0 ? "检测到失效预测，请立即备份数据"
                : "未检测到失效预测"),
        };
        // Because every metric is scored the same way, adding a metric to this list lowers the
        // floor that unknown readings can reach.
        var score = ScoreFromStatuses(metrics.Select(m => m.Status));
        // The history is the stored file as it is now, so it does not yet include a snapshot being
        // taken by the current Snapshot call.
        return new HealthResult(score, GradeOf(score), metrics, ReadHistory());
    }

    private static HealthMetric Mk(string k, string l, string v, string s, string n) => new(k, l, v, s, n);

    // ---------- 各项状态判定 ----------

    /// <summary>C 盘剩余空间（%）：&lt;10% 危 / &lt;15% 警 / 否则 ok。SSD 需留余量做磨损均衡。</summary>
    public static string DiskFreeStatus(double p) => p < 0 ? "unknown" : p < 10 ? "crit" : p < 15 ? "warn" : "ok";

    /// <summary>磁盘平均响应（Avg. Disk sec/Transfer，ms）：&gt;50 危 / &gt;20 警 / 否则 ok。HDD 正常也可能达到 20-30ms。</summary>
    public static string DiskResponseStatus(double ms) => ms < 0 ? "unknown" : ms > StorageHealthService.RespWarnMs ? "crit" : ms > StorageHealthService.RespOkMs ? "warn" : "ok";

    /// <summary>磁盘队列长度：&gt;5 危 / &gt;=2 警 / 否则 ok。表示等待 I/O 的请求数。</summary>
    public static string DiskQueueStatus(int q) => q < 0 ? "unknown" : q > StorageHealthService.QueueWarn ? "crit" : q >= StorageHealthService.QueueOk ? "warn" : "ok";

    /// <summary>内存占用百分比：&gt;90 危 / &gt;80 警 / 否则 ok。</summary>
    public static string MemoryLoadStatus(int pctInUse) => pctInUse < 0 ? "unknown" : pctInUse > 90 ? "crit" : pctInUse > 80 ? "warn" : "ok";

    /// <summary>冷启动秒数：&gt;60s 危 / &gt;30s 警 / 否则 ok；未知给"暂无"。</summary>
    public static string BootStatus(int? ms) => !ms.HasValue ? "unknown" : ms.Value > 60_000 ? "crit" : ms.Value > 30_000 ? "warn" : "ok";

    /// <summary>卷影副本占用 GB：&gt;15 危 / &gt;8 警 / 否则 ok。卷影本身不影响稳定性，长期偏大会挤压正常空间。</summary>
    public static string VssStatus(double gb) => gb < 0 ? "unknown" : gb > 15 ? "crit" : gb > 8 ? "warn" : "ok";

    /// <summary>SSD 寿命剩余百分比（0=将失效, 100=正常, 中间值=磨损度推算剩余）。</summary>
    public static string SsdLifeStatus(int pct) => pct < 0 ? "unknown" : pct < 10 ? "crit" : pct < 20 ? "warn" : "ok";

    /// <summary>按各项状态扣分打分。基准 100 分，每个 crit -34 / warn -12 / unknown 及其他未识别状态 -4。</summary>
    public static int ScoreFromStatuses(IEnumerable<string> statuses)
    {
        // Scoring starts at 100 and subtracts a fixed amount per status.
        var s = 100;
        foreach (var st in statuses)
        {
            // Worked example: one crit and two unknown give 100 - 34 - 4 - 4 = 58, which GradeOf
            // maps to 中.
            s += st switch
            {
                "crit" => -34,
                "warn" => -12,
                "unknown" => -4,
                "ok" => 0,
                _ => -4,
            };
        }
        // The score is clamped, so seven crit statuses (100 - 238 = -138) give 0.
        return Math.Max(0, Math.Min(100, s));
    }

    /// <summary>
    /// The thresholds are checked from the top down; for example, 88 gives 优 and 69 gives 中.
    /// </summary>
    public static string GradeOf(int score)
        => score >= 85 ? "优" : score >= 70 ? "良" : score >= 50 ? "中" : "差";

    // ---------- 存储性能读取 ----------

    /// <summary>委托给 StorageHealthService。</summary>
    private static (double avgTransferMs, int queueLen) ReadDiskPerf()
        => StorageHealthService.ReadDiskPerf();

    /// <summary>读 C: 卷的 Win32_ShadowStorage.AllocatedSpace 之和，返回 GB。无权限/不可用返回 -1。</summary>
    private static double ReadVssUsedGb()
    {
        try
        {
            // The shadow storage names its volume by reference to Win32_Volume.DeviceID
            // (\\?\Volume{…}\), so C:'s volume id is read first.
            string cVolume = "C:";
            // Trim strips backslashes and question marks from both ends, turning a DeviceID such
            // as \\?\Volume{…}\ into Volume{…}. If no volume is found, the plain C: text is used
            // for matching.
            using (var v = new ManagementObjectSearcher(@"root\cimv2", "SELECT DeviceID FROM Win32_Volume WHERE DriveLetter = 'C:'"))
                foreach (ManagementObject o in v.Get()) cVolume = o["DeviceID"]?.ToString()?.Trim('\\', '?') ?? cVolume;
            using var s = new ManagementObjectSearcher(@"root\cimv2", "SELECT AllocatedSpace, Volume FROM Win32_ShadowStorage");
            double total = 0;
            foreach (ManagementObject o in s.Get())
            {
                // A storage row with no Volume becomes an empty string, which never contains the
                // volume id and is skipped.
                var vol = o["Volume"]?.ToString() ?? "";
                // Only the storage of C:'s volume is summed.
                if (!vol.Contains(cVolume, StringComparison.OrdinalIgnoreCase)) continue;
                // Only values boxed as ulong are added; a row whose AllocatedSpace has another
                // type contributes nothing.
                if (o["AllocatedSpace"] is ulong bytes)
                    total += bytes;
            }
            // Bytes to GB, for example 16106127360 bytes gives 15.0. No matching storage gives 0,
            // which means available but empty, while -1 is kept for query failure.
            return total > 0 ? Math.Round(total / (1024.0 * 1024 * 1024), 1) : 0;
        }
        catch { return -1; }
    }

    /// <summary>读 MSStorageDriver_FailurePredictStatus.PredictFailure。
    /// 返回 0（任何驱动检测到失效预测）或 100（未检测到）；无权限/不支持返回 -1。</summary>
    private static int ReadSsdHealth()
    {
        try
        {
            using var s = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM MSStorageDriver_FailurePredictStatus");
            foreach (ManagementBaseObject o in s.Get())
            {
                // A missing or non-bool PredictFailure counts as no prediction.
                var predict = o["PredictFailure"] is bool v && v;
                // The first instance that predicts failure ends the scan with 0; when there are no
                // instances at all, the method returns 100.
                if (predict) return 0;
            }
            return 100;
        }
        catch { return -1; }
    }

    // ---------- 快照记录 ----------

    /// <summary>读取当前指标生成快照，并追加到历史文件（最多保留 60 条）。</summary>
    public HealthSnapshotRecord Snapshot()
    {
        try
        {
            var r = Get();
            // First throws if a key is absent, which sends control to the catch below.
            var cFree = r.Metrics.First(m => m.Key == "cFree");
            var memFree = r.Metrics.First(m => m.Key == "memFree");
            var resp = r.Metrics.First(m => m.Key == "diskResp");
            var queue = r.Metrics.First(m => m.Key == "diskQueue");
            var vssM = r.Metrics.First(m => m.Key == "vss");
            var ssd = r.Metrics.First(m => m.Key == "ssd");
            // Each field is recovered by parsing the formatted text Get produced, so changing a
            // display format in Get also requires changing the matching parser here.
            var snap = new HealthSnapshotRecord(
                DateTime.Now,
                r.Score,
                Pct(cFree.Value),
                Pct(memFree.Value),
                Ms(r.Metrics.First(m => m.Key == "boot").Value),
                double.TryParse(resp.Value.Replace(" ms", ""), out var respMs) ? respMs : -1,
                Q(queue.Value),
                Gb(vssM.Value),
                ssd.Value == "正常" ? 100 : ssd.Value == "将失效" ? 0 : -1);
            var list = ReadHistory().ToList();
            list.Add(snap);
            // Only the newest 60 are kept; with 61 entries, the oldest one is skipped.
            if (list.Count > 60) list = list.Skip(list.Count - 60).ToList();
            // The whole list is rewritten each time rather than appended to.
            AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(list, JsonOpts()));
            return snap;

            // 解析本地化文本：可用空间 31.2% / 内存使用 56% / 冷启动 3.8s
            double Pct(string v) => double.TryParse(v.Replace("%", ""), out var d) ? d : -1;
            // For example, "3.8 s" gives 3800, and the dash placeholder fails to parse and gives
            // null.
            int? Ms(string v) => double.TryParse(v.Replace(" s", ""), out var d) ? (int)(d * 1000) : null;
            // The queue text has no unit, so it is parsed as it stands; the dash gives -1.
            int Q(string v) => int.TryParse(v, out var d) ? d : -1;
            double Gb(string v) => double.TryParse(v.Replace(" GB", ""), out var d) ? d : -1;
        }
        catch
        {
            // Callers receive null when gathering, parsing or writing throws.
            return null!;
        }
    }

    /// <summary>读取历史快照列表（最多 60 条）。</summary>
    public IReadOnlyList<HealthSnapshotRecord> ReadHistory()
    {
        try
        {
            // A missing file means no history yet, not an error.
            if (!File.Exists(FilePath)) return Array.Empty<HealthSnapshotRecord>();
            // A JSON null in the file also yields an empty list.
            return JsonSerializer.Deserialize<List<HealthSnapshotRecord>>(File.ReadAllText(FilePath), JsonOpts())
                   ?? (IReadOnlyList<HealthSnapshotRecord>)Array.Empty<HealthSnapshotRecord>();
        }
        catch
        {
            // Unreadable or malformed JSON yields an empty history, which the next Snapshot then
            // overwrites.
            return Array.Empty<HealthSnapshotRecord>();
        }
    }

    /// <summary>
    /// A new options object is built on each call; its output is compact, without indentation.
    /// </summary>
    private static JsonSerializerOptions JsonOpts() => new() { WriteIndented = false };

    /// <summary>
    /// The single history file under the local application data folder is shared by Snapshot and
    /// ReadHistory.
    /// </summary>
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysOptimizer", "health-history.json");
}
