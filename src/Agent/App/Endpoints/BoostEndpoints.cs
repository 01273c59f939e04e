/*
 * Maps the boost routes on the web app for startup items, power plan, visual effects and undoing
 * recorded changes. Each route passes straight through to s.Boost and wraps the result in a small
 * JSON object.
 */
using Agent.App.Bootstrap;
using Agent.App.Contracts;
using Agent.System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Agent.App.Endpoints;

public static class BoostEndpoints
{
    public static void MapBoostEndpoints(this WebApplication app, AppServices s)
    {
        // 开机启动项
        app.MapGet("/api/boost/startup", () => s.Boost.ListStartupItems());
        app.MapPost("/api/boost/startup/toggle", (StartupToggleRequest req) =>
        {
            // A failed toggle is sent to feedback but is still answered with 200 and ok:false, so
            // the client must read the flag rather than the HTTP status.
            var ok = s.Boost.SetStartupItem(req.Name, req.Source, req.Enabled);
            if (!ok) FeedbackService.Error("/api/boost/startup/toggle", $"切换自启动项失败：{req.Name}");
            return Results.Ok(new { ok });
        });
        app.MapPost("/api/boost/startup/recommended", () =>
        {
            var (disabled, errors) = s.Boost.ApplyRecommended();
            // changed is true only when an item was disabled; errors alone change nothing.
            return Results.Ok(new { changed = disabled > 0, disabled, errors });
        });

        // 电源 / 视觉效果
        app.MapGet("/api/boost/power", () => new { plan = s.Boost.GetActivePowerPlan() });
        app.MapPost("/api/boost/power/high", () => Results.Ok(new { ok = s.Boost.SetHighPerformancePowerPlan() }));
        app.MapGet("/api/boost/visual", () => new { setting = s.Boost.GetVisualEffectsSetting() });
        app.MapPost("/api/boost/visual/best", () => Results.Ok(new { ok = s.Boost.SetBestPerformanceVisual() }));

        // 撤销
        app.MapGet("/api/boost/changes", () => s.Boost.ListChanges());
        // An empty or null Kind reaches Undo as null, so a blank kind and a missing kind are
        // treated the same way.
        app.MapPost("/api/boost/undo", (BoostUndoRequest req) =>
            Results.Ok(new { restored = s.Boost.Undo(string.IsNullOrEmpty(req.Kind) ? null : req.Kind) }));
    }
}
