/*
 * Maps the license routes. Status and reinstall advice come from s.License, and the runtime
 * snapshot and reset-guard status come from static helpers. An import route passes the posted text
 * to LicenseApi.Import, logs the outcome and returns it with fixed edition labels.
 */
using Agent.System;
using Agent.Security;
using Agent.App.Bootstrap;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;
using SysOptimizer.Licensing;

namespace Agent.App.Endpoints;

public static class LicenseEndpoints {
    public static void MapLicenseEndpoints(this WebApplication app, AppServices s) {
            app.MapGet("/api/license/status", () => s.License.Get());
            app.MapGet("/api/license/reinstall-advice", () => s.License.GetReinstallAdvice());
            app.MapGet("/api/license/state", () => Results.Ok(LicenseRuntime.Snapshot()));
            app.MapPost("/api/license/import", (LicenseImportRequest? req) => {
                // With no body, req?.Text passes null to Import. The HTTP status is 200 whatever
                // Import reports, and the outcome is carried in ok and code.
                var r = LicenseApi.Import(req?.Text);
                AppLog.Info($"导入软件授权：code={r.Code} state={r.State} {r.Message}");
                return Results.Ok(new { ok = r.Ok, code = r.Code, message = r.Message, state = r.State, quotaLeft = r.QuotaLeft, edition = "ENTERPRISE", display = "企业款" });
            });
            app.MapGet("/api/license/guard", () => Results.Ok(ResetGuard.Status()));
    }
}
