/*
 * Handles the command-line report path. It resolves the report file, writes the HTML built by the
 * composer and appends the run to a history folder. When an alert is requested, it also writes an
 * alert JSON that compares this run with the previous report at the same path. That previous data
 * is loaded before the new HTML overwrites the file, because the old file is the baseline. Any
 * exception is logged and printed, and the method still returns true once a report path is set.
 */
using System;
using System.IO;
using System.Text;
using Agent.App.Bootstrap;
using Agent.Security;
using Agent.System;

namespace Agent.App.Reports;

/// <summary>命令行报告收尾：检查 --report / --alert / --watch，
/// 组装并写出本机健康报告（HTML）与告警片段。</summary>
public static class ReportCli
{
    /// <summary>
    /// 若命令行要求生成本机健康报告 / 告警（--report、--alert、仅 --watch 时的默认路径），
    /// 在这里收尾并返回 true；否则返回 false（让调用方继续走原有流程或启动 Web）。
    /// 报告 / 告警的相对路径按启动目录解析。
    /// 目录需要时自动创建，并把解析后的绝对路径打印到控制台。
    /// --history &lt;dir&gt; 额外把本次巡检追加进历史文件夹（默认写到报告同目录）。
    /// </summary>
    public static bool TryRun(CommandLineOptions opts, HealthReportComposer composer)
    {
        // 仅 --watch 且没显式给 --report 时，落到默认报告目录。
        string? raw = opts.ReportOut;
        if (string.IsNullOrWhiteSpace(raw) && opts.Watch)
            raw = Path.Combine(HealthReportComposer.DefaultReportDir(), $"HealthReport-{Environment.MachineName}.html");

        // With neither --report nor --watch there is nothing to do, and false lets the caller
        // continue.
        if (string.IsNullOrWhiteSpace(raw)) return false;
        try
        {
            var norm = raw.Replace('/', Path.DirectorySeparatorChar);
            // Relative paths resolve against StartDirectory, not the process's current directory,
            // so reports/a.html with start C:\work gives C:\work\reports\a.html.
            var full = Path.GetFullPath(Path.IsPathRooted(norm) ? norm : Path.Combine(opts.StartDirectory, norm));
            var dir = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // 基线：报告路径上一份 HTML 里内嵌的结构化数据（首次巡检为空）。
            var previous = HealthWatchService.LoadPrevious(full);

            var data = composer.Build(opts.MachineName);
            var html = FleetReportBuilder.BuildHtml(data);   // 自包含 HTML
            File.WriteAllText(full, html, new UTF8Encoding(false));

            // 把本次巡检的硬盘与评分追加进历史。
            var historyDir = opts.HistoryDir is { } h && !string.IsNullOrWhiteSpace(h)
                ? (Path.IsPathRooted(h) ? h.Replace('/', Path.DirectorySeparatorChar) : Path.Combine(opts.StartDirectory, h.Replace('/', Path.DirectorySeparatorChar)))
                : (dir ?? opts.StartDirectory);
            // History goes to --history, resolved like the report path; without it, history goes
            // to the report's folder, or to StartDirectory when that folder is null.
            FleetHistory.Append(historyDir, data.Machine, data.Drives, data.Score, DateTime.Now);

            AppLog.Info($"已生成机器健康报告：{full}");
            Console.WriteLine($"报告已生成：{full}");

            // 告警片段（--alert <file>，或仅 --watch 时落到默认路径，放在报告文件旁边）
            var alertOut = opts.AlertOut;
            if (string.IsNullOrWhiteSpace(alertOut) && opts.Watch)
                alertOut = Path.ChangeExtension(full, ".alert.json");
            if (!string.IsNullOrWhiteSpace(alertOut))
            {
                // The snapshot is parsed back from the HTML just written, so the alert uses
                // exactly the data embedded in the report.
                var snap = HealthWatchService.Parse(html);
                if (snap == null)
                {
                    Console.Error.WriteLine("告警未生成：本次报告缺少内嵌数据。");
                }
                else
                {
                    var verdict = HealthWatchService.Evaluate(snap, previous);
                    var alertNorm = alertOut.Replace('/', Path.DirectorySeparatorChar);
                    var alertFull = Path.GetFullPath(Path.IsPathRooted(alertNorm) ? alertNorm : Path.Combine(opts.StartDirectory, alertNorm));
                    var alertDir = Path.GetDirectoryName(alertFull);
                    if (!string.IsNullOrEmpty(alertDir)) Directory.CreateDirectory(alertDir);
                    File.WriteAllText(alertFull, HealthWatchService.BuildAlertJson(verdict), new UTF8Encoding(false));

                    var msg = verdict.NeedAlert ? $"健康巡检：需要提醒 —— {verdict.Headline}" : "健康巡检：状况良好，无需提醒";
                    AppLog.Info(msg + (previous == null ? "（首次巡检，暂无历史基线）" : ""));
                    Console.WriteLine(msg);
                    Console.WriteLine($"告警已生成：{alertFull}");
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn($"生成报告失败：{ex.Message}");
            Console.Error.WriteLine($"生成报告失败：{ex.Message}");
        }
        return true;
    }
}
