/*
 * Maps boot-time routes on the web app, each forwarding to one boot service in AppServices. They
 * cover durations, the last boot, enabling the log, the trace, per-phase timings, sampler control,
 * post-login load and diagnosis.
 */
using System;
using System.Threading.Tasks;
using Agent.App.Bootstrap;
using Agent.System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Agent.App.Endpoints;

public static class BootEndpoints
{
    public static void MapBootEndpoints(this WebApplication app, AppServices s)
    {
        // 开机耗时 / 开机诊断
        app.MapGet("/api/boot/durations", (int max = 20) => s.Boot.GetBootDurations(max));
        app.MapGet("/api/boot/last", () => s.Boot.GetLastBoot());
        app.MapPost("/api/boot/enable-log", () => Results.Ok(new { ok = s.Boot.EnsureLogEnabled() }));
        app.MapGet("/api/boot/trace", () => s.BootTrace.GetTrace());
        app.MapPost("/api/boot/trace/measure", () => Results.Ok(new { succeeded = s.BootTrace.TriggerMeasure() }));
        // max is clamped to 1..20 before the call, so max=0 asks for 1 phase and max=50 asks for
        // 20; the work runs through Task.Run.
        app.MapGet("/api/boot/phases", async (int max = 5) =>
            await Task.Run(() => s.Boot.GetBootPhases(Math.Clamp(max, 1, 20))));
        app.MapGet("/api/boot/sampler", () => s.BootSampler.GetStatus());
        app.MapPost("/api/boot/sampler/enable", () =>
        {
            // Enable and disable log their outcome whether or not they succeed, and return the
            // sampler status read after the change, so the client sees the new state without a
            // second request.
            var ok = s.BootSampler.Enable();
            OperationLogService.Log("开机测量",
                ok ? "已开启开机自启静默采样" : "开启开机自启采样失败", 0L);
            return Results.Ok(new { ok, status = s.BootSampler.GetStatus() });
        });
        app.MapPost("/api/boot/sampler/disable", () =>
        {
            var ok = s.BootSampler.Disable();
            OperationLogService.Log("开机测量",
                ok ? "已关闭开机自启静默采样" : "关闭开机自启采样失败", 0L);
            return Results.Ok(new { ok, status = s.BootSampler.GetStatus() });
        });
        app.MapGet("/api/boot/postload", async () =>
            await Task.Run(() => s.PostLoad.Analyze()));    // 登录后哪一项在吃资源
        app.MapGet("/api/boot/diagnose", () => s.BootDiag.Diagnose());
        app.MapPost("/api/boot/restore", () => s.BootDiag.RestoreBootTracing()); // 恢复开机跟踪设置
    }
}
