/*
 * Holds one long-lived instance of each service that the API handlers share, and connects the
 * background job queues to the work they run. Field initializers run before the constructor body,
 * so the constructor can pass Boot, Boost, BackupStore and AppCache into the services that depend
 * on them. Cleanup, one-click and disk-space jobs reach their queues as delegates. Each delegate
 * times the work, records metrics and writes operation and application logs before it returns a
 * result. CommandLineOptions reads the raw arguments once into read-only flags and values.
 */
using Agent.Core;
using Agent.System;
using SysOptimizer.Licensing;
using Agent.Security;
using System.Diagnostics;
using System.Net.Http;

namespace Agent.App.Bootstrap;

/// <summary>所有 API 共用的有状态服务实例。</summary>
public sealed class AppServices
{
    public CommandLineOptions Options { get; }
    public AgentOrchestrator Orchestrator { get; } = new(new SystemInfoService());
    public CleanupService Cleanup { get; } = new();
    public SoftwareMover Mover { get; } = new();
    public BoostService Boost { get; } = new();
    public DiagnosisService Diag { get; } = new(new SystemInfoService());
    public OneClickOptimizer OneClick { get; } = new();
    public BootDurationService Boot { get; } = new();
    public ReinstallService Reinstall { get; } = new(new SystemInfoService());
    public BackupService Backup { get; } = new();
    public DiskSpaceService Space { get; } = new();
    public SnapshotService Snapshots { get; } = new();
    public AppCacheService AppCache { get; } = new();
    public LicenseService License { get; } = new();
    public InstallerPackageService Packages { get; } = new();
    public StorageHealthService Storage { get; } = new();
    /// <summary>
    /// Health gets its own BootDurationService instance, not the one exposed as Boot.
    /// </summary>
    public HealthService Health { get; } = new(new SystemInfoService(), new BootDurationService());
    public BootTraceService BootTrace { get; }
    public BootSamplerService BootSampler { get; }
    public BootPostLoadService PostLoad { get; }
    public BootDiagnosisService BootDiag { get; }
    public ServiceManagerService Services { get; } = new();
    public RevivalGuardService Revival { get; } = new();
    public CleanupJobQueue CleanupJobs { get; }
    public BackupStore BackupStore { get; } = new();
    public TransferJobQueue TransferJobs { get; } = new();
    public OneCleanService OneClean { get; }
    public OneCleanJobQueue OneCleanJobs { get; }
    public SpaceJobQueue SpaceJobs { get; }

    /// <summary>正在运行的后台作业数。</summary>
    public int ActiveJobCount => CleanupJobs.ActiveCount + TransferJobs.ActiveCount + OneCleanJobs.ActiveCount + SpaceJobs.ActiveCount;

    public AppServices(CommandLineOptions options)
    {
        Options = options;
        BootTrace = new(Boot);
        // BootSampler has to be built after BootTrace, which it receives; Boot is already set by
        // its initializer.
        BootSampler = new(BootTrace);
        PostLoad = new(Boot);
        BootDiag = new(Boost, Boot, new SystemInfoService());
        CleanupJobs = new(RunCleanupJob);
        OneClean = new(BackupStore, null, AppCache);
        OneCleanJobs = new(RunOneCleanJob);
        // Each disk-space job uses a new DiskSpaceService to analyze either every drive or one
        // drive, then tries to save a snapshot. A failed snapshot is only logged, so the job still
        // returns the analysis.
        SpaceJobs = new((all, drive, ct, progress) =>
        {
            IReadOnlyList<SpaceAnalyzeResult> r;
            var d = new DiskSpaceService();
            if (all) r = d.AnalyzeAll(ct, progress);
            else r = new[] { d.Analyze(drive, ct, progress) };
            try { Snapshots.Capture(r); } catch (Exception ex) { AppLog.Error("自动保存空间快照失败", ex); }
            return r;
        });
    }

