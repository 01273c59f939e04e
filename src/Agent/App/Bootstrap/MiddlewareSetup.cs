/*
 * Adds four request middlewares to the web application and provides the path normalizer that
 * telemetry uses. The CSP step sets its header just before the response starts, when the content
 * type is known. The telemetry step wraps the rest of the pipeline, turns unmatched /api requests
 * and uncaught exceptions into JSON errors, and records each endpoint's outcome and time. The
 * local guard checks the Host on every request and, for writes, checks origin, fetch site and
 * session token in that order. The read-only guard, when enabled, rejects writes except feedback
 * submission.
 */
using Agent.Security;
using Agent.System;
using System.Diagnostics;
using System.Net.Http;

namespace Agent.App.Bootstrap;

/// <summary>
/// 中间件：内容安全策略（CSP）、请求遥测与错误兜底、本地请求守卫、只读守卫。
///
/// - <c>CspPolicy</c>：脚本/样式/连接限于同源，图片与字体另允许 data（图片还允许 blob）；
/// - <c>UseContentSecurityPolicy</c>：给尚未带该头的 HTML 响应加上 CSP。
/// </summary>
public static class MiddlewareSetup
{
    /// <summary>
    /// Inline styles are allowed but inline scripts are not; objects, base URLs and framing are
    /// blocked entirely.
    /// </summary>
    public const string CspPolicy =
        "default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; " +
        "img-src 'self' data: blob:; font-src 'self' data:; connect-src 'self'; " +
        "object-src 'none'; base-uri 'none'; frame-ancestors 'none'; form-action 'self'";

    public static void UseContentSecurityPolicy(this WebApplication app)
    {
        app.Use(async (ctx, next) =>
        {
            // Putting the check in OnStarting lets later handlers set the content type first. An
            // existing CSP header is left unchanged, and non-HTML responses get none.
            ctx.Response.OnStarting(() =>
            {
                var contentType = ctx.Response.ContentType;
                if (contentType is not null
                    && contentType.Contains("text/html", StringComparison.OrdinalIgnoreCase)
                    && !ctx.Response.Headers.ContainsKey("Content-Security-Policy"))
                    ctx.Response.Headers["Content-Security-Policy"] = CspPolicy;
                return Task.CompletedTask;
            });
            await next();
        });
    }

