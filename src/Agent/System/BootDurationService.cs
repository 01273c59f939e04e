/*
 * Reads boot-performance events from the Windows event log, newest first, and turns each event's
 * named Data fields into a BootPhaseRecord with a desktop-ready duration. GetLastBoot builds on
 * GetBootDurations, which builds on GetBootPhases and Parse. It compares the newest boot with the
 * average of the earlier ones. It also checks that boot against the OS's last boot-up time from
 * WMI, to tell whether the current boot has been logged yet. Read failures are logged and give
 * empty lists or null rather than exceptions; EnsureLogEnabled is the only member that changes
 * system state.
 */
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Management;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Agent.Security;

namespace Agent.System;

/// <summary>
/// 开机耗时：读开机性能日志（Microsoft-Windows-Diagnostics-Performance/Operational，事件 100），
/// 每条事件是一次开机，数据里有总耗时与各阶段耗时。只读；EnsureLogEnabled 会打开该日志。
/// </summary>
public sealed class BootDurationService
{
    /// <summary>
    /// Public so callers can name the log; the reader query and the enable switch both use this
    /// exact channel name.
    /// </summary>
    public const string LogName = "Microsoft-Windows-Diagnostics-Performance/Operational";

    /// <summary>最近的开机耗时，新的在前。</summary>
    public IReadOnlyList<BootDurationRecord> GetBootDurations(int max = 20)
        => GetBootPhases(max).Select(p => new BootDurationRecord(p.Time, DurationOf(p))).ToList();

    /// <summary>最近一次开机摘要：与之前最多 n-1 次的平均比较，并判断本次开机是否已有记录。</summary>
    public BootSummary GetLastBoot(int n = 2)
    {
        // Math.Max keeps at least one record even for n <= 0; with n = 3 the newest boot is
        // compared with up to two earlier ones.
        var boots = GetBootDurations(Math.Max(n, 1));
        if (boots.Count == 0)
            return new BootSummary(null, null, null, null, null, false,
                "暂无开机记录：开机性能日志未开启或尚未重启过，开启日志并重启一次后自动生成");

        var last = boots[0];
        var earlier = boots.Skip(1).ToList();
        // Example: earlier durations 20000 and 25000 average to 22500; Math.Round rounds midpoints
        // to even, so 22500.5 becomes 22500.
        int? prev = earlier.Count > 0 ? (int)Math.Round(earlier.Average(b => b.DurationMs)) : null;
        int? delta = prev.HasValue ? last.DurationMs - prev.Value : null;
        // prev is > 0 excludes both null and a zero average, so there is no divide by zero, and
        // delta is non-null whenever prev is. Example: last 24000 and prev 20000 give delta 4000
        // and pct 20.0.
        double? pct = prev is > 0 ? Math.Round(delta!.Value * 100.0 / prev.Value, 1) : null;

        // A record that ended before the current boot began belongs to an earlier boot: this boot
        // has not been written yet (or the log was off). Unknown boot-up time: not judged stale.
        DateTime? bootUp = ReadLastBootUpTime();
        // Both times are local: Parse converts the event's UTC start and ReadLastBootUpTime
        // converts the WMI offset, so they compare directly.
        bool stale = bootUp.HasValue && last.Time < bootUp.Value;

        string lastText = $"{last.DurationMs / 1000.0:F1} 秒";
        string msg;
        if (stale)
            msg = $"本次开机（{bootUp:MM-dd HH:mm}）尚未生成记录，显示的是 {last.Time:MM-dd HH:mm} 那次开机：{lastText}";
        else if (!prev.HasValue)
            msg = $"最近一次开机（{last.Time:MM-dd HH:mm}）{lastText}";
        else
        {
            // With one earlier record the text says "last time"; otherwise it names how many boots
            // were averaged.
            string basis = earlier.Count > 1 ? $"前 {earlier.Count} 次平均" : "上次";
            // Parse rejects durations <= 0, so a present prev is at least 1 and pct has a value
            // here; the format forces a sign, e.g. +20.0% or -5.5%.
            string change = delta == 0 ? $"与{basis}持平"
                : $"比{basis}{(delta < 0 ? "快" : "慢")} {Math.Abs(delta!.Value) / 1000.0:F1} 秒（{pct:+0.0;-0.0;0.0}%）";
            msg = $"最近一次开机（{last.Time:MM-dd HH:mm}）{lastText}，{change}";
        }
        return new BootSummary(last.DurationMs, prev, delta, pct, last.Time, stale, msg);
    }