    /// <summary>
    /// Returns object so the queue can carry either result. A Scan returns the scan result and any
    /// other kind cleans; only cleaning uses includeRb and toBin.
    /// </summary>
    private object RunCleanupJob(CleanupJobKind kind, bool includeRb, bool toBin,
        CancellationToken ct, IProgress<(int pct, string desc)> progress)
    {
        if (kind == CleanupJobKind.Scan)
        {
            var sw = Stopwatch.StartNew();
            var r = Cleanup.Scan(progress, ct);
            sw.Stop(); FeedbackService.Metric("cleanup.scan.ms", sw.ElapsedMilliseconds, "ms");
            return r;
        }
        var cleanSw = Stopwatch.StartNew();
        var result = Cleanup.Clean(includeRb, toBin, progress, ct);
        cleanSw.Stop(); FeedbackService.Metric("cleanup.run.ms", cleanSw.ElapsedMilliseconds, "ms");
        // Bytes are shown as MB, e.g. 52,428,800 freed bytes gives 52428800 / 1048576 = 50.0. The
        // bracketed note follows toBin, and the skipped count is added only when it is above zero.
        OperationLogService.Log("清理", $"系统盘瘦身：释放 {result.FreedBytes / (1024.0 * 1024):N1} MB（{(toBin ? "移入回收站，可恢复" : "彻底删除")}），清空回收站={result.RecycleBinCleared}" + (result.Skipped > 0 ? $"，跳过 {result.Skipped} 项（被占用/无权限）" : ""), result.FreedBytes, toBin);
        AppLog.Info($"清理完成：释放 {result.FreedBytes / (1024.0 * 1024):N1} MB，跳过 {result.Skipped} 项");
        // A clean that frees nothing is reported as an error under the cleanup endpoint name
        // instead of as a freed-bytes metric.
        if (result.FreedBytes > 0) FeedbackService.Metric("freed.bytes", result.FreedBytes, "B");
        else FeedbackService.Error("/api/cleanup/run", "清理释放 0 字节（可能全部被占用或无可清理项）");
        return result;
    }

    /// <summary>
    /// Clean runs the given tier and any other kind rolls back a session. The tier name is part of
    /// the timing metric key, so each tier is timed separately.
    /// </summary>
    private object RunOneCleanJob(OneCleanJobKind kind, CleanTier tier, Guid? sessionId,
        CancellationToken ct, IProgress<(int pct, string desc)> progress)
    {
        if (kind == OneCleanJobKind.Clean)
        {
            var sw = Stopwatch.StartNew();
            var r = OneClean.Run(tier, progress, ct);
            sw.Stop(); FeedbackService.Metric("oneclean.run.ms:" + OneCleanService.TierName(tier), sw.ElapsedMilliseconds, "ms");
            OperationLogService.Log("清理", $"一键{OneCleanService.TierName(tier)}：移出 {r.FreedBytes / (1024.0 * 1024):N1} MB（已备份，可回退，会话 {r.SessionId:N}）" + (r.RecycleBinCleared ? $"，清空回收站 {r.RecycleBinBytes / (1024.0 * 1024):N1} MB（不可恢复）" : "") + (r.Skipped > 0 ? $"，跳过 {r.Skipped} 项（被占用/无权限）" : ""), r.FreedBytes, true);
            AppLog.Info($"一键{OneCleanService.TierName(tier)}完成：移出 {r.FreedBytes / (1024.0 * 1024):N1} MB，会话 {r.SessionId:N}，跳过 {r.Skipped} 项");
            if (r.FreedBytes > 0) FeedbackService.Metric("freed.bytes", r.FreedBytes, "B");
            else FeedbackService.Error("/api/oneclean/start", "一键清理移出 0 字节（可能系统很干净或目标全部被占用）");
            return r;
        }
        var rollbackSw = Stopwatch.StartNew();
        // A rollback with no session id throws before any work starts, so the job ends with that
        // exception instead of a result.
        var rollbackResult = OneClean.Rollback(sessionId ?? throw new ArgumentException("缺少 sessionId"), progress, ct);
        rollbackSw.Stop(); FeedbackService.Metric("oneclean.rollback.ms", rollbackSw.ElapsedMilliseconds, "ms"); FeedbackService.Metric("oneclean.rollback.count", 1, "次");
        OperationLogService.Log("清理", $"一键回退（会话 {sessionId:N}）：还原 {rollbackResult.RestoredEntries} 项 / {rollbackResult.RestoredBytes / (1024.0 * 1024):N1} MB" + (rollbackResult.ConflictSkipped > 0 ? $"，{rollbackResult.ConflictSkipped} 项因原位置已有新文件跳过（不覆盖新数据）" : "") + (rollbackResult.Failed > 0 ? $"，{rollbackResult.Failed} 项失败" : ""), rollbackResult.RestoredBytes, true);
        AppLog.Info($"一键回退完成：还原 {rollbackResult.RestoredEntries} 项，冲突跳过 {rollbackResult.ConflictSkipped}，失败 {rollbackResult.Failed}");
        return rollbackResult;
    }
}

