/*
 * Maps read-only diagnostic and health-metric routes onto s.Diag, s.Health and s.BootDiag. Two
 * POST routes change state: one takes a health snapshot, and one runs the one-click optimizer on a
 * worker thread.
 */
using Agent.System;
using Agent.App.Contracts;
using Agent.App.Bootstrap;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;

namespace Agent.App.Endpoints;

public static class DiagnoseEndpoints {
    public static void MapDiagnoseEndpoints(this WebApplication app, AppServices s) {
            app.MapGet("/api/diagnose/report", () => s.Diag.GetHealthReport());
            // hours and max default to 24 and 20 when the query omits them.
            app.MapGet("/api/diagnose/errors", (int hours = 24, int max = 20) => s.Diag.GetRecentErrors(hours, max));
            app.MapGet("/api/diagnose/dumps", () => s.Diag.GetCrashDumps());
            app.MapGet("/api/health/metrics", () => s.Health.Get());
            app.MapGet("/api/health/history", () => Results.Ok(new { items = s.Health.ReadHistory() }));
            app.MapPost("/api/health/snapshot", () => {
                var rec = s.Health.Snapshot();
                // A null snapshot becomes a 500 with ok=false rather than a 200.
                return rec is null
                    ? Results.Json(new { ok = false, message = "采集失败：未能读取任意磁盘/内存指标" }, statusCode: 500)
                    : Results.Ok(new { ok = true, snapshot = rec });
            });
            

            app.MapPost("/api/optimize/run", async (OptimizeRequest req) => {
                // DryRun from the body is passed straight through. Task.Run keeps the optimizer
                // off the request thread.
                var rep = await Task.Run(() => s.OneClick.Optimize(req.DryRun));
                return Results.Ok(rep);
            });

            app.MapGet("/api/optimize/checklist", () => s.BootDiag.GetChecklist());
    }
}
