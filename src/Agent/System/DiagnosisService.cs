/*
 * Builds a read-only health report for the machine. GetHealthReport runs a fixed sequence of
 * checks: C: free space, memory load, recent error events, blue-screen crashes, enabled startup
 * items, and storage resets and retries. It subtracts points from 100 for each problem and records
 * one HealthCheck per check it could read. Error events come from GetRecentErrors, which marks
 * harmless sources through IsKnownNoise so they are listed but cost nothing. Crashes come from
 * GetCrashRecords, which reads WER event 1001 newest-first, extracts the bug check code and dump
 * path with regexes, and enriches the record from a minidump when the dump file still exists;
 * GetCrashDumps is the file-based fallback. Most readers swallow exceptions and return partial or
 * empty lists, so a missing permission narrows the report instead of failing it.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Text.RegularExpressions;
using Agent.System;

namespace Agent.System;

/// <summary>
/// Holds no state besides the injected service, so every call re-reads drives, logs and dump
/// folders from scratch.
/// </summary>
public sealed class DiagnosisService
{
    /// <summary>
    /// Used only to read the memory load percentage.
    /// </summary>
    private readonly SystemInfoService _sys;

    public DiagnosisService(SystemInfoService sys) => _sys = sys;

    /// <summary>0-100 的健康评分 + 各项诊断结果。全部读取，无任何系统修改。</summary>
    public HealthReport GetHealthReport()
    {
        var items = new List<HealthCheck>();
        // Every check subtracts from this running score, and the result is clamped and graded at
        // the end.
        int score = 100;

        // C 盘剩余
        var c = DriveInfo.GetDrives().FirstOrDefault(d => d.Name.StartsWith("C:", StringComparison.OrdinalIgnoreCase));
        // The IsReady and TotalSize guards prevent a division by zero. When there is no readable
        // C: drive, no item is added and nothing is deducted.
        if (c != null && c.IsReady && c.TotalSize > 0)
        {
            // Example: 40 GB free of 200 GB gives 20%, which lands in the 15–25 band and costs 10
            // points.
            double freePct = c.AvailableFreeSpace * 100.0 / c.TotalSize;
            if (freePct < 15)      { score -= 25; items.Add(new("C盘剩余空间", "critical", $"剩余 {freePct:F0}%（低于 15% 会明显变慢）")); }
            else if (freePct < 25) { score -= 10; items.Add(new("C盘剩余空间", "warn", $"剩余 {freePct:F0}%")); }
            else                   { items.Add(new("C盘剩余空间", "ok", $"剩余 {freePct:F0}%")); }
        }

        // 内存占用
        int mem = _sys.GetMemoryLoadPercent();
        // A negative value means the load could not be read, so the check is skipped entirely.
        if (mem >= 0)
        {
            // The thresholds are strict, so exactly 85% costs 10 points, not 20.
            if (mem > 85)      { score -= 20; items.Add(new("内存占用", "warn", $"当前占用 {mem}%（偏高）")); }
            else if (mem > 70) { score -= 10; items.Add(new("内存占用", "warn", $"当前占用 {mem}%")); }
            else               { items.Add(new("内存占用", "ok", $"当前占用 {mem}%")); }
        }

        // 近 24 小时系统/应用错误事件
        var errors = GetRecentErrors(hours: 24, max: 40);
        // The max of 40 is shared by both logs, so these counts are capped at 40 combined.
        var noise = errors.Where(e => e.IsNoise).ToList();
        var real = errors.Where(e => !e.IsNoise).ToList();
        // Only non-noise events are penalised, with a flat 15 points whatever their count.
        if (real.Count > 0)
        {
            score -= 15;
            items.Add(new("系统事件日志", "warn", $"近24小时 {real.Count} 条异常事件（可能为蓝屏、硬件或软件故障）"
                + (noise.Count > 0 ? $"，另有 {noise.Count} 条已知噪声已剔除" : "")));
        }
        else
        {
            items.Add(new("系统事件日志", "ok", noise.Count > 0
                ? $"近24小时无异常事件；{noise.Count} 条已知噪声（如 Defender 被接管、DCOM 注册缺失）已剔除、不扣分"
                : "近24小时无错误事件"));
        }

        // 蓝屏记录（主数据源：系统事件日志 EventID 1001）
        var crashes = GetCrashRecords(30);
        // Dump files are always listed but only matter when no crash event was found.
        var dumps = GetCrashDumps();

        if (crashes.Count > 0)
        {
            score -= 20;
            // The first record is the newest because the event query reads in reverse and records
            // are appended in that order.
            var last = crashes[0];
            string hint = last.DumpPresent ? "转储文件可分析" : "转储文件已被清理，仅剩事件记录";
            // The fault location is shown only when a minidump named the module, with the offset
            // in hex.
            string where = last.FaultModule == null ? "" : $"；故障指令位于 {last.FaultModule}+0x{last.FaultOffset:X}";
            items.Add(new("崩溃记录", "warn", $"近30天 {crashes.Count} 次蓝屏，最近 {last.Time:MM-dd HH:mm} {last.Code}（{last.Meaning}）{where}，{hint}"));
        }
        else if (dumps.Count > 0)
        {
            score -= 8;
            items.Add(new("崩溃记录", "warn", $"发现 {dumps.Count} 个转储文件，但近30天无蓝屏记录（历史崩溃）"));
        }
        else
        {
            items.Add(new("崩溃记录", "ok", "近30天无蓝屏记录"));
        }

        // 开机自启动项数量
        int startupCount = new BoostService(null).ListStartupItems().Count(i => i.IsEnabled);
        // Only enabled items are counted, and exactly 12 still passes as ok.
        if (startupCount > 12)
        {
            score -= 10;
            items.Add(new("自启动项", "warn", $"开机自启动项较多（{startupCount} 个）"));
        }
        else
        {
            items.Add(new("自启动项", "ok", $"开机自启动项 {startupCount} 个"));
        }

        // 近7天磁盘/存储错误（存储控制器复位 + I/O 重试）。
        // 磁盘无响应复位多为数据线、接口、供电或磁盘本体问题，不是软件故障。
        var storage = StorageHealthService.ReadStorageEvents(7);
        // A missing "reset" or "retry" entry yields 0 and a null timestamp, which the messages
        // render as unknown.
        int resets = storage.FirstOrDefault(e => e.Key == "reset")?.Count ?? 0;
        int retries = storage.FirstOrDefault(e => e.Key == "retry")?.Count ?? 0;
        DateTime? lastReset = storage.FirstOrDefault(e => e.Key == "reset")?.LastAt;

        if (resets >= StorageHealthService.ResetCritThreshold)
        {
            // Example: with crash records present, the two checks together cost 20 + 8 = 28
            // instead of 40.
            score -= crashes.Count > 0 ? 8 : 20;   // 已经有蓝屏记录，不再单独重罚
            items.Add(new("存储链路", "critical",
                $"近7天磁盘无响应 {resets} 次（存储控制器复位），最近 {(lastReset.HasValue ? lastReset.Value.ToString("MM-dd HH:mm") : "未知")}；"
                + $"I/O 重试 {retries} 次。这不是软件问题：先备份数据，再查数据线/接口/供电"));
        }
        else if (resets > 0 || retries > 0)
        {
            score -= 8;
            var bits = new List<string>();
            if (resets > 0) bits.Add($"磁盘无响应 {resets} 次（最近 {(lastReset.HasValue ? lastReset.Value.ToString("MM-dd HH:mm") : "未知")}）");
            if (retries > 0) bits.Add($"I/O 重试 {retries} 次");
            items.Add(new("存储链路", "warn", string.Join("；", bits) + "。次数不多但已属异常，建议尽早排查"));
        }
        else
        {
            items.Add(new("存储链路", "ok", "近7天无磁盘无响应 / I/O 重试记录"));
        }

        // With the current penalties the largest total deduction is 25+20+15+28+10 = 98, so the
        // clamp only bounds the result to 0–100.
        score = Math.Clamp(score, 0, 100);
        FeedbackService.Metric(FeedbackService.MetricNames.HealthScore, score, "分");
        // Bands are 90–100, 75–89, 60–74 and below 60; for example 80 grades as the second band.
        string grade = score >= 90 ? "优" : score >= 75 ? "良" : score >= 60 ? "中" : "差";
        // The full crash list is returned alongside the summary items so callers keep the
        // per-crash details.
        return new HealthReport(score, grade, items, crashes);
    }

    // ───────── 事件日志 ─────────

    public IReadOnlyList<DiagnosticEvent> GetRecentErrors(int hours = 24, int max = 20)
    {
        // Uses local time, matching the local TimeGenerated values it is compared against.
        var since = DateTime.Now.AddHours(-hours);
        var list = new List<DiagnosticEvent>();
        // System is scanned first, so if it fills the shared max, no Application entries are read.
        foreach (var logName in new[] { "System", "Application" })
        {
            try
            {
                // An exception in one log abandons only that log, and entries already collected
                // are kept.
                using var log = new EventLog(logName);
                // 从最新的记录向前遍历，早于时间窗口即停止
                var entries = log.Entries;
                for (int i = entries.Count - 1; i >= 0 && list.Count < max; i--)
                {
                    var e = entries[i];
                    // This stops the whole log at the first entry older than the window, relying
                    // on entries being stored in time order.
                    if (e.TimeGenerated < since) break;
                    // Warnings and information entries are ignored; only Error and FailureAudit
                    // are collected.
                    if (e.EntryType == EventLogEntryType.Error || e.EntryType == EventLogEntryType.FailureAudit)
                    {
                        // Masking InstanceId with 0x3FFFFFFF drops the top two bits to get the
                        // plain event ID that IsKnownNoise compares with 10010.
                        list.Add(new DiagnosticEvent(
                            Source: e.Source,
                            LogName: logName,
                            Level: e.EntryType.ToString(),
                            Time: e.TimeGenerated,
                            Message: Truncate(e.Message, 200),
                            IsNoise: IsKnownNoise(e.Source, e.Message, e.InstanceId & 0x3FFFFFFF)));
                    }
                }
            }
            catch { /* 某些日志要求管理员权限，跳过 */ }
        }
        return list;
    }

    /// <summary>
    /// 已知的误报型错误源。
    /// 保守匹配：只匹配事件源 + 描述关键词同时命中的情况，避免误杀真问题。
    /// </summary>
    public static bool IsKnownNoise(string? source, string? message, long eventId = 0)
    {
        // Null inputs become empty strings so the Contains checks below never see null.
        string src = source ?? "";
        string msg = message ?? "";

        // DNS-Client：与本地主机文件（hosts）相关的事件。
        if (src.Contains("DNS-Client", StringComparison.OrdinalIgnoreCase))
        {
            // The Chinese phrase is matched case-sensitively; only "hosts" is matched ignoring
            // case.
            if (msg.Contains("本地主机文件") || msg.Contains("hosts", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // 服务控制管理器：Windows Defender 被接管 / luafv 服务相关。
        if (src.Contains("Service Control Manager", StringComparison.OrdinalIgnoreCase))
        {
            if (msg.Contains("WinDefend", StringComparison.OrdinalIgnoreCase)) return true;
            if (msg.Contains("luafv", StringComparison.OrdinalIgnoreCase)) return true;
        }

        // DCOM 10010：系统噪声，不影响实际软件健康。
        if (src.Contains("DCOM", StringComparison.OrdinalIgnoreCase))
        {
            // The event id, or "10010" anywhere in a DCOM message text.
            if (eventId == 10010 || msg.Contains("10010")) return true;
        }

        // Anything not matched by one of the source-plus-text pairs above counts as a real
        // problem.
        return false;
    }

    // ───────── 蓝屏 ─────────

    /// <summary>
    /// 蓝屏记录（系统事件日志 EventID 1001）。
    /// 即使转储文件已被清理，事件记录本身仍然存在；
    /// 转储文件存在时再补充故障模块与指令偏移。
    /// </summary>
    public IReadOnlyList<CrashRecord> GetCrashRecords(int days = 30)
    {
        var since = DateTime.Now.AddDays(-days);
        var list = new List<CrashRecord>();
        try
        {
            // The XPath filter requires both the WER provider and ID 1001, and ReverseDirection
            // returns the newest events first.
            var query = new EventLogQuery(
                "System",
                PathType.LogName,
                "*[System[Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and (EventID=1001)]]")
            {
                ReverseDirection = true
            };

            using var reader = new EventLogReader(query);
            EventRecord? rec;
            while ((rec = reader.ReadEvent()) != null)
            {
                // Each record is disposed after use, including when the loop breaks.
                using (rec)
                {
                    // A missing timestamp becomes MinValue, which is older than the window and
                    // ends the loop.
                    var time = rec.TimeCreated ?? DateTime.MinValue;
                    if (time < since) break;
                    // The raw event XML is parsed rather than a formatted message; a failure
                    // yields "", which leads to the unknown code.
                    string xml = SafeEventXml(rec);

                    // 蓝屏码有两种来源：
                    // ① 事件文本里的 0xXXXXXXXX
                    // ② 文本里没有时，取转储文件中的蓝屏码
                    var parsed = ParseBugCheckMessage(xml);
                    string? code = parsed?.Code;
                    string? dump = parsed?.DumpPath;

                    // 优先读取转储文件的 minidump 结构，用故障模块内核地址纠正裸地址的直觉判断。
                    bool hasDump = !string.IsNullOrEmpty(dump) && SafeExists(dump);
                    // The minidump is read only when the event named a dump path that still exists
                    // on disk.
                    MinidumpAnalysis? md = hasDump ? MinidumpReader.Read(dump!) : null;
                    // The dump's code is a fallback used only when the event text had no code and
                    // the dump reports a nonzero one.
                    if (code is null && md is { BugCheckCode: > 0 })
                        code = $"0x{md.BugCheckCode:X8}";
                    if (code is null) code = "未知";
                    list.Add(new CrashRecord(
                        Time: time,
                        Code: code,
                        Meaning: DescribeBugCheck(code),
                        Detail: Truncate(StripXmlTags(xml), 200),
                        DumpPath: dump,
                        DumpPresent: hasDump,
                        Parameters: md?.Parameters is { Count: > 0 } ? md.Parameters.Select(p => "0x" + p.ToString("X")).ToList() : null,
                        FaultModule: md?.FaultModule,
                        FaultOffset: md != null && md.FaultModule != null ? md.FaultModuleOffset : null,
                        ModuleCount: md?.ModuleCount,
                        DumpHint: md?.Hint,
                        StorageDrivers: md?.StorageModules is { Count: > 0 } ? string.Join("、", md.StorageModules.Select(s => s.Name).Distinct().Take(6)) : null,
                        DumpSummary: md?.Summary));
                }
            }
        }
        catch { /* 权限不足或日志不可读时安静失败 */ }
        // If reading fails partway, the records collected before the failure are still returned.
        return list;
    }

    private static string SafeEventXml(EventRecord rec)
    {
        try { return rec.ToXml() ?? ""; }
        catch { return ""; }
    }

    private static string StripXmlTags(string xml)
    {
        if (string.IsNullOrEmpty(xml)) return "";
        // Tags become spaces and whitespace runs collapse, so "<Data>x</Data> <Data>y</Data>"
        // becomes "x y".
        return Regex.Replace(Regex.Replace(xml, @"<[^>]+>", " "), @"\s{2,}", " ").Trim();
    }

    /// <summary>
    /// 从 1001 事件里取蓝屏码和转储路径。
    /// 先按"检测错误 / bugcheck was"后的蓝屏码匹配，失败再取任意独立的 0x 八位十六进制数；
    ///   路径: 位于 C:\Windows\MEMORY.DMP 的系统转储文件。
    /// </summary>
    public static (string? Code, string? DumpPath)? ParseBugCheckMessage(string message)
    {
        // Returns null for blank input and also when no code is found, even if a dump path is
        // present.
        if (string.IsNullOrWhiteSpace(message)) return null;
        var codeMatch = BugCheckCodeRe.Match(message);
        if (!codeMatch.Success)
        {
            codeMatch = BugCheckCodeLooseRe.Match(message);
            if (!codeMatch.Success) return null;
        }
        const string hexPrefix = "0x";
        // Substring(2) drops the matched "0x" or "0X" and the hex digits are uppercased, so
        // "0x0000007a" becomes "0x0000007A".
        string code = hexPrefix + codeMatch.Groups[1].Value.ToUpperInvariant().Substring(2);
        var dumpMatch = DumpPathRe.Match(message);
        // Only the first .dmp path in the text is taken.
        string? dump = dumpMatch.Success ? dumpMatch.Groups[1].Value : null;
        return (code, dump);
    }

    /// <summary>
    /// Uppercasing turns the "0x" prefix into "0X", which is why the keys use "0X". Unknown codes
    /// and the unknown placeholder fall to the default text.
    /// </summary>
    public static string DescribeBugCheck(string? code) => (code ?? "").ToUpperInvariant() switch
    {
        "0X0000007A" => "分页读盘失败，多为硬盘或存储链路异常",
        "0X000000EF" => "关键系统进程崩溃，多为驱动或安全软件冲突",
        "0X00000050" => "内存页错误，多为内存条或驱动越界",
        "0X0000007E" => "驱动异常，多为新装驱动或显卡驱动",
        "0X0000001A" => "内存管理错误，多为内存故障",
        "0X0000009F" => "驱动电源状态切换失败，多为休眠唤醒相关驱动",
        "0X0000003B" => "系统服务异常，多为驱动或系统文件损坏",
        "0X00000124" => "硬件错误（WHEA），多为供电/散热/内存",
        _ => "系统内核故障，建议结合转储文件分析",
    };

    private static bool SafeExists(string path)
    {
        // Any exception is treated as the file not existing.
        try { return File.Exists(path); } catch { return false; }
    }

    /// <summary>备用：直接看 Minidump 目录和 MEMORY.DMP。</summary>
    public IReadOnlyList<CrashDumpInfo> GetCrashDumps()
    {
        var list = new List<CrashDumpInfo>();
        // Every file in the folder is listed, whatever its extension; a missing or unreadable
        // folder yields nothing.
        foreach (var f in SafeFiles(@"C:\Windows\Minidump"))
        {
            // A file that disappears or cannot be read between listing and stat is skipped.
            try { list.Add(new CrashDumpInfo(f, new FileInfo(f).Length, new FileInfo(f).LastWriteTime)); }
            catch { }
        }
        var mem = @"C:\Windows\MEMORY.DMP";
        // The full memory dump is appended after the minidumps, each entry with its size and last
        // write time.
        if (File.Exists(mem))
        {
            try { var fi = new FileInfo(mem); list.Add(new CrashDumpInfo(fi.FullName, fi.Length, fi.LastWriteTime)); } catch { }
        }
        return list;
    }

    private static IEnumerable<string> SafeFiles(string dir)
    {
        if (!Directory.Exists(dir)) return Array.Empty<string>();
        // An access error while listing is treated the same as an empty folder.
        try { return Directory.GetFiles(dir); } catch { return Array.Empty<string>(); }
    }

    private static string Truncate(string s, int max)
    {
        // Line breaks are flattened before measuring, so they count as single spaces toward the
        // limit.
        s = s.Replace("\r", " ").Replace("\n", " ");
        // Example: a 250-character message with max 200 becomes its first 200 characters plus "…",
        // 201 in all.
        return s.Length <= max ? s : s[..max] + "…";
    }

    // ───────── 文本格式解析 ─────────
    // 主格式："检测错误" 或 "bugcheck was" 后紧跟的蓝屏码
    private static readonly Regex BugCheckCodeRe = new(
        @"(?:检测错误|bugcheck was)\s*[:：]?\s*(0x[0-9a-fA-F]{8})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // 兜底：消息中任意独立的 0x 八位十六进制数
    private static readonly Regex BugCheckCodeLooseRe = new(
        @"(?<![0-9a-fA-Fx])(0x[0-9a-fA-F]{8})(?![0-9a-fA-F])",
        RegexOptions.Compiled);

    // 路径里必须带 .dmp 后缀，避免把任意 Windows 路径误判为转储
    private static readonly Regex DumpPathRe = new(
        @"([A-Za-z]:\\[^，,。;；<\s]*\.dmp)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
