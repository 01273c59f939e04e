/*
 * Maps a root redirect to index.html, a health ping with the current time, system info from the
 * orchestrator, and a session route returning the current session token, process id, report-only
 * flag and version with fixed edition labels.
 */
using Agent.System;
using Agent.Security;
using Agent.App.Bootstrap;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;

namespace Agent.App.Endpoints;

public static class CoreEndpoints {
    public static void MapCoreEndpoints(this WebApplication app, AppServices s) {
            app.MapGet("/", () => Results.Redirect("/index.html"));
            app.MapGet("/api/health", () => Results.Ok(new { status = "ok", time = DateTimeOffset.Now }));
            app.MapGet("/api/info", () => s.Orchestrator.GetSystemInfo());
            app.MapGet("/api/session", () => Results.Ok(new { token = SessionToken.Current.Value, pid = Environment.ProcessId, reportOnly = s.Options.ReportOnly, version = AppInfo.Version, edition = "ENTERPRISE", display = "企业款" }));
    }
}
