using System.Diagnostics;
using Agent.App.Bootstrap;
using Agent.App.Endpoints;
using Agent.App.Reports;
using Agent.Security;
using SysOptimizer.Licensing;

namespace Agent.App;

/// <summary>
/// 启动：解析命令行 →（--elevate 提权重启）→ 授权初始化 → 无人值守报告模式（过门闩后）出报告退出 →
/// 本机 Web 宿主（http://127.0.0.1:8787）→ 托盘（Windows 版默认）或前台控制台（--console）。
/// </summary>
public sealed class Program
{
    public const string Url = "http://127.0.0.1:8787";

    [STAThread]
    public static int Main(string[] args)
    {
        var opts = CommandLineOptions.Parse(args);
        if (opts.Elevate && OperatingSystem.IsWindows() && !AdminService.IsAdministrator() && RelaunchElevated(args))
            return 0;

        LicenseRuntime.Initialize();
        // 无人值守（--report-out / --alert-out / --watch）与 /api/report/watch 同一道门闩：不放行就什么也不写。
        if (opts.Unattended && !LicenseRuntime.Allow("/api/report/watch", "GET"))
        {
            Console.Error.WriteLine(LicenseRuntime.Deny("/api/report/watch").message);
            return 1;
        }

        var services = new AppServices(opts);
        var composer = new HealthReportComposer(services.Orchestrator, services.Boot, services.Diag);
        // 无人值守：写完报告与告警即退出，不起 Web、托盘与浏览器。
        if (opts.Unattended) return ReportCli.TryRun(opts, composer) ? 0 : 1;

        var app = BuildHost(opts, services, composer);
        // 任务记录只在这里过期：每 10 分钟清掉完成超过 30 分钟的任务。
        using var expiry = new global::System.Threading.Timer(_ =>
        {
            services.CleanupJobs.Cleanup(); services.TransferJobs.Cleanup();
            services.OneCleanJobs.Cleanup(); services.SpaceJobs.Cleanup();
        }, null, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10));

        app.Start();
        AppLog.Info($"本机代理已启动：{Url}（只读={opts.ReportOnly}）");
        // 登录时由开机采样项拉起：量一次开机后的稳定耗时，然后照常服务。
        if (opts.BootSample) services.BootTrace.AutoMeasureOnce();
        if (!opts.NoOpen) OpenBrowser();
#if WINDOWS
        if (opts.Tray)
        {
            Application.Run(new TrayContext(() => services.ActiveJobCount, () =>
            {
                app.StopAsync().GetAwaiter().GetResult();
                Application.ExitThread();
            }));
            return 0;
        }
#endif
        app.WaitForShutdown();
        return 0;
    }

    /// <summary>宿主：内容根为程序目录；中间件顺序：CSP → 遥测与错误兜底 → 本地守卫 → 只读守卫 → 静态文件 → 授权门闩 → 接口。</summary>
    /// <param name="configureWebHost">换掉监听方式（测试用内存服务器）；其余与正式启动相同。</param>
    public static WebApplication BuildHost(CommandLineOptions opts, AppServices services, HealthReportComposer composer,
        Action<IWebHostBuilder>? configureWebHost = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory,
            WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot"),
        });
        builder.WebHost.UseUrls(Url);
        configureWebHost?.Invoke(builder.WebHost);
        var app = builder.Build();
        app.UseContentSecurityPolicy();
        app.UseRequestTelemetryAndErrors();
        app.UseLocalOnlyGuard();
        app.UseReadOnlyGuard(opts.ReportOnly);
        app.UseStaticFiles();
        app.UseMiddleware<LicenseGateMiddleware>();
        app.MapAllEndpoints(services, composer);
        return app;
    }

    /// <summary>以管理员身份（runas）带原参数重启自己；用户取消或失败时返回 false，按普通权限继续。</summary>
    private static bool RelaunchElevated(string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(Environment.ProcessPath ?? "SysOptimizer.exe",
                string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            { UseShellExecute = true, Verb = "runas" };
            return Process.Start(psi) is not null;
        }
        catch (Exception ex)
        {
            AppLog.Warn("提权重启未成功，按普通权限继续：" + ex.Message);
            return false;
        }
    }

    private static void OpenBrowser()
    {
        try { Process.Start(new ProcessStartInfo(Url) { UseShellExecute = true }); }
        catch (Exception ex) { AppLog.Warn("无法自动打开浏览器：" + ex.Message); }
    }
}
