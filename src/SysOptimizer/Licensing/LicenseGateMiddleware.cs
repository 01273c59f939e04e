/*
 * ASP.NET Core middleware that puts /api/ requests behind the license runtime. Any other path goes
 * straight to the next handler. A request that Allow refuses gets a 403 JSON body built from Deny
 * and the current runtime state. An allowed request is metered through Consume before the rest of
 * the pipeline runs.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;

namespace SysOptimizer.Licensing;

/// <summary>
/// 授权门闩：/api/ 请求按接口清单进 <see cref="LicenseRuntime.Allow"/> 判定，
/// 拒绝时返回 403 和原因码；放行后记一次用量再交给下游。
/// </summary>
public sealed class LicenseGateMiddleware
{
    private readonly RequestDelegate _next;

    public LicenseGateMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext ctx)
    {
        var path = ctx.Request.Path.Value ?? "";
        var method = ctx.Request.Method;
        // The prefix test ignores case, so /API/ paths are gated too.
        if (!path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
        {
            await _next(ctx);
            return;
        }
        if (!LicenseRuntime.Allow(path, method))
        {
            var (code, message) = LicenseRuntime.Deny(path);
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsJsonAsync(new
            {
                ok = false,
                error = code,
                riskHint = message,
                edition = "ENTERPRISE",
                editionName = "企业款",
                state = LicenseRuntime.State.ToString(),
                needTier = LicensePolicy.RequiredTier(path).ToString(),
                machineId = LicenseRuntime.MachineId,
                quotaLeft = LicenseRuntime.QuotaLeft == int.MaxValue ? -1 : LicenseRuntime.QuotaLeft,
                trialLeft = LicenseRuntime.L2TrialDaysLeft,
                nextActions = "请在「软件授权」面板复制机器码并联系厂商获取授权文件",
            });
            return;
        }
        // Usage is recorded before the downstream handler runs, so a request whose handler then
        // fails still counts.
        LicenseRuntime.Consume(path, method);
        await _next(ctx);
    }
}
