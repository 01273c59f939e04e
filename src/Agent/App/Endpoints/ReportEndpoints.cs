/*
 * Serves read-only report endpoints for the local web app: an HTML health report, a slowdown-alert
 * verdict, a before/after boot summary, a backup safety summary, boot evidence and storage health.
 * Each handler reads fresh data from the shared AppServices or the HealthReportComposer on every
 * request and reshapes it into an anonymous JSON object. The watch endpoint chains the most steps:
 * it renders the current report to HTML, parses a snapshot back out of that HTML, and compares it
 * with the newest readable saved report found by PreviousWatchSnapshot.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Agent.App.Bootstrap;
using Agent.App.Reports;
using Agent.System;

namespace Agent.App.Endpoints;

/// <summary>健康报告 / 流畅度提醒 / 效果 / 安心检查 / 使用证据 / 存储健康（含: <c>app.MapReportEndpoints(...)</c>）。</summary>
public static class ReportEndpoints
{
    /// <summary>
    /// Called once at startup; composer feeds the HTML and watch endpoints while s feeds all the
    /// others, and both stay captured by the handler closures.
    /// </summary>
    public static void MapReportEndpoints(this WebApplication app, HealthReportComposer composer, AppServices s)
    {
        app.MapGet("/api/report/html", (string? machine) =>
        {
            // A missing, empty or whitespace-only machine value falls back to the local-machine
            // label, so a request with no query still renders a report.
            var html = FleetReportBuilder.BuildHtml(composer.Build(string.IsNullOrWhiteSpace(machine) ? "本机" : machine!));
            return Results.Content(html, "text/html; charset=utf-8");
        });
        // 流畅度自动监控：桌面卡顿该主动提醒吗？对最近一次离线体检做判定（本机只读，不联网）
        app.MapGet("/api/report/watch", () =>
        {
            // 本次体检的标准分 + 上一次体检的分数，本机按 HealthWatchService 判定（不联网）
            var cur = HealthWatchService.Parse(FleetReportBuilder.BuildHtml(composer.Build("本机")));
            // When no snapshot can be parsed, the reply is still a normal JSON body with ok=false
            // and reason no_data rather than an error status, so callers must check ok.
            if (cur == null) return Results.Json(new { ok = false, reason = "no_data", message = "本次体检数据不可用" });
            var v = HealthWatchService.Evaluate(cur, PreviousWatchSnapshot());
            // The thresholds block holds fixed literals written into the reply, not values read
            // from HealthWatchService. hasPrevious is false when no saved baseline could be
            // loaded.
            return Results.Ok(new
            {
                ok = true,
                needAlert = v.NeedAlert,
                level = v.Level,
                headline = v.Headline,
                message = v.Message,
                repairUrl = "http://127.0.0.1:8787",
                current = new { score = v.Current?.Score, grade = v.Current?.Grade, freePct = v.Current?.SystemFreePct, freeGb = v.Current?.SystemFreeGb, boot = v.Current?.BootSeconds },
                hasPrevious = v.Previous != null,
                reasons = v.Reasons.Select(r => new { code = r.Code, title = r.Title, detail = r.Detail, severity = r.Severity }).ToArray(),
                thresholds = new { freeWarnGb = 10.0, freeCritGb = 20.0, bootCritSec = 70, scoreDrop = 1.3 },
                disclaimer = "本机判定，不联网、不上报。",
            });
        });
        // 效果链路：优化前→优化后使用过程 Before vs After（诚实量化）。
        // 这里只读真实数据，不臆造任何数字。
        app.MapGet("/api/report/effect", () =>
        {
            var health = s.Diag.GetHealthReport();
            var cleanup = s.Cleanup.Scan();
            var boot = s.Boot.GetLastBoot(8);
            var trace = s.BootTrace.GetTrace();
            var sessions = s.BackupStore.ListSessions();
            // 开机耗时趋势（最多 8 次）
            var durations = s.Boot.GetBootDurations(8)
                .OrderBy(r => r.Time)
                .Select(r => new { time = r.Time.ToString("yyyy-MM-dd HH:mm"), seconds = Math.Round(r.DurationMs / 1000.0, 1) })
                .ToArray();
            // This count includes rolled-back sessions, unlike the safety endpoint, which counts
            // only sessions not yet rolled back.
            var historyCount = sessions.Count;
            // lastSeconds and prevSeconds stay null unless the millisecond value is present and
            // positive: LastMs 41234 gives 41.2, while 0 or null gives null. The good count
            // accepts both ok and pass as healthy statuses.
            return Results.Ok(new
            {
                ok = true,
                checkedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                version = AppInfo.Version,
                health = new { score = health.Score, grade = health.Grade, items = health.Checks.Count, good = health.Checks.Count(c => c.Status == "ok" || c.Status == "pass") },
                cleanup = new { totalBytes = cleanup.TotalBytes, items = cleanup.Items.Count },
                lastBoot = new
                {
                    lastSeconds = boot.LastMs is > 0 ? Math.Round(boot.LastMs.Value / 1000.0, 1) : (double?)null,
                    prevSeconds = boot.PrevMs is > 0 ? Math.Round(boot.PrevMs.Value / 1000.0, 1) : (double?)null,
                    deltaMs = boot.DeltaMs,
                    changePct = boot.ChangePct,
                    isStale = boot.IsStale,
                    message = boot.Message,
                    usableMs = trace.UsableMs,
                    series = durations,
                },
                sessions = historyCount,
                method = "本软件不承诺固定提速比例，只展示本机实测数据。所有数字可复核。",
                disclaimer = "本机读取，不联网、不上报。",
            });
        });
        // 安心检查：备份/回退是否可用（默认安心模式：先备份、可随时还原、不永久覆盖）。
        app.MapGet("/api/report/safety", () =>
        {
            var sessions = s.BackupStore.ListSessions();
            // Rolled-back sessions are dropped, so hasBackup, the count, the byte total and the
            // latest entry all describe only restore points still usable.
            var restorable = sessions.Where(x => !x.RolledBack).ToList();
            // With no restorable sessions, latest is null, making latestAt and latestTier null and
            // backupBytes 0.
            var latest = restorable.OrderByDescending(x => x.CreatedAt).FirstOrDefault();
            var totalBytes = restorable.Sum(x => x.BackupBytes);
            return Results.Ok(new
            {
                ok = true,
                safeMode = true,
                hasBackup = restorable.Count > 0,
                sessions = restorable.Count,
                backupBytes = totalBytes,
                latestAt = latest?.CreatedAt.ToString("yyyy-MM-dd HH:mm"),
                latestTier = latest?.Tier,
                retention = "备份保留 7 天 / 最近 5 次，到期自动清除",
                message = "安心模式默认开启：每次优化前自动保留回退点，可随时一键还原，不覆盖新数据。",
            });
        });
        // 使用证据报告：开机耗时趋势 + 本次开机测量（只读本地，不联网）
        app.MapGet("/api/report/evidence", () =>
        {
            // Up to 10 boot durations are sorted oldest first, so series.First() is the earliest
            // boot and series.Last() the latest.
            var raw = s.Boot.GetBootDurations(10).OrderBy(r => r.Time).ToList();
            var series = raw.Select(r => new { time = r.Time.ToString("yyyy-MM-dd HH:mm"), seconds = Math.Round(r.DurationMs / 1000.0, 1) }).ToArray();
            var trace = s.BootTrace.GetTrace();
            var n = series.Length;
            // A trend needs at least two points; with 0 or 1 the first, last and delta fields are
            // null and the message asks for more restarts.
            var hasData = n >= 2;
            // deltaSeconds is earliest minus latest, so a positive value means the latest boot was
            // faster: 45.2 first and 38.7 last give 6.5.
            return Results.Ok(new
            {
                ok = true,
                points = n,
                hasData,
                series,
                firstSeconds = hasData ? series.First().seconds : (double?)null,
                lastSeconds = hasData ? series.Last().seconds : (double?)null,
                deltaSeconds = (hasData && series.First().seconds is { } f && series.Last().seconds is { } l)
                    ? Math.Round(f - l, 1) : (double?)null,
                trace = new
                {
                    kernelMs = trace.KernelMs,
                    settleMs = trace.SettleMs,
                    usableMs = trace.UsableMs,
                    boot = trace.BootProximate,
                    deltaMs = trace.DeltaMs,
                    deltaText = trace.DeltaText,
                    note = trace.BootProximate ? "本次在开机窗口内测量，可用时刻可信。" : "未在开机后 5 分钟内打开本工具，无法计算完整可用时刻；趋势以每次开机的桌面就绪耗时为准。",
                },
                note = "本软件不承诺固定提速比例，仅展示本机实测。趋势来自系统开机事件日志，可自行复核。",
                message = "已记录 " + n + " 次开机。" + (hasData ? "继续重启使用，趋势会更完整。" : "再重启几次（建议采样 7 天）即可看到优化前后的趋势对比。"),
            });
        });
        // 存储健康：磁盘响应、队列长度与存储异常计数（只读、不计次）。
        app.MapGet("/api/storage/health", () =>
        {
            var r = s.Storage.Get();
            var events = r.Events.Select(e => new { key = e.Key, label = e.Label, count = e.Count, days = e.Days, lastAt = e.LastAt?.ToString("yyyy-MM-dd HH:mm:ss"), meaning = e.Meaning });
            // The warn thresholds reuse the service's OK limits and the critical thresholds its
            // warn limits, so the upper OK bound is presented as the warn line.
            return Results.Ok(new
            {
                ok = true,
                level = r.Level,
                verdict = r.Verdict,
                disk = new { ms = r.DiskMs, status = r.DiskStatus, queue = r.Queue, queueStatus = r.QueueStatus },
                events,
                lastResetAt = r.LastResetAt?.ToString("yyyy-MM-dd HH:mm:ss"),
                thresholds = new { diskWarnMs = StorageHealthService.RespOkMs, diskCritMs = StorageHealthService.RespWarnMs, queueWarn = StorageHealthService.QueueOk, queueCrit = StorageHealthService.QueueWarn },
                freeNote = "磁盘响应、队列长度与存储异常计数自 v1.0.35 起对免费用户开放（只读、不计次）。",
                fullEditionItems = new[] { "流畅度历史趋势对比", "系统还原/卷影占用明细", "SSD 失效预测" },
                disclaimer = r.Disclaimer,
                privacy = "本机读取，不联网、不上报。",
            });
        });
    }

    /// <summary>
    /// Returns the newest saved HTML report that HealthWatchService can load as a snapshot, or null
    /// when no directory exists or nothing loads.
    /// </summary>
    internal static HealthWatchService.Snapshot? PreviousWatchSnapshot()
    {
        var dir = HealthReportComposer.DefaultReportDir();
        if (!Directory.Exists(dir)) return null;
        // Only the 20 newest files by last write time are tried, bounding the work when many
        // reports pile up.
        var files = Directory.EnumerateFiles(dir, "*.html")
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Take(20)
            .ToArray();
        // Select is lazy, so loading stops at the first file that TryLoad turns into a non-null
        // snapshot.
        return files.Select(HealthWatchService.TryLoad).FirstOrDefault(s => s != null);
    }
}
