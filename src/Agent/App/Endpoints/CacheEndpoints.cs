/*
 * Maps the software-cache and installer-package routes on the web app. Both scans run on the
 * thread pool and return their results directly. Each clean is queued through s.TransferJobs with
 * the job's progress reporter and cancellation token, and the route answers 202 with the job id.
 * Inside the job the result is logged, a freed.bytes metric is sent when anything was freed, and a
 * TransferOutcome carries a summary message plus a snake_case payload.
 */
using System;
using System.Threading.Tasks;
using Agent.App.Bootstrap;
using Agent.App.Contracts;
using Agent.System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Agent.App.Endpoints;

public static class CacheEndpoints
{
    public static void MapCacheEndpoints(this WebApplication app, AppServices s)
    {
        // 软件缓存
        app.MapGet("/api/cache/scan", async (int days = AppCacheService.DefaultStaleDays) => await Task.Run(() => s.AppCache.Scan(days)));
        app.MapPost("/api/cache/clean/start", (AppCacheCleanRequest req) =>
        {
            var id = s.TransferJobs.Enqueue(TransferKind.AppCacheClean, (ct, progress) =>
            {
                var result = s.AppCache.Clean(req.Paths, req.OnlyStale, req.StaleDays, req.ToBin, null, progress, ct);
                // This log entry is written even when nothing was freed; FreedBytes 3670016 shows
                // as 3.5 MB after rounding to one decimal.
                OperationLogService.Log("软件缓存",
                    $"清理 {result.ItemCount} 项缓存：释放 {Math.Round(result.FreedBytes / 1048576.0, 1)} MB" +
                    (req.OnlyStale ? $"（仅清理超过 {req.StaleDays} 天的过期部分）" : "（全部）"),
                    result.FreedBytes);
                // 释放量作为指标上报。
                if (result.FreedBytes > 0)
                    FeedbackService.Metric("freed.bytes", result.FreedBytes, "B");
                // tail adds a clause for skipped items and one for preserved resource files; each
                // is empty when its count is zero, so a clean with neither gives only the base
                // message.
                var tail = (result.Skipped > 0 ? $"，{result.Skipped} 项被占用跳过" : "")
                         + (result.PreservedFiles > 0 ? $"，内容守卫保留 {result.PreservedFiles} 个资源文件" : "");
                return new TransferOutcome(
                    $"清理 {result.ItemCount} 项缓存，释放 {Math.Round(result.FreedBytes / 1048576.0, 1)} MB{tail}",
                    new
                    {
                        freed_bytes = result.FreedBytes,
                        removed = result.ItemCount,
                        labels = result.Labels,
                        skipped = result.Skipped,
                        warning = result.Warning,
                        // 内容守卫保留的资源文件数
                        preserved = result.PreservedFiles
                    });
            });
            return Results.Accepted($"/api/transfer/job/{id}", new { jobId = id });
        });

        // 安装包整理
        app.MapGet("/api/packages/scan", async () => await Task.Run(() => s.Packages.Scan()));
        app.MapPost("/api/packages/clean/start", (PackageCleanRequest req) =>
        {
            // The package clean is queued under the same AppCacheClean kind as the cache clean.
            var id = s.TransferJobs.Enqueue(TransferKind.AppCacheClean, (ct, progress) =>
            {
                var result = s.Packages.Clean(req.Paths, req.RecycleToBin, progress, ct);
                // Unlike the cache clean, the log entry and the metric are written only when bytes
                // were freed, and the entry is marked reversible when files went to the recycle
                // bin.
                if (result.FreedBytes > 0)
                {
                    OperationLogService.Log("安装包",
                        $"安装包清理：删除 {result.ItemCount} 个、释放 {Math.Round(result.FreedBytes / 1048576.0, 1)} MB" +
                        (req.RecycleToBin ? "（移入回收站，可恢复）" : "（彻底删除）"),
                        result.FreedBytes, reversible: req.RecycleToBin);
                    FeedbackService.Metric("freed.bytes", result.FreedBytes, "B");
                }
                // A non-blank Warning replaces the summary message, but the payload still carries
                // the counts.
                return new TransferOutcome(
                    string.IsNullOrWhiteSpace(result.Warning)
                        ? $"删除 {result.ItemCount} 个安装包，释放 {Math.Round(result.FreedBytes / 1048576.0, 1)} MB"
                        : result.Warning,
                    new
                    {
                        freed_bytes = result.FreedBytes,
                        removed = result.ItemCount,
                        skipped = result.Skipped,
                        warning = result.Warning
                    });
            });
            return Results.Accepted($"/api/transfer/job/{id}", new { jobId = id });
        });
    }
}
