/*
 * Maps endpoints for listing auto-start services, toggling them, and scanning, disabling or
 * undoing their revival mechanisms. The scan and disable handlers first look the service up in a
 * fresh auto-start listing by name, ignoring case, and pass the image path from that entry, so
 * both work only on services present in that list.
 */
using Agent.App.Bootstrap;
using Agent.App.Contracts;
using Agent.System;

namespace Agent.App.Endpoints;

/// <summary>服务可见 / 流氓服务（含: <c>app.MapServiceEndpoints(services)</c>）。</summary>
public static class ServiceEndpoints
{
    public static void MapServiceEndpoints(this WebApplication app, AppServices s)
    {
        app.MapGet("/api/services/auto", () => s.Services.ListAutoServices());
        app.MapPost("/api/services/toggle", (ServiceToggleRequest req)
            => Results.Ok(s.Services.SetServiceEnabled(req.Name, req.Enabled, req.Guard)));
        app.MapGet("/api/services/revival", (string name) =>
        {
            // An unknown name returns 404 with an error message and the revival scan is not run.
            var item = s.Services.ListAutoServices().FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                return Results.Json(new { error = "未找到该服务" }, statusCode: 404);
            }
            return Results.Ok(s.Revival.Scan(name, item.ImagePath));
        });
        app.MapPost("/api/services/revival/disable", (RevivalDisableRequest req) =>
        {
            var item = s.Services.ListAutoServices().FirstOrDefault(x => x.Name.Equals(req.Name, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                return Results.Json(new { ok = false, message = "未找到该服务" }, statusCode: 404);
            }
            // The third argument is always true here; the request carries no value for it.
            return Results.Ok(s.Revival.DisableWithGuard(req.Name, item.ImagePath, true));
        });
        app.MapPost("/api/services/revival/undo", () =>
        {
            // Undo takes no request body; the service's success flag and message are returned as
            // ok and message.
            var (ok, msg) = s.Revival.UndoAll();
            return Results.Ok(new { ok, message = msg });
        });
    }
}
