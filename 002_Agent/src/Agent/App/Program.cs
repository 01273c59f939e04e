using System.Diagnostics;
using Agent.App.Bootstrap;
using Agent.Security;
using SysOptimizer.Licensing;

namespace Agent.App;

/// <summary>
/// 启动：解析命令行 → 授权初始化 → 本机 Web 宿主（http://127.0.0.1:8787）。
/// </summary>
public sealed class Program
{
    public const string Url = "http://127.0.0.1:8787";

    public static int Main(string[] args)
    {
        var opts = CommandLineOptions.Parse(args);
        LicenseRuntime.Initialize();

        var app = BuildHost(opts);
        app.Run();
        return 0;
    }

    /// <summary>宿主：内容根为程序目录；中间件顺序：CSP → 遥测与错误兜底 → 本地守卫 → 只读守卫 → 静态文件 → 授权门闩。</summary>
    public static WebApplication BuildHost(CommandLineOptions opts)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory,
            WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot"),
        });
        builder.WebHost.UseUrls(Url);
        var app = builder.Build();
        app.UseContentSecurityPolicy();
        app.UseRequestTelemetryAndErrors();
        app.UseLocalOnlyGuard();
        app.UseReadOnlyGuard(opts.ReportOnly);
        app.UseStaticFiles();
        app.UseMiddleware<LicenseGateMiddleware>();
        return app;
    }
}