/// <summary>
/// 命令行选项（纯函数）。
///
/// - 无人值守：<c>--report-out</c>、<c>--alert-out</c>、<c>--watch</c> 任一出现即为无人值守
/// - 其它：<c>--report-only</c>、<c>--boot-sample</c>、<c>--elevate</c>、<c>--console</c>、<c>--tray</c>、<c>--no-open</c>
/// - 取值参数：<c>--machine-name PC-03</c>、<c>--history-dir D:\hist</c>
/// </summary>
public sealed class CommandLineOptions
{
    private readonly string[] _args;
    private CommandLineOptions(string[] args, string startDirectory)
    {
        _args = args;
        StartDirectory = startDirectory;
        // A value option takes the argument that follows its name; an empty default means the
        // option was not given.
        ReportOut = ArgOr("--report-out", "");
        AlertOut = ArgOr("--alert-out", "");
        Watch = Contains("--watch");
        // A non-blank report or alert path, or --watch, makes the run unattended; e.g.
        // '--report-out r.html' gives ReportOut 'r.html' and Unattended true.
        Unattended = !string.IsNullOrWhiteSpace(ReportOut) || Watch || !string.IsNullOrWhiteSpace(AlertOut);
        ReportOnly = Contains("--report-only");
        BootSample = Contains("--boot-sample");
        Elevate = Contains("--elevate");
        Console = Contains("--console");
        // Tray is on unless --console is given without --tray.
        Tray = Contains("--tray") || !Console;
        // --no-open   不自动拉起浏览器
        NoOpen = Contains("--no-open");
        MachineName = ArgOr("--machine-name", Environment.MachineName);
        HistoryDir = ArgOr("--history-dir", "");
    }

    public string StartDirectory { get; }
    public string ReportOut { get; }
    public string AlertOut { get; }
    /// <summary>是否给出了 --watch。</summary>
    public bool Watch { get; }
    public bool Unattended { get; }
    /// <summary>是否给出了 --report-only。</summary>
    public bool ReportOnly { get; }
    /// <summary>是否给出了 --boot-sample。</summary>
    public bool BootSample { get; }
    public bool Elevate { get; }
    public bool Console { get; }
    public bool Tray { get; }
    /// <summary>不自动拉起浏览器。</summary>
    public bool NoOpen { get; }
    public string MachineName { get; }
    /// <summary>历史文件夹；未给出时为空。</summary>
    public string HistoryDir { get; }

    public static CommandLineOptions Parse(string[] args)
        => new(args, Directory.GetCurrentDirectory());

    /// <summary>
    /// Flag names match exactly and case-sensitively, at any position.
    /// </summary>
    public bool Contains(string name) => _args.Any(a => string.Equals(a, name, StringComparison.Ordinal));

    /// <summary>
    /// Value names match case-insensitively, unlike Contains, and the first match wins. The loop
    /// stops before the last argument, so a name given last yields def. Whatever follows the name
    /// becomes its value, even another option: '--report-out --watch' gives '--watch'.
    /// </summary>
    public string ArgOr(string name, string def)
    {
        for (var i = 0; i < _args.Length - 1; i++)
            if (string.Equals(_args[i], name, StringComparison.OrdinalIgnoreCase))
                return _args[i + 1];
        return def;
    }
}