    /// <summary>打开开机性能日志（需管理员）。返回之后日志是否处于开启状态。</summary>
    public bool EnsureLogEnabled()
    {
        try
        {
            // Saving the configuration usually needs administrator rights; a refusal throws and is
            // reported as false.
            using var cfg = new EventLogConfiguration(LogName);
            if (!cfg.IsEnabled)
            {
                cfg.IsEnabled = true;
                cfg.SaveChanges();
                AppLog.Info("已开启开机性能日志：" + LogName);
            }
            return cfg.IsEnabled;
        }
        catch (Exception ex)
        {
            AppLog.Warn("开启开机性能日志失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>最近 max 次开机的分阶段耗时，新的在前。日志不可读时为空。</summary>
    public IReadOnlyList<BootPhaseRecord> GetBootPhases(int max)
    {
        var list = new List<BootPhaseRecord>();
        if (max <= 0) return list;
        try
        {
            // The XPath filter keeps only event 100, and ReverseDirection makes ReadEvent return
            // newest first, so the loop can stop after max parsed records.
            var q = new EventLogQuery(LogName, PathType.LogName, "*[System[(EventID=100)]]") { ReverseDirection = true };
            using var reader = new EventLogReader(q);
            for (var ev = reader.ReadEvent(); ev != null && list.Count < max; ev = reader.ReadEvent())
            {
                // Each EventRecord is disposed even when Parse rejects it; rejected events do not
                // count towards max.
                using (ev)
                {
                    var p = Parse(ev);
                    if (p != null) list.Add(p);
                }
            }
        }
        catch (Exception ex) { AppLog.Warn("读取开机性能日志失败：" + ex.Message); }
        return list;
    }

    /// <summary>桌面就绪耗时：MainPathBootTime，缺时取 BootTime。</summary>
    internal static int DurationOf(BootPhaseRecord p) => p.MainPathMs > 0 ? p.MainPathMs : p.BootMs;

    private static BootPhaseRecord? Parse(EventRecord ev)
    {
        string xml;
        try { xml = ev.ToXml(); } catch { return null; }
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Data elements are matched by local name, so the event schema namespace does not
            // matter; unnamed ones are ignored and a repeated name keeps its last value.
            foreach (var d in XDocument.Parse(xml).Descendants().Where(e => e.Name.LocalName == "Data"))
                if (d.Attribute("Name")?.Value is { } name) data[name] = d.Value.Trim();
        }
        catch { return null; }

        // Missing or non-numeric fields become 0; parsing as long and clamping turns large values
        // into int.MaxValue and negative ones into 0 instead of overflowing.
        int Ms(string name) => data.TryGetValue(name, out var v) && long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? (int)Math.Clamp(n, 0, int.MaxValue) : 0;

        int bootMs = Ms("BootTime"), mainMs = Ms("MainPathBootTime");
        // Example: MainPathBootTime 18000 with BootTime 45000 gives 18000; without
        // MainPathBootTime it gives 45000.
        int duration = mainMs > 0 ? mainMs : bootMs;
        // An entry without either total says nothing about the boot and is skipped.
        if (duration <= 0) return null;

        // The event is written once the whole boot (post-boot included) is over, so without
        // BootStartTime the start is the event time minus BootTime.
        DateTime? start = data.TryGetValue("BootStartTime", out var s) ? ParseTime(s) : null;
        // Example: an event written at 10:00:45 with BootTime 45000 gives a start of 10:00:00.
        start ??= ev.TimeCreated?.AddMilliseconds(-bootMs);
        if (start is null) return null;

        // Time is start plus the desktop-ready duration, so it marks when the desktop became
        // usable, not when the event was written.
        return new BootPhaseRecord(
            Time: start.Value.AddMilliseconds(duration),
            BootMs: bootMs,
            MainPathMs: mainMs,
            PostBootMs: Ms("BootPostBootTime"),
            KernelInitMs: Ms("KernelInitTime"),
            DriverInitMs: Ms("DriverInitTime"),
            DevicesInitMs: Ms("DevicesInitTime"),
            SmssInitMs: Ms("SmssInitTime"),
            CriticalServicesInitMs: Ms("CriticalServicesInitTime"),
            UserProfileMs: Ms("UserProfileProcessingTime"),
            MachineProfileMs: Ms("MachineProfileProcessingTime"),
            ExplorerInitMs: Ms("ExplorerInitTime"),
            StartupApps: Ms("NumStartupApps"));
    }

    /// <summary>事件里的时刻形如 2024-05-10T06:53:41.490389300Z（UTC，小数可达 9 位），转本机时间。</summary>
    private static DateTime? ParseTime(string s)
    {
        // The fraction is cut to seven digits, the most DateTime parsing accepts; e.g. .490389300
        // becomes .4903893.
        s = Regex.Replace(s.Trim(), @"(\.\d{7})\d+", "$1");
        if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t)) return null;
        // RoundtripKind keeps a trailing Z as Utc, so the value is converted to local; strings
        // without a zone are kept as parsed.
        return t.Kind == DateTimeKind.Utc ? t.ToLocalTime() : t;
    }

    /// <summary>本次开机时刻（Win32_OperatingSystem.LastBootUpTime，形如 20240510065341.490389+480）。</summary>
    private static DateTime? ReadLastBootUpTime()
    {
        try
        {
            using var s = new ManagementObjectSearcher(@"root\cimv2", "SELECT LastBootUpTime FROM Win32_OperatingSystem");
            // Only the first WMI row is used, since every path inside the loop returns.
            foreach (ManagementBaseObject o in s.Get())
            {
                // CIM datetime: 14 digits of local time, an optional fraction and an optional
                // signed offset in minutes.
                var m = Regex.Match(o["LastBootUpTime"]?.ToString() ?? "", @"^(\d{14})(\.\d+)?([+-]\d+)?");
                if (!m.Success) return null;
                var local = DateTime.ParseExact(m.Groups[1].Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                // Prefixing 0 turns .490389 into 0.490389 seconds.
                if (m.Groups[2].Success) local = local.AddSeconds(double.Parse("0" + m.Groups[2].Value, CultureInfo.InvariantCulture));
                if (!m.Groups[3].Success) return local;
                // The suffix is the offset from UTC in minutes.
                var utc = DateTime.SpecifyKind(local.AddMinutes(-int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)), DateTimeKind.Utc);
                // Example: local 14:00 with +480 is 06:00 UTC, which is then converted to this
                // machine's zone.
                return utc.ToLocalTime();
            }
        }
        catch (Exception ex) { AppLog.Warn("读取本次开机时间失败：" + ex.Message); }
        // Reached on failure or when WMI returns no rows; GetLastBoot then treats the boot time as
        // unknown and does not mark the record stale.
        return null;
    }
}