    /// <summary>
    /// 请求级遥测：可统计路径的调用结果与耗时写入 <see cref="FeedbackService"/>。
    /// 异常兜底：未匹配的 <c>/api</c> 请求回 404 JSON，未处理异常回 500 JSON（带 traceId）。
    /// </summary>
    public static void UseRequestTelemetryAndErrors(this WebApplication app)
    {
        app.Use(async (ctx, next) =>
        {
            // GUID 段归一化为 {id}，便于按端点聚合。
            var apiName = NormalizePath(ctx.Request.Path.Value ?? "");
            // Only trackable paths are timed; all other paths get no stopwatch and are never
            // tracked.
            var sw = FeedbackService.IsTrackablePath(apiName) ? Stopwatch.StartNew() : null;
            try
            {
                await next();
                // 路径未匹配任何 endpoint → 统一回 404 JSON（否则空 404，用户看到空白页）。
                if (ctx.Response.StatusCode == 404 && !ctx.Response.HasStarted &&
                    ctx.Request.Path.StartsWithSegments("/api"))
                {
                    ctx.Response.StatusCode = 404;
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    await ctx.Response.WriteAsJsonAsync(new { ok = false, code = "not_found",
                        message = "接口不存在：" + ctx.Request.Path,
                        traceId = Guid.NewGuid().ToString("n").Substring(0, 8) });
                }
                // Any status below 400 counts as success, so a 404 from the branch above is
                // tracked as a failure.
                if (sw is not null) FeedbackService.Track(apiName, ctx.Response.StatusCode < 400, sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                // 未捕获异常：记日志 + 回结构化 JSON，不泄漏堆栈。
                var traceId = Guid.NewGuid().ToString("n").Substring(0, 8);
                AppLog.Error($"未处理异常 traceId={traceId} {ctx.Request.Method} {ctx.Request.Path}", ex);
                FeedbackService.Error(apiName, ex.GetType().Name + ": " + ex.Message);
                if (sw is not null) FeedbackService.Track(apiName, false, sw.ElapsedMilliseconds);
                // Once the headers are sent, no status or body can be written, so the exception is
                // only logged and tracked and the request ends.
                if (ctx.Response.HasStarted) return;
                ctx.Response.StatusCode = 500;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                // The client receives the exception message; the stack trace goes only to the log.
                await ctx.Response.WriteAsJsonAsync(new { ok = false, code = "internal_error", message = "后台处理出错：" + ex.Message, traceId });
            }
        });
    }

    /// <summary>
    /// 请求守卫：
    /// ① Host 须经 <see cref="LocalRequestGuard.IsAllowedHost"/> 校验（防 DNS 重绑定），否则 403 并记一行日志。
    /// ② 写请求（非 GET/HEAD）必须满足：
    ///    a) Origin / Referer 经 <see cref="LocalRequestGuard.IsAllowedOrigin"/> 校验通过，否则 403；
    ///    b) <c>Sec-Fetch-Site</c> 不得为 <c>cross-site</c>，否则 403；
    ///    c) <c>X-Sys-Token</c> 匹配当前会话令牌（<see cref="SessionToken"/>），否则 401 + JSON 错误。
    /// </summary>
    public static void UseLocalOnlyGuard(this WebApplication app)
    {
        app.Use(async (ctx, next) =>
        {
            var host = ctx.Request.Headers.Host.ToString();
            // The Host check covers every method, GET included; a rejected request gets a 403 with
            // an empty body.
            if (!LocalRequestGuard.IsAllowedHost(host))
            {
                AppLog.Warn($"拒绝请求：非法 Host {host}");
                ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }

            // Only GET and HEAD skip the write checks; every other method, OPTIONS included, must
            // pass all three.
            if (!HttpMethods.IsGet(ctx.Request.Method) && !HttpMethods.IsHead(ctx.Request.Method))
            {
                var origin = ctx.Request.Headers.Origin.ToString();
                var referer = ctx.Request.Headers.Referer.ToString();
                if (!LocalRequestGuard.IsAllowedOrigin(origin, referer))
                {
                    AppLog.Warn($"拒绝跨站写请求：{ctx.Request.Method} {ctx.Request.Path} Origin={origin}");
                    ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }

                // Sec-Fetch-Site 由浏览器附带；标为 cross-site 的写请求直接拒绝。
                var sec = ctx.Request.Headers["Sec-Fetch-Site"].ToString();
                // A missing header reads as an empty string, so requests without Sec-Fetch-Site
                // pass this check.
                if (sec.Equals("cross-site", StringComparison.OrdinalIgnoreCase))
                {
                    AppLog.Warn($"拒绝跨站写请求（Sec-Fetch-Site=cross-site）：{ctx.Request.Path}");
                    ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }

                // 须出示会话令牌（UI 经 X-Sys-Token 携带）。
                var token = ctx.Request.Headers["X-Sys-Token"].ToString();
                // Unlike the two 403s, a token failure returns a JSON body that the UI can show.
                if (!SessionToken.Current.Verify(token))
                {
                    AppLog.Warn($"拒绝未带有效令牌的写请求：{ctx.Request.Method} {ctx.Request.Path}");
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    await ctx.Response.WriteAsJsonAsync(new
                    {
                        ok = false,
                        code = "unauthorized",
                        message = "缺少或无效的本地会话令牌，请刷新页面后重试",
                    });
                    return;
                }
            }
            await next();
        });
    }

    /// <summary>
    /// 只读报告模式：GET/HEAD 放行；除 <c>/api/feedback/submit</c> 外的写请求一律回 403 + 稳定 JSON 错误码 <c>read_only</c>。
    /// </summary>
    public static void UseReadOnlyGuard(this WebApplication app, bool readOnly)
    {
        app.Use(async (ctx, next) =>
        {
            // With readOnly false, this step only calls next.
            if (readOnly && !HttpMethods.IsGet(ctx.Request.Method) && !HttpMethods.IsHead(ctx.Request.Method))
            {
                var p = ctx.Request.Path.Value ?? "";
                // Only this exact path, ignoring case, is exempt; e.g. '/api/feedback/submit/' is
                // still rejected.
                if (!p.Equals("/api/feedback/submit", StringComparison.OrdinalIgnoreCase))
                {
                    AppLog.Warn("只读模式下拒绝写请求：" + ctx.Request.Method + " " + p);
                    ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    await ctx.Response.WriteAsJsonAsync(new { ok = false, code = "read_only",
                        message = "当前是只读报告模式，不会对这台电脑做任何修改。需要执行清理或优化时，请关闭后以普通模式重新打开。" });
                    return;
                }
            }
            await next();
        });
    }

    // --- 遥测路径归一化 ---

    // 任何可解析为 GUID 的路径段替换为 {id}，例如 /api/jobs/&lt;guid&gt; → /api/jobs/{id}。
    public static string NormalizePath(string path)
    {
        // Splitting on '/' keeps the leading empty segment, so joining restores the slashes
        // exactly. Any GUID form that TryParse accepts, including 32 digits without dashes, is
        // replaced.
        var segments = path.Split('/');
        for (var i = 0; i < segments.Length; i++)
        {
            if (Guid.TryParse(segments[i], out _)) segments[i] = "{id}";
        }
        return string.Join('/', segments);
    }
}
