/*
 * Single entry point that wires every endpoint group onto the app. All groups share the same
 * AppServices instance, and only the report group also receives the HealthReportComposer. Call it
 * once, because each call maps every route pattern again.
 */
using Agent.System;
using Agent.App.Reports;
using Agent.App.Bootstrap;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;

namespace Agent.App.Endpoints;

public static class EndpointRegistration {
    public static void MapAllEndpoints(this WebApplication app, AppServices s, HealthReportComposer composer) {
            app.MapCoreEndpoints(s);
            app.MapReportEndpoints(composer, s);
            app.MapLicenseEndpoints(s);
            app.MapFleetEndpoints(s);
            app.MapCleanupEndpoints(s);
            app.MapOneCleanEndpoints(s);
            app.MapTransferEndpoints(s);
            app.MapMoveEndpoints(s);
            app.MapBoostEndpoints(s);
            app.MapDiagnoseEndpoints(s);
            app.MapBootEndpoints(s);
            app.MapFeedbackEndpoints(s);
            app.MapServiceEndpoints(s);
            app.MapReinstallEndpoints(s);
            app.MapBackupEndpoints(s);
            app.MapSpaceEndpoints(s);
            app.MapCacheEndpoints(s);
            app.MapSecurityEndpoints(s);
    }
}
