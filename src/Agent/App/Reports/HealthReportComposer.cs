/*
 * Gathers system info, the last boot and the health diagnosis into one ReportData. System info and
 * boot results are serialized to JsonElement and read by loose lookups, so a field is found under
 * any of several names in any letter case. The health report is read through its typed properties.
 * Num, Str and Prop form the lookup: Prop finds the first matching property, Num accepts only JSON
 * numbers, and Str accepts strings and renders other values as JSON text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Agent.Core;
using Agent.System;
using static Agent.System.FleetReportBuilder;

namespace Agent.App.Reports;

/// <summary>
/// 本机健康报告的组装：把系统信息 / 健康评分 / 硬盘 / 开机时长汇总成一份 <see cref="ReportData"/>，
/// 供 <see cref="FleetReportBuilder"/> 渲染成网页。
/// </summary>
public sealed class HealthReportComposer
{
    private readonly AgentOrchestrator _orchestrator;
    private readonly BootDurationService _boot;
    private readonly DiagnosisService _diag;

    public HealthReportComposer(AgentOrchestrator orchestrator, BootDurationService boot, DiagnosisService diag)
    {
        _orchestrator = orchestrator;
        _boot = boot;
        _diag = diag;
    }

    /// <summary>默认报告目录：%LOCALAPPDATA%\SysOptimizer\reports。</summary>
    public static string DefaultReportDir()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysOptimizer", "reports");

    /// <summary>组装本机健康报告所需的全部数据。读取都可能抛异常，由调用方兜住。</summary>
    public ReportData Build(string machine)
    {
        // Serializing to JsonElement lets Build read these results by property name without
        // depending on their concrete types.
        var info = JsonSerializer.SerializeToElement(_orchestrator.GetSystemInfo());
        var boot = JsonSerializer.SerializeToElement(_boot.GetLastBoot());
        var health = _diag.GetHealthReport();

        // 硬盘：取系统信息里的磁盘清单；缺的字段留 null。
        var drives = new List<DriveRow>();
        // Drives are read only when the matched value is a JSON array; otherwise the list stays
        // empty.
        if (Prop(info, "drives", "disks", "Disks") is { ValueKind: JsonValueKind.Array } dv)
        {
            foreach (var d in dv.EnumerateArray())
            {
                var free = Num(d, "freeGb", "FreeGb", "freeGB");
                var total = Num(d, "totalGb", "TotalGb", "sizeGb", "SizeGb");
                // A missing total is rebuilt from free plus used, so 40 free and 60 used give 100;
                // if either value is missing, total stays null.
                if (total is null)
                {
                    var used = Num(d, "usedGb", "UsedGb");
                    if (free is not null && used is not null) total = free + used;
                }
                drives.Add(new DriveRow(Str(d, "name", "Name", "drive", "letter"), free, total));
            }
        }

        // 开机耗时：取最近一次开机的总耗时。
        var bootMs = Num(boot, "lastMs", "durationMs", "bootMs", "ms", "totalMs", "duration");
        var ram = Num(info, "ramGb", "RamGb", "ramGB", "totalRamGb");

        // Ram is rounded to whole GB, so 15.9 becomes "16 GB". BootSeconds turns 23450 ms into
        // 23.45. A zero or missing value gives "-" or null. Os keeps only the text before the
        // first '|'.
        return new ReportData(
            Machine: machine,
            GeneratedAt: DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            Version: Bootstrap.AppInfo.Version,
            InstallId: FeedbackService.InstallIdShort(),
            Score: health.Score,
            Grade: health.Grade,
            Checks: health.Checks.Select(c => new CheckRow(c.Name, c.Status)).ToList(),
            Drives: drives,
            Os: Str(info, "os", "OS", "osName").Split('|')[0].Trim(),
            Cpu: Str(info, "cpu", "CPU", "cpuName"),
            Ram: ram is > 0 ? ram.Value.ToString("0") + " GB" : "-",
            BootSeconds: bootMs is > 0 ? bootMs.Value / 1000.0 : null);
    }

    // ---- 小工具：宽松取值（字段名大小写不敏感）----

    private static double? Num(JsonElement e, params string[] names)
    {
        var v = Prop(e, names);
        // A value that exists but is not a number, such as the string "16", is treated as missing.
        return v is { ValueKind: JsonValueKind.Number } n ? n.GetDouble() : null;
    }

    private static string Str(JsonElement e, params string[] names)
    {
        var v = Prop(e, names);
        // A missing property gives an empty string, while numbers and other non-string values
        // become their JSON text, so 16 gives "16".
        return v is { } x ? (x.ValueKind == JsonValueKind.String ? (x.GetString() ?? "") : x.ToString()) : "";
    }

    private static JsonElement? Prop(JsonElement e, params string[] names)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        // Names are tried in the order given, and each name scans every property, so an earlier
        // name wins even when a later name appears first in the object; an element that is not an
        // object gives null.
        foreach (var name in names)
            foreach (var p in e.EnumerateObject())
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p.Value;
        return null;
    }
}
