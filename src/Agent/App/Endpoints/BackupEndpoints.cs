/*
 * Registers three backup routes on the web app: one lists backup sources, one runs a backup and
 * waits for it, and one queues the same backup as a transfer job and returns the job id at once.
 * Both run routes pass the request's Source and TargetRoot to s.Backup.Backup. The queued form
 * also passes the job's progress reporter and cancellation token, and turns the result into either
 * a TransferOutcome or an exception.
 */
using System;
using System.Threading.Tasks;
using Agent.App.Bootstrap;
using Agent.App.Contracts;
using Agent.System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Agent.App.Endpoints;

/// <summary>数据备份接口：列出可备份的来源，把选中的来源备份到目标盘；
/// 支持直接执行或作为带进度的后台任务。详见 <see cref="BackupService"/>。</summary>
public static class BackupEndpoints
{
    public static void MapBackupEndpoints(this WebApplication app, AppServices s)
    {
        app.MapGet("/api/backup/sources", () => s.Backup.ListSources());

        app.MapPost("/api/backup/run", async (BackupRunRequest req) =>
        {
            // Task.Run moves the blocking backup off the request thread, and the result comes back
            // with 200 whether or not it succeeded.
            var result = await Task.Run(() => s.Backup.Backup(req.Source, req.TargetRoot));
            return Results.Ok(result);
        });

        app.MapPost("/api/backup/run/start", (BackupRunRequest req) =>
        {
            // The id that Enqueue returns is what the 202 response points the client to.
            var id = s.TransferJobs.Enqueue(TransferKind.Backup, (ct, progress) =>
            {
                var result = s.Backup.Backup(req.Source, req.TargetRoot, progress, ct);
                if (result.Success)
                {
                    OperationLogService.Log("备份", $"数据备份：{req.Source} → {result.Target}",
                        result.CopiedBytes);
                    // 1048576.0 is bytes per MB, so 5242880 copied bytes shows as 5.0 MB.
                    var msg = $"备份完成：复制 {result.Files} 个文件、{result.CopiedBytes / 1048576.0:F1} MB → {result.Target}";
                    if (result.Skipped > 0) msg += $"（{result.Skipped} 个被占用/无权限的文件已跳过）";
                    return new TransferOutcome(msg, result);
                }

                // 取消与失败都以异常上报，不返回 success:false 的结果当做完成。
                if (ct.IsCancellationRequested || result.Error == "已取消")
                    throw new OperationCanceledException(result.Error);

                // A blank error is replaced by a fixed message, so the log entry, the feedback
                // report and the exception never carry an empty reason.
                var reason = string.IsNullOrWhiteSpace(result.Error) ? "备份失败（无错误信息）" : result.Error;
                OperationLogService.Log("备份", $"备份失败：{reason}");
                FeedbackService.Error("/api/backup/run", reason);
                throw new InvalidOperationException(reason);
            });
            return Results.Accepted($"/api/transfer/job/{id}", new { jobId = id });
        });
    }
}
