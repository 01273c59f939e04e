/*
 * Exposes HTTP routes for one-click cleanup. Cleanup and rollback requests go on the OneCleanJobs
 * queue and are polled under /api/oneclean/job. Backup purging and space estimation run as
 * delegates on the shared TransferJobs queue and are polled under /api/transfer/job. Each start
 * route answers 202 Accepted with the job id and its polling path rather than waiting for the
 * work. History reads backup sessions, usage and limits straight from BackupStore.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Agent.App.Bootstrap;
using Agent.App.Contracts;
using Agent.System;
using Agent.Security;

namespace Agent.App.Endpoints;

public static class OneCleanEndpoints
{
    public static void MapOneCleanEndpoints(this WebApplication app, AppServices s)
    {
        app.MapPost("/api/oneclean/start", (OneCleanRequest? req) =>
        {
            // A missing body falls back to the simple tier, and a null or unrecognised Tier string
            // also maps to Simple, so this route never rejects a tier.
            var request = req ?? new OneCleanRequest("simple");
            var tier = request.Tier?.ToLowerInvariant() switch
            {
                "simple" or "简易" => CleanTier.Simple,
                "medium" or "中度" => CleanTier.Medium,
                "deep" or "深度" => CleanTier.Deep,
                _ => CleanTier.Simple,
            };
            var id = s.OneCleanJobs.Enqueue(OneCleanJobKind.Clean, tier);
            return Results.Accepted($"/api/oneclean/job/{id}", new { jobId = id, tier });
        });

        app.MapPost("/api/oneclean/rollback/start", (RollbackRequest? req) =>
        {
            // A rollback needs a concrete backup session, so an absent body or the empty Guid is
            // rejected with 400 before anything is queued.
            if (req is null || req.SessionId == Guid.Empty)
                return Results.BadRequest(new { error = "缺少 sessionId" });
            var id = s.OneCleanJobs.Enqueue(OneCleanJobKind.Rollback, sessionId: req.SessionId);
            return Results.Accepted($"/api/oneclean/job/{id}", new { jobId = id });
        });

        app.MapGet("/api/oneclean/job/{id:guid}", (Guid id) =>
        {
            var snapshot = s.OneCleanJobs.Get(id);
            return snapshot is null
                ? Results.NotFound(new { error = "任务不存在或已过期" })
                : Results.Ok(snapshot);
        });

        app.MapDelete("/api/oneclean/job/{id:guid}", (Guid id) =>
        {
            // Responds 200 in every case, and the cancelled flag carries whether the job was
            // actually cancelled.
            return Results.Ok(new { cancelled = s.OneCleanJobs.Cancel(id) });
        });

        app.MapGet("/api/oneclean/history", () =>
        {
            return Results.Ok(new
            {
                sessions = s.BackupStore.ListSessions(),
                totalUsage = s.BackupStore.TotalUsage(),
                retentionDays = BackupStore.RetentionDays,
                maxSessions = BackupStore.KeepLastSessions,
            });
        });

        // 清除清理备份（真正回收磁盘），通过传输后台任务队列（TransferKind.Purge）异步执行。
        app.MapPost("/api/oneclean/backup/purge/start", (PurgeRequest? req) =>
        {
            var sessionId = req?.SessionId;
            // With no session id the purge covers every backup session, even when All is false.
            var all = req?.All == true || sessionId is null;
            var jobId = s.TransferJobs.Enqueue(TransferKind.Purge, (ct, progress) =>
            {
                var outcome = s.BackupStore.PurgeWithProgress(sessionId, all, progress, ct);
                // Sizes are shown in MiB by dividing by 1048576, so 5242880 freed bytes reads as
                // 5.0, and the skipped breakdown is appended only when some files were skipped.
                OperationLogService.Log(
                    "清理",
                    $"清除清理备份：释放 {outcome.FreedBytes / 1048576.0:N1} MB（{outcome.DeletedFiles} 个文件" +
                    (outcome.SkippedFiles > 0 ? $"，跳过 {outcome.SkippedFiles} 项（{outcome.DeniedFiles} 无权限 / {outcome.InUseFiles} 被占用）" : "") + "）",
                    outcome.FreedBytes); // 记录实际释放空间
                var isAdmin = AdminService.IsAdministrator();
                var note = "";
                if (outcome.DeniedFiles > 0)
                {
                    note += $"，{outcome.DeniedFiles} 项无删除权限（系统/受保护文件保留原权限）"
                        + (isAdmin ? "，可稍后重试" : "，右键「以管理员身份运行」本工具后可再试");
                }
                if (outcome.InUseFiles > 0) note += $"，{outcome.InUseFiles} 项正被程序占用（关闭相关程序后可再试）";
                // Leftover directories are mentioned only when neither the permission note nor the
                // in-use note was added.
                if (outcome.RemainingDirs > 0 && note == "") note += $"，{outcome.RemainingDirs} 个目录仍有残留，可稍后重试";
                var detail = new
                {
                    freedBytes = outcome.FreedBytes,
                    deletedFiles = outcome.DeletedFiles,
                    skippedFiles = outcome.SkippedFiles,
                    deniedFiles = outcome.DeniedFiles,
                    inUseFiles = outcome.InUseFiles,
                    isAdmin,
                    totalUsage = s.BackupStore.TotalUsage(),
                };
                return new TransferOutcome($"已真正释放 {outcome.FreedBytes / 1048576.0:N1} MB（删除 {outcome.DeletedFiles} 个文件{note}）", detail);
            });
            // Polled through the transfer job route rather than the one-clean job route, because
            // the work runs on TransferJobs.
            return Results.Accepted($"/api/transfer/job/{jobId}", new { jobId });
        });

        // 清理预估：只扫描不清理，后台异步执行（TransferKind.Preview）。
        app.MapPost("/api/oneclean/preview/start", () =>
        {
            var jobId = s.TransferJobs.Enqueue(TransferKind.Preview, (ct, progress) =>
            {
                progress?.Report(new TransferProgress(0, 0, 0, 0, 0, "正在扫描软件缓存…", 10));
                var appScan = new AppCacheService().Scan(AppCacheService.DefaultStaleDays);
                progress?.Report(new TransferProgress(0, 0, 0, 0, 0, "正在扫描系统可清理项…", 45));
                // A single deep-tier scan feeds all three estimates, and the loop below buckets
                // each item by tier instead of scanning once per tier.
                var scan = new CleanupService(OneCleanService.TargetsForTier(CleanTier.Deep)).Scan(null, ct);

                // 按档位计算可释放空间（简易 ⊂ 中度 ⊂ 深度）
                long quickBytes = 0, balancedBytes = 0, deepBytes = 0;
                // Simple and medium membership are tested independently, and every item counts
                // toward deep. App cache adds only stale bytes to simple and all cache bytes to
                // medium and deep, and only deep adds the recycle bin. Example: items of 100
                // (simple and medium), 50 (medium only) and 30 (deep only), with 10 stale of 40
                // cache bytes and 5 in the recycle bin, give 110, 190 and 225.
                foreach (var it in scan.Items)
                {
                    if (OneCleanService.ItemInTier(CleanTier.Simple, it.Label)) quickBytes += it.SizeBytes;
                    if (OneCleanService.ItemInTier(CleanTier.Medium, it.Label)) balancedBytes += it.SizeBytes;
                    deepBytes += it.SizeBytes;
                }
                quickBytes += appScan.StaleBytes;
                balancedBytes += appScan.TotalBytes;
                deepBytes += appScan.TotalBytes + scan.RecycleBinBytes;

                var detail = new
                {
                    quickBytes,
                    balancedBytes,
                    totalBytes = deepBytes,
                    recycleBinBytes = scan.RecycleBinBytes,
                    appCacheBytes = appScan.TotalBytes,
                    appCacheStaleBytes = appScan.StaleBytes,
                };
                return new TransferOutcome("预估完成", detail);
            });
            return Results.Accepted($"/api/transfer/job/{jobId}", new { jobId });
        });
    }
}
