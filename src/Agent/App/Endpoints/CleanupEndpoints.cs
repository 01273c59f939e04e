/*
 * Registers the cleanup routes. A blocking scan returns its result directly. Two start routes
 * enqueue background jobs on s.CleanupJobs and answer 202 with a job URL. Jobs can be polled or
 * cancelled by GUID. A blocking run cleans on a worker thread, then writes an operation log entry
 * and a feedback metric or error.
 */
using Agent.System;
using Agent.Security;
using Agent.App.Contracts;
using Agent.App.Bootstrap;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;

namespace Agent.App.Endpoints;

public static class CleanupEndpoints {
    public static void MapCleanupEndpoints(this WebApplication app, AppServices s) {
            app.MapGet("/api/cleanup/scan", () => s.Cleanup.Scan());

            app.MapPost("/api/cleanup/scan/start", () => {
                // A scan job passes false and true for the two flags, the same values the run
                // routes fall back to when no body is sent.
                var id = s.CleanupJobs.Enqueue(CleanupJobKind.Scan, false, true);
                return Results.Accepted($"/api/cleanup/job/{id}", new { jobId = id });
            });

            app.MapPost("/api/cleanup/run/start", (CleanupRequest? req) => {
                // A missing body falls back to CleanupRequest(false, true), so the route runs with
                // defaults rather than failing.
                var r = req ?? new CleanupRequest(false, true);
                var id = s.CleanupJobs.Enqueue(CleanupJobKind.Clean, r.IncludeRecycleBin, r.RecycleToBin);
                return Results.Accepted($"/api/cleanup/job/{id}", new { jobId = id });
            });

            app.MapGet("/api/cleanup/job/{id:guid}", (Guid id) => {
                var snap = s.CleanupJobs.Get(id);
                // An unknown or expired id gives 404 with a message. Because of the {id:guid}
                // constraint, non-GUID paths never reach this handler.
                return snap is null ? Results.NotFound(new { message = "任务不存在或已过期" }) : Results.Ok(snap);
            });

            // Always answers 200; whether anything was cancelled is carried only in the cancelled
            // field.
            app.MapDelete("/api/cleanup/job/{id:guid}", (Guid id) => Results.Ok(new { cancelled = s.CleanupJobs.Cancel(id) }));

            app.MapPost("/api/cleanup/run", async (CleanupRequest? req) => {
                var r = req ?? new CleanupRequest(false, true);
                // 在后台线程执行，避免阻塞 HTTP 调用线程
                var res = await Task.Run(() => s.Cleanup.Clean(r.IncludeRecycleBin, r.RecycleToBin));
                // FreedBytes is divided by 1048576 and shown with one decimal, so 5242880 bytes
                // logs as 5.0 MB. The skipped clause is added only when Skipped is above zero.
                OperationLogService.Log("清理", $"系统盘瘦身：释放 {res.FreedBytes/1048576.0:N1} MB（{(r.RecycleToBin?"移入回收站，可恢复":"彻底删除")}），清空回收站={res.RecycleBinCleared}" + (res.Skipped>0?$"，跳过 {res.Skipped} 项（被占用/无权限）":""), res.FreedBytes, r.RecycleToBin);
                AppLog.Info($"清理完成：释放 {res.FreedBytes/1048576.0:N1} MB，跳过 {res.Skipped} 项");
                // A freed total of zero or less is reported as an error event instead of a metric.
                if (res.FreedBytes > 0) FeedbackService.Metric("freed.bytes", res.FreedBytes, "B");
                else FeedbackService.Error("/api/cleanup/run", "清理释放 0 字节（可能全部被占用或无可清理项）");
                return Results.Ok(res);
            });
    }
}
