/*
 * Runs a one-click optimization: it takes a health report, cleans system-drive caches if disk
 * space is low, disables startup items flagged as safe to disable, and then takes a second report.
 * Each step adds an action record, and both scores and grades are returned for comparison. In
 * dry-run mode nothing is cleaned or disabled, but the report still describes what would happen.
 */
using Agent.System;

namespace Agent.Core;

public sealed record OneClickAction(string Action, bool Success, string Detail);

public sealed record OneClickReport(
    int BeforeScore, int AfterScore, string BeforeGrade, string AfterGrade,
    IReadOnlyList<OneClickAction> Actions);

public sealed class OneClickOptimizer
{
    private readonly DiagnosisService _diag;
    private readonly CleanupService _cleanup;
    private readonly BoostService _boost;

    public OneClickOptimizer()
    {
        var sys = new SystemInfoService();
        _diag = new DiagnosisService(sys);
        _cleanup = new CleanupService();
        _boost = new BoostService(null);
    }

    public OneClickReport Optimize(bool dryRun = false)
    {
        var actions = new List<OneClickAction>();
        var before = _diag.GetHealthReport();

        // 1) 若 C 盘低空间 → 安全清理（不清回收站）
        var diskBad = before.Checks.FirstOrDefault(c => c.Name == "C盘剩余空间" && c.Status != "ok");
        // Cleanup is considered only when a check with this exact name exists and its status is
        // anything other than "ok".
        if (diskBad != null)
        {
            var scan = _cleanup.Scan();
            if (scan.TotalBytes > 0)
            {
                var freed = dryRun ? null : _cleanup.Clean(includeRecycleBin: false);
                long reclaimed = freed?.FreedBytes ?? 0;
                // Success needs more than zero freed bytes, so a real clean that frees nothing is
                // reported as failed, while a dry run always counts as success.
                actions.Add(new OneClickAction("清理系统盘可再生缓存", reclaimed > 0 || dryRun,
                    dryRun ? $"预演：可清理约 {MB(scan.TotalBytes)}（回收站不清）" : $"已清理，释放约 {MB(reclaimed)}（回收站未动）"));
            }
            else actions.Add(new OneClickAction("清理系统盘可再生缓存", true, "当前无可清理项"));
        }
        else actions.Add(new OneClickAction("清理系统盘可再生缓存", true, "C盘空间充足，跳过"));

        // 2) 禁用推荐的常驻自启动项（可回滚）
        var disables = _boost.ListStartupItems().Where(i => i.IsEnabled && i.SafetyHint == "可禁用").ToList();
        if (disables.Count > 0)
        {
            int done = 0;
            foreach (var it in disables)
                if (dryRun) { done++; }
                else if (_boost.SetStartupItem(it.Name, it.Source, false)) done++;
            // This counts as success if at least one item was disabled, for example 2 of 3.
            actions.Add(new OneClickAction("禁用常驻自启动项", done > 0,
                dryRun ? $"预演：将禁用 {done} 个常驻自启动项（可回滚）" : $"已禁用 {done}/{disables.Count} 个常驻自启动项（可回滚）"));
        }
        else actions.Add(new OneClickAction("禁用常驻自启动项", true, "无可禁用的常驻项"));

        var after = _diag.GetHealthReport();
        return new OneClickReport(before.Score, after.Score, before.Grade, after.Grade, actions);
    }

    /// <summary>
    /// Converts bytes to mebibytes with one decimal place, so 1572864 bytes gives "1.5 MB".
    /// </summary>
    private static string MB(long bytes) => (bytes / 1048576.0).ToString("F1") + " MB";
}
