/*
 * Registers the disk-space HTTP routes on the shared AppServices instance. Analysis that may scan
 * many directories is queued as a background job, which clients poll by id or cancel. Whole-disk
 * analysis, cleanup runs and full snapshots are pushed onto the thread pool with Task.Run.
 * Cleanup, pagefile moves and clearing snapshots are recorded through OperationLogService.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Agent.App.Bootstrap;
using Agent.App.Contracts;
using Agent.System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Agent.App.Endpoints;

public static class SpaceEndpoints
{
    public static void MapSpaceEndpoints(this WebApplication app, AppServices s)
    {
        // 磁盘空间：分析可能要扫很多目录 → 后台执行 + 轮询进度
        app.MapPost("/api/space/analyze/start", (SpaceAnalyzeRequest? req) =>
        {
            // req?.All == true turns a missing body or a null All into false, while Drive may
            // reach Enqueue as null.
            var id = s.SpaceJobs.Enqueue(req?.All == true, req?.Drive);
            // Answers 202 with a Location header pointing at the polling route below, plus the job
            // id in the body.
            return Results.Accepted($"/api/space/job/{id}", new { id });
        });
        app.MapGet("/api/space/job/{id:guid}", (Guid id) =>
        {
            var snap = s.SpaceJobs.Get(id);
            // Get returns null for ids it no longer or never held, which maps to a 404 with the
            // not_found code.
            return snap == null ? Results.NotFound(new { success = false, error = "not_found", message = "任务不存在或已清理" }) : Results.Ok(snap);
        });
        // Cancel's boolean is returned with status 200 even when nothing was cancelled.
        app.MapDelete("/api/space/job/{id:guid}", (Guid id) =>
            Results.Ok(new { success = s.SpaceJobs.Cancel(id) }));

        app.MapGet("/api/space/analyze/all", async () =>
        {
            // Runs the synchronous analysis off the request thread without cancellation, so the
            // request waits until it finishes.
            return await Task.Run(() => s.Space.AnalyzeAll(CancellationToken.None));
        });

        // 分析进度（轮询）：完成百分比与当前项
        app.MapGet("/api/space/analyze/progress", () =>
        {
            // Progress comes from static state on DiskSpaceService rather than from a specific job
            // id.
            var (pct, current) = DiskSpaceService.GetProgress();
            return Results.Ok(new { percent = pct, current });
        });

        // 安全清理
        app.MapPost("/api/space/run", async (SpaceRunRequest req) =>
        {
            var res = await Task.Run(() => s.Space.Run(req.Key, req.Drive));
            // GB becomes bytes by multiplying by 1024³, so 1.5 GB gives 1,610,612,736; the long
            // cast truncates fractions. The recyclebin key is logged but kept out of history.
            OperationLogService.Log("磁盘空间", $"空间操作[{req.Key}]：{res.Message}", (long)(res.FreedGb * 1024 * 1024 * 1024), recordHistory: req.Key != "recyclebin");
            return Results.Ok(res);
        });

        // 虚拟内存迁移（可撤销）
        app.MapPost("/api/space/pagefile/move", (SpacePagefileMoveRequest req) =>
        {
            // MovePagefile runs synchronously on the request thread, unlike the cleanup route.
            var res = s.Space.MovePagefile(req.Drive);
            OperationLogService.Log("虚拟内存", res.Message, 0, recordHistory: true);
            return Results.Ok(res);
        });

        app.MapPost("/api/space/pagefile/undo", () =>
        {
            var res = s.Space.UndoPagefile();
            OperationLogService.Log("虚拟内存", res.Message, 0, recordHistory: true);
            return Results.Ok(res);
        });

        // 历史记忆：空间快照
        app.MapGet("/api/space/snapshots", () =>
            Results.Ok(new { items = s.Snapshots.List() }));

        app.MapPost("/api/space/snapshot", async (SpaceSnapshotRequest?req) =>
        {
            // A missing body is treated as a quick capture with no drive.
            var r = req ?? new SpaceSnapshotRequest(false, null);
            SpaceSnapshot? snap;
            if (r.Full)
            {
                // Full mode analyzes one drive first and captures it as a single-element array.
                snap = await Task.Run(() =>
                {
                    var a = s.Space.Analyze(r.Drive);
                    return s.Snapshots.Capture(new[] { a });
                });
            }
            else
            {
                snap = s.Snapshots.CaptureQuick();
            }
            // Either path returning null means no fixed-disk data was read, reported as a 500.
            if (snap == null)
                return Results.Json(new { success = false, message = "采集失败：未读到任何固定磁盘信息" }, statusCode: 500);
            return Results.Ok(new { success = true, item = snap });
        });

        app.MapGet("/api/space/compare", (string? drive, DateTime? baseline) =>
        {
            var r = s.Snapshots.Compare(drive, baseline);
            // A null comparison is returned through Results.Json with its default status 200
            // rather than as an error status.
            if (r == null)
                return Results.Json(new { success = false, error = "need_two_snapshots",
                    message = "至少需要两条记录才能对比：先点「记录当前空间」，之后再记录一次（或做一次完整分析）即可看到变化与建议。" });
            return Results.Ok(r);
        });

        // Snapshot ids are plain strings here, not constrained to GUIDs.
        app.MapDelete("/api/space/snapshots/{id}", (string id) =>
            Results.Ok(new { success = s.Snapshots.Delete(id) }));

        app.MapDelete("/api/space/snapshots", () =>
        {
            var ok = s.Snapshots.Clear();
            // The log entry is written whether or not clearing succeeded.
            OperationLogService.Log("空间记忆", ok ? "已清空全部历史空间快照" : "清空历史空间快照失败", 0, recordHistory: true);
            return Results.Ok(new { success = ok });
        });
    }
}
