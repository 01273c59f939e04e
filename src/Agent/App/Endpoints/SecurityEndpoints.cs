/*
 * Maps small security endpoints that pass straight through to the operation-log,
 * administrator-check and autostart services and return their results as JSON.
 */
using Agent.App.Bootstrap;
using Agent.System;

namespace Agent.App.Endpoints;

/// <summary>安全审计 / 管理员提权 / 开机自启动（含: <c>app.MapSecurityEndpoints(services)</c> 于 Program.cs）。</summary>
public static class SecurityEndpoints
{
    public static void MapSecurityEndpoints(this WebApplication app, AppServices s)
    {
        // A missing max query value falls back to 100 entries.
        app.MapGet("/api/security/logs", (int? max = 100) => OperationLogService.Read(max ?? 100));
        app.MapPost("/api/security/logs/clear", () => Results.Ok(new { cleared = OperationLogService.Clear() }));
        app.MapGet("/api/security/admin", () => new { isAdmin = Agent.Security.AdminService.IsAdministrator() });
        app.MapGet("/api/security/autostart", () => new { enabled = AutostartService.IsEnabled() });
        app.MapPost("/api/security/autostart/toggle", () => Results.Ok(new { enabled = AutostartService.Toggle() }));
    }
}
