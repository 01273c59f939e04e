/*
 * Exposes the feedback subsystem over HTTP through static FeedbackService members. Status reads up
 * to 500 stored entries to count them and find the latest submission. Submit normalizes the rating
 * and category before recording, and config sets the enabled flag and endpoint. Report, export,
 * upload and clear act on the stored entries.
 */
using Agent.System;
using Agent.Security;
using Agent.App.Contracts;
using Agent.App.Bootstrap;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;

namespace Agent.App.Endpoints;

public static class FeedbackEndpoints {
    public static void MapFeedbackEndpoints(this WebApplication app, AppServices s) {
            app.MapGet("/api/feedback/status", () => {
                var cfg = FeedbackService.GetConfig();
                var all = FeedbackService.Read(500);
                return Results.Ok(new {
                    enabled = cfg.Enabled,
                    configured = !string.IsNullOrWhiteSpace(cfg.Endpoint),
                    installIdShort = FeedbackService.InstallIdShort(),
                    count = all.Count,
                    categories = FeedbackService.Categories,
                    lastSubmitted = all.LastOrDefault(e => e.Kind=="feedback")?.At
                });
            });
            app.MapGet("/api/feedback/report", () => FeedbackService.BuildReport());
            app.MapGet("/api/feedback/export", () => FeedbackService.BuildPackage());
            app.MapPost("/api/feedback/submit", (FeedbackSubmitRequest req) => {
                // A rating of zero or less becomes 3, then the value is clamped to 1..5. So 0
                // gives 3, 9 gives 5, and 4 stays 4.
                var r = Math.Clamp(req.Rating <= 0 ? 3 : req.Rating, 1, 5);
                // A blank or whitespace category falls back to the fixed default category.
                FeedbackService.Feedback(string.IsNullOrWhiteSpace(req.Category) ? "其他" : req.Category, r, req.Text);
                // The response echoes the normalized rating, so the caller sees the value that was
                // recorded.
                return Results.Ok(new { ok = true, rating = r });
            });
            app.MapPost("/api/feedback/config", (FeedbackConfigRequest req) => {
                var cfg = FeedbackService.SetConfig(req.Enabled, req.Endpoint);
                return Results.Ok(new { ok = true, enabled = cfg.Enabled, configured = !string.IsNullOrWhiteSpace(cfg.Endpoint) });
            });
            app.MapPost("/api/feedback/upload", async () => { var r = await FeedbackService.UploadAsync(); return Results.Ok(r); });
            app.MapPost("/api/feedback/clear", () => Results.Ok(new { cleared = FeedbackService.Clear() }));
    }
}
