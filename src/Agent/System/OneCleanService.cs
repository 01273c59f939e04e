/*
 * Runs a tiered cleanup that moves system junk, and optionally application caches, into one backup
 * session that can be rolled back, and keeps a line-per-entry JSON operation log. Run picks
 * targets for the tier and derives allowed roots from them. It then opens a session on the store,
 * lets a cleanup service fill it, and optionally adds application-cache cleaning to the same
 * session. Finally it commits the session and only then purges expired sessions. Rollback hands a
 * session id back to the store, while the log's writer and clearer share one lock on the type
 * object.
 */
using Agent.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Agent.System;

/// <summary>
/// 一键清理的执行结果。
/// </summary>
public sealed record OneCleanResult(
    Guid SessionId,
    string Tier,
    long FreedBytes,
    long BackupBytes,
    IReadOnlyList<string> FreedLabels,
    int Skipped,
    int PreservedFiles,
    bool RecycleBinCleared,
    long RecycleBinBytes,
    string? Warning,
    DateTime FinishedAt);

/// <summary>
/// 一键清理：按清理等级把系统垃圾（及可选的软件缓存）移入可回退的备份区，
/// 一次调用 = 一次会话 = 一次回退。
/// </summary>
public sealed class OneCleanService
{
    /// <summary>
    /// Session store: Run opens, commits and purges sessions through it, and Rollback restores from
    /// it.
    /// </summary>
    private readonly BackupStore _store;
    private readonly Func<IReadOnlyList<CleanTarget>, CleanupService> _cleanupFactory;
    private readonly AppCacheService? _appCache;

    /// <param name="cleanupFactory">清理服务工厂（便于单测用假目标）；null = 默认 CleanupService。</param>
    /// <param name="appCache">软件缓存清理；null = 跳过（只清系统垃圾）。</param>
    public OneCleanService(BackupStore store, Func<IReadOnlyList<CleanTarget>, CleanupService>? cleanupFactory = null,
        AppCacheService? appCache = null)
    {
        _store = store;
        // The default factory builds a real CleanupService over the given targets; tests can
        // inject one over fake targets instead.
        _cleanupFactory = cleanupFactory ?? (targets => new CleanupService(targets));
        _appCache = appCache;
    }

    // ── 档位 → 清理目标 ──
    //   简易 = 临时文件 / 着色器缓存 / 缩略图 / 图标 / 应用崩溃转储；
    //   中度 = 简易 + 浏览器缓存 + 更新 / 日志缓存；
    //   深度 = 中度 + MSI 安装缓存、安装日志、蓝屏与内存转储。
    public static readonly IReadOnlyList<string> SimpleLabels = new[]
    {
        "用户临时文件", "系统临时文件", "DirectX着色器缓存", "NVIDIA着色器缓存", "NVIDIA GL着色器缓存",
        "AMD着色器缓存", "缩略图缓存", "图标缓存", "应用崩溃转储",
    };

    /// <summary>中度额外门类。</summary>
    public static readonly IReadOnlyList<string> MediumExtraLabels = new[]
    {
        "Windows更新缓存", "传递优化缓存", "错误报告(WER)", "系统日志", "IE/系统网络缓存",
    };

    /// <summary>深度额外门类。深度 = 中度 + 这些。</summary>
    public static readonly IReadOnlyList<string> DeepExtraLabels = new[]
    {
        "MSI安装缓存($PatchCache$)", "Windows安装日志(Panther)", "蓝屏小转储", "内存转储",
    };

    /// <summary>档位实际会清理的目标集合。</summary>
    public static IReadOnlyList<CleanTarget> TargetsForTier(CleanTier tier)
    {
        // Tiers are cumulative because they are compared with >=, so Deep also takes the Medium
        // and Simple labels. Only targets from DefaultTargets whose label matches are kept, so a
        // listed label with no matching default target cleans nothing.
        var labels = new HashSet<string>(SimpleLabels, StringComparer.OrdinalIgnoreCase);
        if (tier >= CleanTier.Medium) labels.UnionWith(MediumExtraLabels);
        if (tier >= CleanTier.Deep) labels.UnionWith(DeepExtraLabels);
        return CleanupService.DefaultTargets()
            .Where(t => labels.Contains(t.Label)
                        || (tier >= CleanTier.Medium && IsBrowserCacheLabel(t.Label)))
            .ToList();
    }

