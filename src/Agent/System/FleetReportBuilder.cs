/*
 * Turns a caller-supplied ReportData snapshot into one self-contained HTML page with inline CSS,
 * reading nothing from the machine itself. BuildHtml appends sections in a fixed order: header
 * line, score card, configuration, the optional disk and check tables, and a privacy note. It then
 * adds a JSON copy of the same data inside a script element for scripts to read. Free-text values
 * pass through Esc before entering markup, while the JSON block relies on the serializer's
 * encoding. DriveRow is also the input type of FleetHistory's CSV samples.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace Agent.System;

/// <summary>
/// 纯本地、无网络的"机器健康报告"生成器。
///
/// 设计原则（没有服务器时仍能发挥价值）：
///  1. 输入完全来自调用方传入的快照（机器名、体检结果、磁盘、配置），不自行采集，
///     因此无副作用。
///  2. 本工具的每次清理都先进入备份区并可一键回退，报告里也如实说明这一点。
///  3. 输出是一个可在任何浏览器打开的静态 HTML；内部附带一段 JSON 数据块，
///     便于管理员脚本汇总多台机器。不接任何外部服务。
/// </summary>
public static class FleetReportBuilder
{
    /// <summary>
    /// Status is matched case-insensitively against "ok" and "warn". Any other value, including
    /// null, shows as severe in the detail table and counts as abnormal.
    /// </summary>
    public sealed record CheckRow(string Name, string Status);
    /// <summary>
    /// Sizes are in GB, and either may be null. A null size renders as "-" and suppresses the
    /// percentage column text.
    /// </summary>
    public sealed record DriveRow(string Name, double? FreeGb, double? TotalGb);

    /// <summary>
    /// GeneratedAt is an already formatted string and is printed as given. BootSeconds appears only
    /// when it is positive.
    /// </summary>
    public sealed record ReportData(
        string Machine,
        string GeneratedAt,        // 本机本地时间，例如 2026-05-15 14:30:21
        string Version,
        string InstallId,
        int Score,
        string Grade,
        IReadOnlyList<CheckRow> Checks,
        IReadOnlyList<DriveRow> Drives,
        string Os,
        string Cpu,
        string Ram,
        double? BootSeconds);

    /// <summary>生成自包含的 HTML 报告字符串（调用方决定写到哪里）。</summary>
    public static string BuildHtml(ReportData d)
    {
        // Every check whose status is not "ok" is counted, so "warn", unknown values and null all
        // count; for example, statuses ok, WARN and null give 2.
        int abnormal = d.Checks.Count(c =>
            !string.Equals(c.Status, "ok", StringComparison.OrdinalIgnoreCase));

        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\">");
        sb.Append("<title>SysOptimizer 机器健康报告</title><style>");
        sb.Append("body{font-family:-apple-system,\"Segoe UI\",\"Microsoft YaHei\",sans-serif;margin:0;padding:32px;color:#1f2328;background:#fff}");
        sb.Append("h1{font-size:20px;margin:0 0 4px}.foot{color:#5b6472;font-size:12.5px}");
        sb.Append("table{width:100%;border-collapse:collapse;margin:8px 0;font-size:13px}");
        sb.Append("th,td{border:1px solid #e3e6ea;padding:6px 10px;text-align:left}th{background:#eef2f7}");
        sb.Append(".score{font-size:40px;font-weight:700;line-height:1}");
        sb.Append(".card{border:1px solid #e3e6ea;border-radius:10px;padding:14px 18px;margin:12px 0}");
        sb.Append(".bad{background:#fdeeec}.warn{background:#fff8e6}.ok{background:#e9f7f1}");
        sb.Append("@media print{body{padding:0}}");
        sb.Append("</style></head><body>");

        sb.Append("<h1>SysOptimizer 机器健康报告</h1>");
        sb.Append("<div class=\"foot\">生成时间 ").Append(Esc(d.GeneratedAt))
          .Append("　机器标识 ").Append(Esc(d.Machine))
          .Append("　工具版本 ").Append(Esc(d.Version))
          .Append("　匿名编号 ").Append(Esc(d.InstallId)).Append("</div>");

        // 结论
        string cls = d.Score >= 85 ? "ok" : d.Score >= HealthWatchService.ScoreFloor ? "warn" : "bad";
        // A score at or above 85 gets the green card, at or above HealthWatchService.ScoreFloor
        // the amber one, and anything lower the red one. The class names match the .ok/.warn/.bad
        // style rules.
        sb.Append("<div class=\"card ").Append(cls).Append("\"><table>")
          .Append("<tr><th style=\"width:170px\">健康评分</th><th>结论</th></tr><tr>")
          .Append("<td><span class=\"score\">").Append(d.Score).Append("</span> / 100</td>")
          .Append("<td>").Append(Esc(d.Grade)).Append("　共 ").Append(d.Checks.Count)
          .Append(" 项检查，其中 ").Append(abnormal).Append(" 项需要处理</td></tr></table></div>");

        // 机器配置
        sb.Append("<div class=\"card\"><div style=\"font-weight:600;margin-bottom:6px\">机器配置</div><table>")
          .Append("<tr><td style=\"width:170px\">系统</td><td>").Append(Esc(d.Os)).Append("</td></tr>")
          .Append("<tr><td>CPU</td><td>").Append(Esc(d.Cpu)).Append("</td></tr>")
          .Append("<tr><td>内存</td><td>").Append(Esc(d.Ram)).Append("</td></tr>");
        // A null or non-positive boot time leaves this row out rather than showing zero. The value
        // is formatted with the current culture.
        if (d.BootSeconds is double bs && bs > 0)
            sb.Append("<tr><td>最近开机耗时</td><td>").Append(bs.ToString("0.0")).Append(" 秒</td></tr>");
        sb.Append("</table></div>");

        // 磁盘
        if (d.Drives.Count > 0)
        {
            sb.Append("<div class=\"card\"><div style=\"font-weight:600;margin-bottom:6px\">磁盘剩余空间</div><table>");
            foreach (var x in d.Drives)
            {
                // These sizes use the current culture, unlike the invariant formatting in the CSV
                // history.
                string free = x.FreeGb?.ToString("0.0") ?? "-";
                string total = x.TotalGb?.ToString("0") ?? "-";
                // The percentage needs both sizes and a positive total, which avoids dividing by
                // zero; for example, 42.5 free of 238.92 gives 17.79, printed as 18%.
                string pct = (x.FreeGb is double f && x.TotalGb is double t && t > 0)
                    ? "（" + (f / t * 100).ToString("0") + "% 可用）" : "";
                sb.Append("<tr><td style=\"width:170px\">").Append(Esc(x.Name))
                  .Append(" 盘</td><td>剩余 ").Append(free).Append(" GB / 共 ").Append(total)
                  .Append(" GB ").Append(Esc(pct)).Append("</td></tr>");
            }
            sb.Append("</table></div>");
        }

        // 体检详情
        if (d.Checks.Count > 0)
        {
            sb.Append("<div class=\"card\"><div style=\"font-weight:600;margin-bottom:6px\">体检明细</div><table>")
              .Append("<tr><th>检查项</th><th style=\"width:80px\">状态</th></tr>");
            foreach (var c in d.Checks)
            {
                // The status is mapped to a label first, and the colour is then picked from that
                // label, so unknown statuses share the severe red.
                string s = string.Equals(c.Status, "ok", StringComparison.OrdinalIgnoreCase) ? "正常"
                        : string.Equals(c.Status, "warn", StringComparison.OrdinalIgnoreCase) ? "警告" : "严重";
                string col = s == "正常" ? "#0f6e56" : s == "警告" ? "#854f0b" : "#a32d2d";
                sb.Append("<tr><td>").Append(Esc(c.Name))
                  .Append("</td><td style=\"color:").Append(col).Append(";font-weight:600\">").Append(s)
                  .Append("</td></tr>");
            }
            sb.Append("</table></div>");
        }

        // 隐私声明（不依赖对方阅读，直接打在报告里）
        sb.Append("<div class=\"card\" style=\"background:#f7f8fa\"><div style=\"font-weight:600;margin-bottom:6px\">关于这份报告</div>")
          .Append("<div class=\"foot\">由 SysOptimizer 在本机生成，数据不出这台电脑；报告不含文件路径、文件名、用户名、IP。")
          .Append("需要清理时，清理内容会先进入备份区、7 天内可一键回退，确认无误后再释放空间。</div></div>");

        // 机器可读数据块（供管理员脚本汇总）
        var payload = new
        {
            machine = d.Machine, generatedAt = d.GeneratedAt, version = d.Version,
            installId = d.InstallId, score = d.Score, grade = d.Grade,
            checks = d.Checks.Select(c => new { name = c.Name, status = c.Status }).ToArray(),
            drives = d.Drives.Select(x => new { name = x.Name, freeGb = x.FreeGb, totalGb = x.TotalGb }).ToArray(),
            os = d.Os, cpu = d.Cpu, ram = d.Ram, bootSeconds = d.BootSeconds,
        };
        // The fleet-data id lets aggregation scripts locate the block, which carries the raw
        // status strings rather than the display labels. The default System.Text.Json encoder
        // escapes '<' and '>', so values cannot close the script element early.
        sb.Append("<script type=\"application/json\" id=\"fleet-data\">")
          .Append(JsonSerializer.Serialize(payload))
          .Append("</script>");

        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Null becomes an empty string before HTML-encoding, so a record with null text fields still
    /// renders.
    /// </summary>
    internal static string Esc(string s) => WebUtility.HtmlEncode(s ?? "");
}
