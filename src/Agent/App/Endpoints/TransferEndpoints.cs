/*
 * Exposes status and cancellation routes for transfer jobs held in AppServices.TransferJobs,
 * returning the job snapshot by id or a 404 with not_found when Get yields null.
 */
using System;
using Agent.App.Bootstrap;
using Agent.System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Agent.App.Endpoints;

public static class TransferEndpoints
{
    public static void MapTransferEndpoints(this WebApplication app, AppServices s)
    {
        app.MapGet("/api/transfer/job/{id:guid}", (Guid id) =>
        {
            var snap = s.TransferJobs.Get(id);
            return snap == null ? Results.NotFound(new { success = false, error = "not_found", message = "任务不存在或已清理" }) : Results.Ok(snap);
        });

        // Cancel's boolean is returned with status 200 whether or not a job was cancelled.
        app.MapDelete("/api/transfer/job/{id:guid}", (Guid id) =>
            Results.Ok(new { success = s.TransferJobs.Cancel(id) }));
    }
}