    /// <summary>浏览器缓存门类（Chrome/Edge 缓存 + 代码缓存）：中度/深度包含，简易不含。</summary>
    public static bool IsBrowserCacheLabel(string label)
        => label.StartsWith("Chrome缓存", StringComparison.OrdinalIgnoreCase)
           || label.StartsWith("Chrome代码缓存", StringComparison.OrdinalIgnoreCase)
           || label.StartsWith("Edge缓存", StringComparison.OrdinalIgnoreCase)
           || label.StartsWith("Edge代码缓存", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 单项标签是否落在某档位清理范围（含浏览器缓存）。空标签 → false。
    /// </summary>
    public static bool ItemInTier(CleanTier tier, string? label)
    {
        // This rebuilds the same label set as TargetsForTier, and the two must stay in step. For
        // example, "Edge缓存 Profile 1" returns true at Medium through the prefix check, but false
        // at Simple, where only exact case-insensitive matches count.
        if (string.IsNullOrWhiteSpace(label)) return false;
        if (tier >= CleanTier.Medium && IsBrowserCacheLabel(label)) return true;
        var labels = new HashSet<string>(SimpleLabels, StringComparer.OrdinalIgnoreCase);
        if (tier >= CleanTier.Medium) labels.UnionWith(MediumExtraLabels);
        if (tier >= CleanTier.Deep) labels.UnionWith(DeepExtraLabels);
        return labels.Contains(label);
    }

    /// <summary>
    /// An enum value outside the three known tiers falls back to its enum name.
    /// </summary>
    public static string TierName(CleanTier tier) => tier switch
    {
        CleanTier.Simple => "简易清理",
        CleanTier.Medium => "中度清理",
        CleanTier.Deep => "深度清理",
        _ => tier.ToString(),
    };

    /// <summary>
    /// 执行一键清理（同步，调用方在子线程跑）：备份式清理目标 → 登记回退清单 → 清理过期备份。
    /// 进度回报 (百分比, 当前项目)。
    /// </summary>
    public OneCleanResult Run(CleanTier tier, IProgress<(int Percent, string Item)>? progress = null, CancellationToken ct = default)
    {
        var tierName = TierName(tier);
        var targets = TargetsForTier(tier);
        // The roots must exist before BeginSession, because the session is created with them.
        var allowedRoots = BuildAllowedRoots(targets);

        progress?.Report((0, $"准备备份区（{tierName}）…"));
        var session = _store.BeginSession(tierName, allowedRoots);
        var freedLabels = new List<string>();
        long freed = 0, backup = 0;
        int skipped = 0, preserved = 0;
        string? warning = null;

        var cleanup = _cleanupFactory(targets);
        // 进度分段：系统垃圾 0–88%，软件缓存 88–96%，登记与清理过期备份 96–100%。
        ProgressMapper? sysProgress = progress == null ? null : new ProgressMapper(progress, 0, 88);
        // Passes true only for the Deep tier, and its 0–100 progress is squeezed into 0–88 by the
        // mapper.
        var sys = cleanup.Clean(tier == CleanTier.Deep, DeleteMode.Backup, session, sysProgress, ct);
        freed += sys.FreedBytes;
        skipped += sys.Skipped;
        freedLabels.AddRange(sys.FreedLabels);
        bool recycleCleared = sys.RecycleBinCleared;
        long recycleBytes = sys.RecycleBinBytes;

        // 软件缓存并入同一备份会话（可回退）。
        AppCacheCleanResult? appResult = null;
        if (_appCache != null)
        {
            progress?.Report((88, tier == CleanTier.Simple ? "清理过期软件缓存…" : "清理软件缓存…"));
            // Cancellation is not forwarded here, so once started this step runs to completion.
            // Only the Simple tier restricts it to stale files; the 30-day age applies at every tier.
            appResult = _appCache.Clean(paths: Array.Empty<string>(), onlyStale: tier == CleanTier.Simple, staleDays: AppCacheService.DefaultStaleDays,
                backup: session, ct: default);
            // Application-cache totals are added to the system totals, so the result reports one
            // combined figure per field.
            freed += appResult.FreedBytes;
            skipped += appResult.Skipped;
            preserved += appResult.PreservedFiles;
            freedLabels.AddRange(appResult.Labels);
            // A warning from the application-cache step is kept, but a busy-store warning from the
            // purge below replaces it.
            if (appResult.Warning != null) warning = appResult.Warning;
            progress?.Report((96, "软件缓存完成"));
        }

        progress?.Report((96, "登记回退清单…"));
        session.Commit(); // 必须在 PurgeExpired 前提交
        // Backup size is read back from the session list after the commit; if the session is not
        // listed, 0 is used.
        backup = _store.ListSessions().FirstOrDefault(s => s.Id == session.Id)?.BackupBytes ?? 0;

        // 过期会话在本次会话提交之后才清理，保证刚登记的会话不会被清掉。
        progress?.Report((98, "清理过期备份…"));
        // 备份区正被另一个任务占用时，不让已完成的一键清理因此失败。
        long purgedBytes = 0;
        // Only BackupBusyException is caught here; any other exception propagates even though the
        // session is already committed.
        try { purgedBytes = _store.PurgeExpired(BackupStore.RetentionDays, BackupStore.KeepLastSessions); }
        catch (BackupBusyException ex)
        {
            warning = "过期备份暂未清理（备份区正被另一个任务使用），不影响本次清理结果，可稍后重试。";
            AppLog.Warn("跳过过期备份清理：" + ex.Message);
        }

        progress?.Report((100, "完成"));
        var result = new OneCleanResult(session.Id, tierName, freed, backup, freedLabels, skipped, preserved,
            recycleCleared, recycleBytes, warning, DateTime.Now);
        // 1048576 bytes make one MB, so 5242880 purged bytes are logged as 5.0 MB.
        if (purgedBytes > 0) AppLog.Info($"一键清理：自动清除过期备份 {purgedBytes / 1048576.0:N1} MB");
        // The result was built with the current warning, so result.Warning is still null here
        // exactly when warning was null. The with-expression below therefore only attaches the
        // "nothing to clean" message.
        if (result.Warning == null && freed == 0)
            warning = "没有可清理的内容（系统很干净，或目标被占用）";
        if (warning != null && result.Warning == null)
            result = result with { Warning = warning };
        return result;
    }

    /// <summary>对指定会话执行回退（可查会话列表再选）。进度 (百分比, 项目)。</summary>
    public RollbackResult Rollback(Guid sessionId, IProgress<(int Percent, string Item)>? progress = null, CancellationToken ct = default)
    {
        // Cancellation is checked before the store rollback starts; once it has run, its result is
        // returned, so a caller never loses what was restored.
        ct.ThrowIfCancellationRequested();
        progress?.Report((10, "读取回退清单…"));
        // The store rollback receives no token, so cancellation cannot stop it once started.
        // Progress jumps straight from 10 to 100.
        var r = _store.Rollback(sessionId);
        // A partial message is shown when any entry failed or was skipped because of a conflict.
        progress?.Report((100, r.Failed > 0 || r.ConflictSkipped > 0 ? "回退完成（部分条目跳过）" : "回退完成"));
        return r;
    }

    /// <summary>目标所在目录 + 软件缓存根目录 = 备份会话允许的根目录。</summary>
    private static IReadOnlyList<string> BuildAllowedRoots(IReadOnlyList<CleanTarget> targets)
    {
        var roots = new List<string>();
        foreach (var t in targets)
        {
            try
            {
                // Each root is the parent of the target path, with trailing backslashes trimmed so
                // that equal directories dedupe. For example, a target of C:\Windows\Temp gives
                // the root C:\Windows. A path that throws is skipped by the empty catch.
                var dir = Path.GetDirectoryName(Path.GetFullPath(t.Path));
                if (!string.IsNullOrEmpty(dir)) roots.Add(dir.TrimEnd('\\'));
            }
            catch { }
        }
        // 软件缓存所在的根目录一并登记（回退时它们的文件也能还原）
        foreach (var (root, _) in AppCacheService.AllowedRoots()) roots.Add(root);
        // Duplicates are removed case-insensitively, matching Windows path comparison.
        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private sealed class ProgressMapper : IProgress<(int, string)>
    {
        private readonly IProgress<(int, string)> _inner;
        private readonly int _from, _to;
        public ProgressMapper(IProgress<(int, string)> inner, int from, int to)
        {
            _inner = inner; _from = from; _to = to;
        }
        public void Report((int, string) value)
            => _inner.Report((_from + (int)(value.Item1 / 100.0 * (_to - _from)), value.Item2));
    }
}

/// <summary>一条操作记录：时间 / 动作 / 详情 / 涉及字节量 / 是否可回退。</summary>
public sealed record OperationLogEntry(DateTime Time, string Kind, string Detail, long? SizeBytes, bool Reversible);

/// <summary>
/// 操作记录：把每一次动作按行 JSON 追加进本机应用数据目录下的 <c>operations.json</c>，
/// 读取时最新在前。
/// </summary>
public static class OperationLogService
{
    /// <summary>
    /// Lives under the per-user local application data folder.
    /// </summary>
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysOptimizer");

    /// <summary>日志文件的绝对路径（测试可改到临时目录）。</summary>
    public static string FilePath { get; set; } = Path.Combine(Dir, "operations.json");

    /// <summary>记一次动作（吞异常：记录失败绝不影响主流程）。sizeBytes：动作涉及的字节量，不适用则 null。recordHistory=false：只写程序日志，不进操作记录。</summary>
    public static void Log(string kind, string detail, long? sizeBytes = null, bool reversible = true, bool recordHistory = true)
    {
        // With recordHistory false the entry goes only to AppLog and the file is never touched.
        if (!recordHistory) { AppLog.Info($"{kind}：{detail}"); return; }
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var entry = new OperationLogEntry(DateTime.Now, kind, detail, sizeBytes, reversible);
            // Each entry is one JSON object on its own line, so the file as a whole is not a JSON
            // array.
            var line = JsonSerializer.Serialize(entry) + Environment.NewLine;
            // Writing locks on the type object, the same lock Clear takes, so an append and a
            // delete cannot interleave. Read takes no lock.
            lock (typeof(OperationLogService)) File.AppendAllText(FilePath, line);
        }
        catch { }
    }

    /// <summary>最近 N 条，最新在前（格式损坏的行静默跳过）。</summary>
    public static IReadOnlyList<OperationLogEntry> Read(int max = 100)
    {
        var list = new List<OperationLogEntry>();
        try
        {
            if (!File.Exists(FilePath)) return list;
            var lines = File.ReadAllLines(FilePath);
            // Only the last max lines are parsed, but blank or broken lines still count toward
            // max, so fewer entries may come back. With 250 lines and max 100, indexes 150–249 are
            // read. A max of 0 or less yields an empty list.
            for (int i = Math.Max(0, lines.Length - max); i < lines.Length; i++)
            {
                var line = lines[i];
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    var e = JsonSerializer.Deserialize<OperationLogEntry>(line);
                    if (e != null) list.Add(e);
                }
                catch { }
            }
            // Lines are read oldest first, so reversing puts the newest entry first.
            list.Reverse();
        }
        catch { }
        return list;
    }

    /// <summary>清空操作日志（仅删日志文件）；与写入共用同一把锁。返回是否执行成功。</summary>
    public static bool Clear()
    {
        try
        {
            lock (typeof(OperationLogService))
            {
                // A missing file still counts as success, so true is returned.
                if (File.Exists(FilePath)) File.Delete(FilePath);
            }
            return true;
        }
        catch { return false; }
    }
}
