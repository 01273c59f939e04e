/*
 * Maps the software-move routes: installed apps, move candidates, existing junctions, undo, a
 * synchronous move and a queued move. Both move routes rebuild the known install locations from
 * ListInstalledApps on every request and pass them to MoveApp, so only listed directories qualify.
 * The queued route runs quick checks and returns a 200 with ok=false and a reason before anything
 * is enqueued. The real move then runs on s.TransferJobs with progress and cancellation.
 */
using Agent.System;
using Agent.Security;
using Agent.App.Contracts;
using Agent.App.Bootstrap;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;

namespace Agent.App.Endpoints;

public static class MoveEndpoints {
    public static void MapMoveEndpoints(this WebApplication app, AppServices s) {
            app.MapGet("/api/move/apps", () => s.Mover.ListInstalledApps());
            // Candidate discovery runs on a worker thread; the handler returns the task and
            // ASP.NET Core awaits it.
            app.MapGet("/api/move/candidates", () => Task.Run(() => s.Mover.GetMoveCandidates()));
            app.MapGet("/api/move/list", () => s.Mover.ListJunctions());

            app.MapPost("/api/move/run", (MoveRunRequest req) => {
                // 承认候选来自真实已安装软件清单（白名单），而非任意路径
                var known = s.Mover.ListInstalledApps().Select(a => a.InstallLocation).ToList();
                var r = s.Mover.MoveApp(req.Source, req.TargetParent, confirmed: true, knownInstallLocations: known);
                // Only a successful move is logged, marked reversible. The freed metric is
                // recorded only when MovedBytes is positive.
                if (r.Success) { OperationLogService.Log("搬家", "软件搬家：" + r.Source + " → " + r.Target, r.MovedBytes, reversible: true); if (r.MovedBytes>0) FeedbackService.Metric("freed.bytes", r.MovedBytes, "B"); }
                else FeedbackService.Error("/api/move/run", string.IsNullOrWhiteSpace(r.Message)?"搬家失败（无错误信息）":r.Message);
                return Results.Ok(r);
            });

            app.MapPost("/api/move/undo", (MoveUndoRequest req) => Results.Ok(new { ok = s.Mover.UndoMove(req.Source) }));

            // 长任务：把实际搬家丢进搬家队列并立刻返回 jobId
            app.MapPost("/api/move/run/start", (MoveRunRequest req) => {
                var known = s.Mover.ListInstalledApps().Select(a => a.InstallLocation).ToList();
                // 入队前同步校验（低成本，不搬的直接失败）
                if (!SoftwareMover.IsKnownInstallLocation(req.Source, known))
                    return Results.Ok(new { ok = false, error = "只允许搬移“已安装软件清单”中的目录（来自注册表卸载项），请从列表中选择" });
                if (!SoftwareMover.IsValidTargetParent(req.TargetParent))
                    return Results.Ok(new { ok = false, error = "目标必须是存在的固定盘根目录（如 D:\\）" });
                if (!Directory.Exists(req.Source))
                    return Results.Ok(new { ok = false, error = "源目录不存在" });
                if (SoftwareMover.IsJunction(req.Source))
                    return Results.Ok(new { ok = false, error = "源路径已是目录联接，请先撤销" });

                // The job delegate captures known, so the worker uses the list taken at request
                // time.
                Guid jobId = s.TransferJobs.Enqueue(TransferKind.MoveApp, (ct, progress) => {
                    var r = s.Mover.MoveApp(req.Source, req.TargetParent, confirmed: true, knownInstallLocations: known, progress: progress, ct: ct);
                    if (r.Success) { OperationLogService.Log("搬家", "软件搬家：" + r.Source + " → " + r.Target, r.MovedBytes, reversible: true); if (r.MovedBytes>0) FeedbackService.Metric("freed.bytes", r.MovedBytes, "B");
                        return new TransferOutcome(r.Message, r); }
                    // A failure after cancellation is thrown as OperationCanceledException and
                    // skips the failure logging below. Other failures are logged and thrown as
                    // InvalidOperationException with the message or a fallback text.
                    if (!r.Success && ct.IsCancellationRequested) throw new OperationCanceledException("已取消");
                    string reason = string.IsNullOrWhiteSpace(r.Message) ? "搬家失败（无错误信息）" : r.Message;
                    OperationLogService.Log("搬家", "搬家失败：" + reason, null, reversible: true);
                    FeedbackService.Error("/api/move/run", reason);
                    throw new InvalidOperationException(reason);
                });
                // The 202 points at the shared transfer job route, because the move runs on the
                // transfer queue.
                return Results.Accepted($"/api/transfer/job/{jobId}", new { jobId });
            });
    }
}
