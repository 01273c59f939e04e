/*
 * Maps reinstall routes directly onto the Reinstall service. Readiness and plan are returned as
 * they are, while download, ISO build and upgrade launch start work and reply with the service's
 * result. Started jobs are then polled or cancelled by Guid.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Agent.App.Bootstrap;
using Agent.App.Contracts;
using Agent.System;

namespace Agent.App.Endpoints;

public static class ReinstallEndpoints
{
    public static void MapReinstallEndpoints(this WebApplication app, AppServices s)
    {
        app.MapGet("/api/reinstall/readiness", () => s.Reinstall.GetReadiness());
        app.MapGet("/api/reinstall/plan", () => s.Reinstall.GetPlan());
        app.MapPost("/api/reinstall/download/start", (ReinstallDownloadRequest req) =>
        {
            var (ok, result) = s.Reinstall.StartDownload(req.OptionId);
            return Results.Ok(result);
        });
        app.MapPost("/api/reinstall/iso/build/start", () =>
        {
            var (ok, result) = s.Reinstall.StartIsoBuild();
            return Results.Ok(result);
        });
        app.MapGet("/api/reinstall/job/{id:guid}", (Guid id) =>
        {
            var snapshot = s.Reinstall.GetJob(id);
            // An unknown or expired job id yields a JSON error body with status 404.
            return snapshot is null
                ? Results.Json(new { error = "任务不存在或已过期" }, statusCode: StatusCodes.Status404NotFound)
                : Results.Ok(snapshot);
        });
        app.MapPost("/api/reinstall/job/{id:guid}/cancel", (Guid id) =>
        {
            // Returns 200 either way, and the flag reports whether cancellation took place.
            return Results.Ok(new { cancelled = s.Reinstall.CancelJob(id) });
        });
        app.MapPost("/api/reinstall/upgrade/launch", (ReinstallLaunchRequest req) =>
        {
            var (ok, result) = s.Reinstall.LaunchUpgrade(req.Mode, req.DryRun);
            return Results.Ok(result);
        });
        app.MapPost("/api/reinstall/iso/eject", (ReinstallEjectRequest req) =>
        {
            var (ok, message) = s.Reinstall.EjectIso(req.IsoPath);
            // Unlike the start routes, this one puts the service's success flag in the response
            // body beside the message.
            return Results.Ok(new { ok, message });
        });
    }
}
