/*
 * Measures how space is used on a drive, lists what can be cleaned, carries out the cleaning
 * actions, and moves or restores the Windows paging-file setting. Analyze takes a shared static
 * lock, checks a ten-minute per-drive cache, and otherwise runs AnalyzeCore, which measures
 * folders and candidate items while pushing percent and phase text through ReportProgress into a
 * static snapshot and an optional subscriber. Run, MovePagefile and UndoPagefile are the write
 * side: Run clears the analysis cache first, then measures sizes before and after each deletion so
 * the reported freed amount comes from the disk itself. Deletions go through the recycle bin,
 * PowerShell or the registry, and failures are swallowed and reported in the result text.
 */
using System.Text.RegularExpressions;
using Agent.Security;
using Microsoft.Win32;

namespace Agent.System;

/// <summary>
/// 磁盘空间分析与安全清理。
/// 按盘统计空间占用，列出可清理项：可再生缓存、回收站、DrvPath 旧驱动安装包、升级残留、软件卸载残留，并支持迁移虚拟内存；
/// 原则是“能清就清，不碰用户数据”，能移入回收站的删除尽量走回收站（可恢复）。
/// </summary>
public sealed class DiskSpaceService
{
    /// <summary>
    /// Scanner and cleaner for regenerable caches; AnalyzeCore calls its Scan on every drive, and
    /// CleanSafe calls its Clean.
    /// </summary>
    private readonly CleanupService _cleanup;

    /// <summary>
    /// The parameterless constructor builds its own CleanupService; the other constructor lets a
    /// caller supply one.
    /// </summary>
    public DiskSpaceService() : this(new CleanupService()) { }

    public DiskSpaceService(CleanupService cleanup)
    {
        _cleanup = cleanup;
    }

    // ——— 分析进度（Analyze 是耗时操作，长分析需要把阶段进度吐给前端）———
    // 由 Analyze 内部用字段化的 ReportProgress 统一推送百分比 + 阶段描述，
    // progress 为空时只保存最新快照；GetProgress 可被后端轮询接口读到。
    private static int _progressPercent;
    private static string _progressPhase = "";
    // 进度锁。
    private static readonly object ProgressLock = new();

    /// <summary>在分析期间把当前子任务的进度接到订阅者（例如 SSE 回调）。</summary>
    internal static void AttachProgress(IProgress<(int percent, string phase)> progress, CancellationToken ct)
    {
        // The subscriber and token are swapped under the same lock that guards the snapshot, so
        // ThrowIfCanceled never sees a half-updated pair.
        lock (ProgressLock)
        {
            _progressSubscriber = progress;
            _activeToken = ct;
        }
    }

    /// <summary>分析结束时解绑订阅者，避免下一次分析残留回调。</summary>
    internal static void DetachProgress()
    {
        lock (ProgressLock)
        {
            _progressSubscriber = null;
            _activeToken = default;
        }
    }

    /// <summary>被其他分析方法周期性调用，当订阅的 token 被取消时立即退出。</summary>
    internal static void ThrowIfCanceled()
    {
        CancellationToken token;
        // The token is copied under the lock and checked outside it. After DetachProgress it is
        // the default token, which is never cancelled, so calls made outside an analysis never
        // throw.
        lock (ProgressLock) token = _activeToken;
        token.ThrowIfCancellationRequested();
    }

    // 当前分析订阅的进度通道（为空时表示没有正在进行的分析或没有外部订阅者）。
    private static IProgress<(int percent, string phase)>? _progressSubscriber;
    /// <summary>
    /// Set only between AttachProgress and DetachProgress inside Analyze; MeasureWithProgress and
    /// AnalyzeCore poll it through ThrowIfCanceled.
    /// </summary>
    private static CancellationToken _activeToken;

    public static (int percent, string phase) GetProgress()
    {
        // Returns the latest clamped percent and phase as one pair, read under the lock so the two
        // always belong to the same report.
        lock (ProgressLock) return (_progressPercent, _progressPhase);
    }

    private static void ReportProgress(int percent, string phase)
    {
        lock (ProgressLock)
        {
            // The value is clamped to 0..100, so 120 is stored as 100 and -5 as 0.
            _progressPercent = Math.Clamp(percent, 0, 100);
            _progressPhase = phase;
        }
        // With no subscriber attached, for example during a cache hit or between drives in
        // AnalyzeAll, the report only updates the snapshot read by GetProgress.
        var sub = _progressSubscriber;
        if (sub != null)
        {
            // An exception thrown by the subscriber is swallowed, so a broken progress channel
            // cannot abort the analysis.
            try { sub.Report((Math.Clamp(percent, 0, 100), phase)); } catch { }
        }
    }

    /// <summary>分析某个盘；null 表示系统盘（C:）。</summary>
    public SpaceAnalyzeResult Analyze(string? drive = null, CancellationToken ct = default,
        IProgress<(int percent, string phase)>? progress = null)
    {
        // A null, blank or malformed drive falls back to the system drive, so "d:\" and "D" share
        // one cache entry, "D:".
        var normalizedDrive = NormalizeDrive(drive) ?? GetSystemDrive();
        // AnalyzeLock is static, so analyses from every instance run one at a time. That matters
        // because the progress subscriber and token are static too.
        lock (AnalyzeLock)
        {
            // A result is reused while it is under CacheMinutes (10) old, measured from the moment
            // it was stored after the scan finished.
            if (_analyzeCache.TryGetValue(normalizedDrive, out var cached) &&
                (DateTime.Now - cached.stamp).TotalMinutes < CacheMinutes)
            {
                // The progress argument has not been attached at this point, so this message
                // reaches only the GetProgress snapshot.
                ReportProgress(100, $"命中缓存（{cached.stamp:HH:mm:ss} 分析结果），如需刷新请先执行一次清理动作或稍后再试");
                return cached.result;
            }
            try
            {
                AttachProgress(progress, ct);
                // If AnalyzeCore throws, including on cancellation, nothing is cached, and the
                // finally block still detaches the subscriber.
                var res = AnalyzeCore(normalizedDrive);
                _analyzeCache[normalizedDrive] = (res, DateTime.Now);
                return res;
            }
            finally
            {
                DetachProgress();
            }
        }
    }

    /// <summary>清空分析缓存（下次分析会重新扫描）。</summary>
    public static void InvalidateCache()
    {
        // Called by Run before every action so the next Analyze rescans and shows the real
        // post-cleanup sizes.
        lock (AnalyzeLock) _analyzeCache.Clear();
    }

    // ——— 进度引导与缓存 ———
    private const int CacheMinutes = 10;
    private static readonly object AnalyzeLock = new();
    /// <summary>
    /// Keyed case-insensitively by the normalized "X:" drive; each entry keeps its result together
    /// with the local time it was stored.
    /// </summary>
    private static readonly Dictionary<string, (SpaceAnalyzeResult result, DateTime stamp)> _analyzeCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>真正的分析体（每次会重新计算当时的可用空间与全部占用项）。</summary>
    private SpaceAnalyzeResult AnalyzeCore(string normalizedDrive)
    {
        // Only the system drive gets the fixed top-folder list, the cache item and the system-only
        // items below; other drives get their root subfolders, the recycle bin and the page file.
        var isSystem = string.Equals(normalizedDrive, GetSystemDrive(), StringComparison.OrdinalIgnoreCase);
        var root = normalizedDrive + "\\";

        // DriveInfo names end in a backslash ("C:\"), which is why root is built as
        // normalizedDrive plus "\".
        var di = DriveInfo.GetDrives().FirstOrDefault(d =>
            d.Name.Equals(root, StringComparison.OrdinalIgnoreCase) && d.IsReady);
        double totalGb = 0, freeGb = 0;
        // A drive that is missing or not ready leaves total and free at 0, so usedGb is also 0.
        if (di != null) { totalGb = RoundGb(di.TotalSize); freeGb = RoundGb(di.AvailableFreeSpace); }
        var usedGb = Math.Max(0, Math.Round(totalGb - freeGb, 1));

        // 顶层目录（≥0.1GB，按体积降序）。逐个顶层目录测量并推送进度，避免长时间无进度。
        var folders = new List<TopFolder>();
        // The system-drive list includes $RECYCLE.BIN and System Volume Information, which
        // RootTopFolders skips. Folders that do not exist measure as 0 and are then dropped by the
        // 0.1 GB floor.
        var tops = isSystem ? TopLevelFolders(root) : RootTopFolders(root);
        for (var ti = 0; ti < tops.Length; ti++)
        {
            ThrowIfCanceled();
            var (name, path) = tops[ti];
            // 顶层目录整体占 5–50% 进度区间，按目录平均分配。
            int pctFrom = 5 + ti * 45 / tops.Length;
            // Integer division splits 5..50 evenly. With the 9 system folders, folder 0 spans
            // 5..10, folder 1 spans 10..15, and folder 8 spans 45..50.
            int pctTo = 5 + (ti + 1) * 45 / tops.Length;
            double sz = RoundGb(MeasureWithProgress(path, pctFrom, pctTo, $"扫描 {normalizedDrive} 顶层目录 {(ti + 1)}/{tops.Length}（{name}）"));
            // RoundGb keeps two decimals, so a folder needs about 107 MB (0.1 × 2^30 bytes) to be
            // listed.
            if (sz >= 0.1) folders.Add(new TopFolder(name, path, sz));
        }
        // 顶层的系统文件（pagefile/hiberfil），单独列出（不属于任何 dirname）
        foreach (var f in new[] { "pagefile.sys", "swapfile.sys", "hiberfil.sys" })
        {
            var p = root + f;
            // Page, swap and hibernation files sit directly under the root, so neither top-folder
            // list includes them; they are added here as their own rows.
            if (global::System.IO.File.Exists(p))
            {
                double sz = RoundGb(new global::System.IO.FileInfo(p).Length);
                if (sz >= 0.1) folders.Add(new TopFolder(f + "（系统文件）", p, sz));
            }
        }
        // Sorted only after the system files are added, so they rank among the folders by size.
        folders = folders.OrderByDescending(f => f.SizeGb).ToList();

        // 可清理项
        var items = new List<SpaceItem>();

        // 系统盘可再生缓存（由清理服务扫描）
        ReportProgress(50, "分析可清理缓存项");
        // The scan runs for every drive, but its item is added only on the system drive. Its
        // TotalBytes is still passed into every result.
        var scan = _cleanup.Scan();
        if (isSystem)
        {
            // Lists each scanned entry as label plus size with one decimal, or a fixed placeholder
            // when the scan found nothing.
            var parts = scan.Items.Count == 0 ? "暂无" : string.Join("、", scan.Items.Select(i => $"{i.Label} {RoundGb(i.SizeBytes):0.#}GB"));
            items.Add(new SpaceItem("clean", $"可再生缓存（共 {scan.Items.Count} 项）", SpaceCategory.SafeClean,
                RoundGb(scan.TotalBytes), "clean",
                Detail: "临时/着色器/浏览器缓存等可再生内容，一键清理（移入回收站可恢复）：" + parts));
        }

        // 回收站
        ReportProgress(55, "测量回收站");
        // The recycle bin of the analysed drive is measured; Run("recyclebin", drive) empties it.
        double recycleGb = RoundGb(MeasureSize(root + "$RECYCLE.BIN"));
        // The recycle bin is measured on the analysed drive, matching Run("recyclebin", drive),
        // which empties that same drive.
        if (recycleGb >= 0.1)
            items.Add(new SpaceItem("recyclebin", "回收站", SpaceCategory.Confirm, recycleGb, "recyclebin",
                Detail: "清空后不可恢复；若被安全软件拦截，请手动清空（桌面回收站或火绒垃圾清理）"));

        // 虚拟内存页面文件 pagefile.sys
        ReportProgress(60, "检查虚拟内存占用");
        var (pagefileDrive, pagefileGb) = FindPagefile();
        // The page-file item appears in system-drive results wherever the file lives, and in
        // another drive's results only when FindPagefile located it on that drive. The comparison
        // uses the "X:" form on both sides.
        if (pagefileGb >= 0.1 && (isSystem || string.Equals(pagefileDrive, normalizedDrive.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
            items.Add(new SpaceItem("pagefile", "虚拟内存 pagefile.sys", SpaceCategory.Confirm, pagefileGb, "pagefile",
                Detail: $"位于 {pagefileDrive}。可迁移到空间充足的盘（自动备份+可回滚，重启后生效）"));

        if (isSystem)
        {
            // DrvPath 旧驱动安装包
            ReportProgress(63, "测量旧驱动安装包");
            // The DrvPath threshold is 0.3 GB. Windows.old and the upgrade folders below need 0.5
            // GB, the app-data items 0.2 GB.
            double drv = RoundGb(MeasureSize(root + "DrvPath"));
            if (drv >= 0.3) items.Add(new SpaceItem("drvpath", "DrvPath 旧驱动安装包", SpaceCategory.Confirm, drv, "drvpath",
                Detail: "旧显卡/芯片组/声卡驱动安装包，清理后可重新下载"));

            // Windows.old / $windows.~bt：旧系统与升级残留
            ReportProgress(67, "检查旧系统残留");
            // Measured only when the folder exists; the item key "windowsold" maps to
            // CleanWindowsOld in Run.
            if (Directory.Exists(root + "Windows.old"))
            {
                double wo = RoundGb(MeasureSize(root + "Windows.old"));
                if (wo >= 0.5) items.Add(new SpaceItem("windowsold", "Windows.old（旧系统残留）", SpaceCategory.Confirm, wo, "windowsold",
                    Detail: "升级系统后遗留的旧 Windows，确认新系统正常后可删除；需管理员权限，删除后不可恢复（也无法再回退到旧系统）"));
            }
            // Both upgrade folders share the key "winbt". Run removes $windows.~bt when it exists,
            // otherwise $windows.~ws, so clearing both takes two runs.
            foreach (var bt in new[] { "$windows.~bt", "$windows.~ws" })
            {
                if (Directory.Exists(root + bt))
                {
                    double sz = RoundGb(MeasureSize(root + bt));
                    if (sz >= 0.5) items.Add(new SpaceItem("winbt", bt + "（升级临时文件）", SpaceCategory.Confirm, sz, "winbt",
                        Detail: "Windows 升级过程产生的临时文件，升级完成后可安全删除；需管理员权限"));
                }
            }

            // 微信/QQ 个人数据体积（只引导在应用内清理，绝不直接删除个人文件）
            ReportProgress(66, "测量微信数据");
            // These items use the action "guide", which Run has no case for: they are only sized
            // and paired with in-app instructions, and nothing here deletes them.
            string ad = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            {
                double wx = RoundGb(MeasureSize(Path.Combine(ad, "Tencent", "xwechat")));
                if (wx >= 0.2) items.Add(new SpaceItem("wechat", "微信数据（含缓存）", SpaceCategory.Confirm, wx, "guide",
                    "打开微信：设置 → 存储空间 → 清理缓存；图片/视频可进聊天记录管理。", "属个人数据不手删，请在微信内官方清理"));

                // 黑盒工坊插件还原备份（Wwise 修改时自动创建，可累积数GB）：在应用内清理，安全软件拦截命令行删除
                ReportProgress(69, "测量黑盒工坊备份");
                {
                // Only the four backup subfolders named in HeyboxBackupSize are summed, not the
                // whole app folder.
                double bak = RoundGb(HeyboxBackupSize(Path.Combine(ad, ".heyboxwow")));
                if (bak >= 0.2) items.Add(new SpaceItem("heybox", "黑盒工坊插件还原备份", SpaceCategory.Confirm, bak, "guide",
                    "打开黑盒工坊 → 备份/还原管理，删除不再需要的旧还原点。", "该目录受安全软件保护，命令行删除会被拦截，请在应用内清理"));

                // 系统还原点/卷影副本：占用数GB
                if (Agent.Security.AdminService.IsAdministrator())
                {
                    ReportProgress(72, "检查系统还原点");
                    // Shadow storage is queried only when running as administrator; otherwise the
                    // item is skipped, not shown as zero.
                    double sr = RoundGb(ShadowStorageUsedBytes());
                    if (sr >= 0.3) items.Add(new SpaceItem("restorepoint", "系统还原点/卷影副本", SpaceCategory.Confirm, sr, "guide",
                        "系统保护设置中删除旧还原点（建议保留最新一个），删除后不可恢复。", "需管理员；删除还原点不可逆，请自行在系统设置中操作"));
                }
                }
            }
            // 不建议碰（系统/软件本体）
            var keep = new[] {
                ("Windows 系统目录", root + "Windows"),
                ("已安装软件 Program Files", root + "Program Files"),
                ("已安装软件 Program Files (x86)", root + "Program Files (x86)"),
                ("NVIDIA 驱动控制软件", root + @"ProgramData\NVIDIA Corporation"),
            };
            for (int ki = 0; ki < keep.Length; ki++)
            {
                // Progress steps by 4 per folder: 76, 80, 84, 88, then 92 for personal data.
                ReportProgress(76 + ki * 4, $"测量“不建议碰”目录 {(ki + 1)}/{keep.Length}（{keep[ki].Item1}）");
                double sz = RoundGb(MeasureSize(keep[ki].Item2));
                if (sz >= 0.5) items.Add(new SpaceItem("keep:" + keep[ki].Item1, keep[ki].Item1, SpaceCategory.DoNotTouch, sz,
                    Detail: "系统/软件本体，删除会导致系统或软件损坏，请勿操作"));
            }
            ReportProgress(92, "统计个人与应用数据");
            // Personal data is summed across the profile's fixed subfolders. It is listed as
            // DoNotTouch with a "keep:" key, which Run does not handle.
            double personal = RoundGb(PersonalDataSize());
            if (personal >= 0.5) items.Add(new SpaceItem("keep:personal", "个人与应用数据（桌面/文档/下载/AppData）", SpaceCategory.DoNotTouch, personal,
                Detail: "个人文件与软件配置，只能清理其中明确的缓存，请勿整目录删除"));

            // 软件卸载残留（注册表中无对应安装记录的目录）：检出后由用户确认
            ReportProgress(94, "检测软件卸载残留");
            // Candidates are sized here and again when CleanOrphans runs, so the set acted on can
            // differ from the one shown if sizes change in between.
            var (orphanBytes, orphanCount, orphanDetail) = FindOrphans();
            if (orphanCount > 0)
                items.Add(new SpaceItem("orphan", $"软件卸载残留（{orphanCount} 项）", SpaceCategory.Confirm, RoundGb(orphanBytes), "orphan",
                    Detail: "已卸载软件的残留目录（注册表中无对应安装记录），可整体移入回收站（可恢复）：" + orphanDetail));
        }

        // 虚拟内存建议目标盘（非系统盘中可用空间最大者）
        var suggest = SuggestPagefileTarget(DriveInfo.GetDrives()
            .Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
            .Select(d => (d.Name.TrimEnd('\\'), RoundGb(d.AvailableFreeSpace))).ToList(), GetSystemDrive());

        ReportProgress(100, "完成");
        // The suggestion is the non-system fixed drive with the most free space of at least 2 GB:
        // with C: 50, D: 120 and E: 1.5, it picks "D:". An empty string means no drive qualifies.
        return new SpaceAnalyzeResult(normalizedDrive, totalGb, usedGb, freeGb, folders, items, scan.TotalBytes, pagefileDrive, pagefileGb, suggest, AdminService.IsAdministrator());
    }

    /// <summary>全部本地固定盘的分析（按进度分阶段推送）。</summary>
    public IReadOnlyList<SpaceAnalyzeResult> AnalyzeAll(CancellationToken ct = default,
        IProgress<(int percent, string phase)>? progress = null)
    {
        // Drive names are trimmed to "X:" so each Analyze call hits the same cache key that a
        // single-drive call would.
        var drives = DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
            .Select(d => d.Name.TrimEnd('\\')).ToList();
        var results = new List<SpaceAnalyzeResult>();
        for (int i = 0; i < drives.Count; i++)
        {
            // Cancellation is checked between drives here; within a drive Analyze relies on the
            // attached token.
            ct.ThrowIfCancellationRequested();
            // With 3 drives this reports 0, 33 and 66 before each drive. Analyze then reports its
            // own 0..100 for that drive, so the shared percent rises and falls per drive.
            ReportProgress(i * 100 / Math.Max(1, drives.Count), $"开始分析盘 {i + 1}/{drives.Count}（{drives[i]}）");
            results.Add(Analyze(drives[i], ct, progress));
        }
        ReportProgress(100, "全部完成");
        return results;
    }

    /// <summary>执行一个安全清理动作，返回结果（释放量尽量测量真实落地结果）。</summary>
    public SpaceRunResult Run(string key, string? drive = null)
    {
        // The cache is cleared even for unknown keys, before any work is done.
        InvalidateCache();
        // Handles only the keys clean, recyclebin, drvpath, orphan, windowsold and winbt; any
        // other key, including "guide", "pagefile" and "keep:" items, returns a failed "unknown
        // operation" result.
        return key switch
        {
            "clean" => CleanSafe(),
            // The analysed drive's bin (the system drive's when no drive is given).
            "recyclebin" => ClearRecycleBin(NormalizeDrive(drive) ?? GetSystemDrive()),
            "drvpath" => CleanDrvPath(),
            "orphan" => CleanOrphans(),
            "windowsold" => CleanWindowsOld("windowsold", "Windows.old"),
            // Analyze lists $windows.~bt and $windows.~ws under this key: the one still there goes.
            "winbt" => CleanWindowsOld("winbt", Directory.Exists(GetSystemDrive() + "\\$windows.~bt") ? "$windows.~bt" : "$windows.~ws"),
            _ => new SpaceRunResult(key, false, "未知操作", 0, null)
        };
    }

    // ——— 虚拟内存页面文件迁移（含备份与可回滚）———

    /// <summary>把 pagefile.sys 迁移到目标盘（大小交由系统管理）。
    /// 写 PagingFiles 注册表：备份原值到 %LocalAppData%\SysOptimizer\pagefile_backup.txt，并生成可拷贝执行的回滚脚本。
    /// 重启后生效。</summary>
    public SpaceRunResult MovePagefile(string targetDrive)
    {
        // Example: " d:\ " becomes "d" after trimming, so targetRoot is "d:\". A null target
        // becomes "" and is rejected just below.
        var drive = (targetDrive ?? "").Trim().TrimEnd('\\', ':');
        if (drive.Length == 0) return new SpaceRunResult("pagefile", false, "目标盘无效", 0, null);
        // Only the first character is used as the drive letter.
        var targetRoot = drive.Substring(0, 1) + ":\\";
        if (!Directory.Exists(targetRoot)) return new SpaceRunResult("pagefile", false, "目标盘 " + drive + ": 不存在", 0, null);

        var di = DriveInfo.GetDrives().FirstOrDefault(x => x.IsReady && x.Name.Equals(targetRoot, StringComparison.OrdinalIgnoreCase));
        if (di == null) return new SpaceRunResult("pagefile", false, "目标盘 " + drive + ": 不可读", 0, null);
        double targetFreeGb = RoundGb(di.AvailableFreeSpace);
        // The free-space check uses the rounded GB value, so 1.995 GB rounds to 2.0 and passes.
        if (targetFreeGb < 2) return new SpaceRunResult("pagefile", false, "目标盘 " + drive + ": 剩余空间不足 2GB", 0, null);
        // The system drive is compared without its colon, so "C" matches "C:".
        if (drive.Equals(GetSystemDrive().TrimEnd(':'), StringComparison.OrdinalIgnoreCase))
            return new SpaceRunResult("pagefile", false, "目标盘不能是系统盘本身", 0, null);

        const string key = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
        // Opened writable; a null key, or a missing or empty PagingFiles value, ends the method
        // before the write below, which is why k can be dereferenced there.
        using var k = Registry.LocalMachine.OpenSubKey(key, true);
        var orig = k?.GetValue("PagingFiles") as string[];
        if (orig == null || orig.Length == 0) return new SpaceRunResult("pagefile", false, "读取当前虚拟内存设置失败", 0, null);

        var cfgDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysOptimizer");
        Directory.CreateDirectory(cfgDir);
        // The original value is backed up before the registry is written, so UndoPagefile and the
        // script can restore it even if the write below fails. A backup from an earlier move that
        // was not undone holds the original and is kept.
        var bak = Path.Combine(cfgDir, "pagefile_backup.txt");
        // The backup and the rollback script are written together, so they always hold the same
        // original value.
        if (!File.Exists(bak))
        {
            // The original MULTI_SZ entries are stored one per line, so UndoPagefile can read them
            // back with ReadAllLines as an array.
            AtomicFile.WriteAllLines(bak, orig, global::System.Text.Encoding.UTF8);
            // 回滚脚本以带 BOM 的 UTF-8 写入（记事本双击可读，含中文路径不乱码）
            AtomicFile.WriteAllText(Path.Combine(cfgDir, "rollback_pagefile.ps1"), BuildRollbackScript(orig), new global::System.Text.UTF8Encoding(true));
        }

        // 写入新值：<盘>:\pagefile.sys 0 0（用 MULTI_SZ 列表，配合注册表编辑器兼容格式）
        k!.SetValue("PagingFiles", new[] { targetRoot + "pagefile.sys 0 0" }, RegistryValueKind.MultiString);
        // 大小交由系统管理，这里只迁移路径。
        return new SpaceRunResult("pagefile", true, "虚拟内存已迁移到 " + drive + ":（重启后生效；原设置已备份，可在前端一键撤销或运行回滚脚本）",
            FindPagefile().gb, null, NeedsRestart: true);
    }

    /// <summary>恢复原先的虚拟内存设置（来自备份文件）。</summary>
    public SpaceRunResult UndoPagefile()
    {
        // Uses the same folder and file name as MovePagefile; without that backup there is nothing
        // to restore.
        var cfgDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysOptimizer");
        var bak = Path.Combine(cfgDir, "pagefile_backup.txt");
        if (!File.Exists(bak)) return new SpaceRunResult("pagefile", false, "未找到原设置备份，无法撤销", 0, null);
        var vals = File.ReadAllLines(bak);
        if (vals.Length == 0) return new SpaceRunResult("pagefile", false, "备份为空，无法撤销", 0, null);
        const string key = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
        using var k = Registry.LocalMachine.OpenSubKey(key, true);
        if (k == null) return new SpaceRunResult("pagefile", false, "无法写入注册表（需要管理员权限）", 0, null);
        // Writes the saved lines back exactly as read, as a multi-string value.
        k.SetValue("PagingFiles", vals, RegistryValueKind.MultiString);
        File.Delete(bak);   // the next move backs up the setting it replaces
        return new SpaceRunResult("pagefile", true, "已恢复原虚拟内存设置（重启后生效）", 0, null, NeedsRestart: true);
    }

    // ——— 具体动作 ———

    private SpaceRunResult CleanSafe()
    {
        // The recycle bin is measured before and after the cleanup to tell whether the freed space
        // only moved into it.
        string systemRoot = GetSystemDrive() + "\\";
        long binBefore = MeasureSize(systemRoot + "$RECYCLE.BIN");
        CleanupResult r;
        {
            // This scan is used only to tell "nothing to clean" apart from "cleanup was blocked".
            var scan = _cleanup.Scan();
            r = _cleanup.Clean(false, true);
            long binAfter = MeasureSize(systemRoot + "$RECYCLE.BIN");
            string? detail = null;
            // If the scan found bytes but Clean freed none, deletion is reported as blocked.
            // Otherwise a bin growth above 1 MB means the content was moved rather than removed.
            if (scan.TotalBytes > 0 && r.FreedBytes <= 0)
                detail = "删除未生效，可能被安全软件拦截。若文件仍在，请在火绒中放行或应用内清理后重试。";
            else if (binAfter > binBefore + 1024 * 1024)
                detail = "内容已移入回收站（可恢复），清空回收站后才真正释放空间。";
            // Success is always true here; failures appear only in the detail text.
            return new SpaceRunResult("clean", true, $"已清理 {RoundGb(r.FreedBytes):0.##} GB；回收站 {RoundGb(binBefore):0.##} → {RoundGb(binAfter):0.##} GB", RoundGb(r.FreedBytes), detail);
        }
    }

    private SpaceRunResult ClearRecycleBin(string drive)
    {
        // 用 PowerShell 走系统 API 清空回收站（避免残留）
        string driveRoot = drive + "\\";
        // Example: bin 2 GB before and 0.5 GB after gives freed 1.5 GB and success, with the
        // "still has content" hint because 0.5 GB is above 1 MB.
        long measured = MeasureSize(driveRoot + "$RECYCLE.BIN");
        // An empty or missing bin counts as success with zero freed, and PowerShell is not
        // started.
        if (measured <= 0) return new SpaceRunResult("recyclebin", true, "回收站已空", 0, null);
        // The PowerShell output is ignored; the result rests entirely on the size measured
        // afterwards.
        RunPowerShell($"Clear-RecycleBin -DriveLetter {drive} -Force -ErrorAction SilentlyContinue");
        long now = MeasureSize(driveRoot + "$RECYCLE.BIN");
        long freed = measured - now;
        string? detail = now > 1024 * 1024 ? "回收站仍有内容，清空可能被安全软件拦截。请手动清空：桌面回收站 → 清空回收站，或火绒 → 垃圾清理。" : null;
        return new SpaceRunResult("recyclebin", freed > 0, $"回收站 {RoundGb(measured):0.##} → {RoundGb(now):0.##} GB", RoundGb(freed), detail);
    }

    private SpaceRunResult CleanDrvPath()
    {
        string systemRoot = GetSystemDrive() + "\\";
        string drv = systemRoot + "DrvPath";
        // A missing DrvPath is a success with nothing freed.
        if (!Directory.Exists(drv)) return new SpaceRunResult("drvpath", true, "DrvPath 目录不存在，无需清理", 0, null);
        long before = MeasureSize(drv);
        long binBefore = MeasureSize(systemRoot + "$RECYCLE.BIN");
        // Moves each direct child to the recycle bin but keeps DrvPath itself.
        DeleteContents(drv, toBin: true);
        long after = MeasureSize(drv);
        long binAfter = MeasureSize(systemRoot + "$RECYCLE.BIN");
        // Freed counts what left DrvPath, even though it now sits in the recycle bin. The detail
        // uses the same 1 MB bin-growth test as CleanSafe.
        long freed = before - after;
        string? d = freed <= 0 ? "删除未生效，可能被安全软件拦截；请在应用内或放行后重试。" : (binAfter > binBefore + 1024 * 1024 ? "内容已移入回收站（可恢复），清空回收站后才真正释放空间。" : null);
        return new SpaceRunResult("drvpath", freed > 0, $"DrvPath {RoundGb(before):0.##} → {RoundGb(after):0.##} GB", RoundGb(freed), d);
    }

    /// <summary>清理 Windows 升级/旧系统残留目录（Windows.old 或 $windows.~bt/~ws）。
    /// 直接递归删除（这些残留是纯系统目录，确认新系统正常后删除即可；删除后无法回退旧系统）。需要管理员权限。</summary>
    private SpaceRunResult CleanWindowsOld(string key, string dirName)
    {
        string root = GetSystemDrive() + "\\";
        string target = root + dirName;
        // A missing folder is reported as success, so a repeated run does not fail.
        if (!Directory.Exists(target)) return new SpaceRunResult(key, true, dirName + " 不存在，无需清理", 0, null);
        // Checked before any measuring or deleting, so a non-admin run changes nothing.
        if (!AdminService.IsAdministrator())
            return new SpaceRunResult(key, false, "清理 " + dirName + " 需要管理员权限：请右键 SysOptimizer.exe → 以管理员身份运行后重试", 0, null);
        // 先重置属性（防止只读/隐藏/系统属性阻止删除），再强删；有残留文件被系统服务占用时可能删不干净，给出剩余大小。
        long before = MeasureSize(target);
        // The path goes inside a PowerShell single-quoted string, where a quote is written twice:
        // C:\it's becomes 'C:\it''s'.
        string esc = target.Replace("'", "''");
        // Attributes are reset first so read-only, hidden or system flags do not block
        // Remove-Item. Errors are silenced, so leftover files only show up in the size measured
        // afterwards.
        RunPowerShell("$p='" + esc + "'; Get-ChildItem -LiteralPath $p -Recurse -Force -ErrorAction SilentlyContinue | ForEach-Object { try { $_.Attributes='Normal' } catch {} }; Remove-Item -LiteralPath $p -Recurse -Force -ErrorAction SilentlyContinue");
        // A folder that is gone counts as 0 bytes remaining.
        long after = Directory.Exists(target) ? MeasureSize(target) : 0;
        long freedBytes = before - after;
        // The residue hint appears only when more than 100 MB remain.
        string? residue = after > 100L * 1024 * 1024 ? "仍有残留未删除（多为被占用或权限受限）。可用系统自带方式：设置 → 系统 → 存储 → 临时文件 → 勾选“以前的 Windows 安装”后删除。" : null;
        return new SpaceRunResult(key, freedBytes > 0, $"{dirName} {RoundGb(before):0.##} → {RoundGb(after):0.##} GB", RoundGb(freedBytes), residue);
    }

    /// <summary>规范化盘符为 “X:”（大写）；null 表示系统盘。无效返回 null。</summary>
    public static string? NormalizeDrive(string? drive)
    {
        // Blank input means "use the system drive" to callers, which is why it returns null
        // instead of an error.
        if (string.IsNullOrWhiteSpace(drive)) return null;
        // Trailing backslashes and colons are removed before one colon is added back, so "c:\" and
        // "c" both become "c:".
        var d = drive.Trim().TrimEnd('\\', ':') + ":";
        // Anything not exactly one character before the colon is rejected: "ab" becomes "ab:"
        // (length 3) and ":" becomes ":" (length 1), both null.
        if (d.Length != 2 || d[1] != ':') return null;
        return d.ToUpperInvariant();
    }

    /// <summary>任意盘根下的一级目录（排除系统保护目录）。</summary>
    private static (string Name, string Path)[] RootTopFolders(string root)
    {
        var list = new List<(string, string)>();
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(root))
            {
                var name = Path.GetFileName(dir.TrimEnd('\\'));
                // Folders whose names start with '$' (recycle bin, upgrade folders), System Volume
                // Information and Recovery are skipped on non-system drives.
                if (name.StartsWith('$')) continue;
                if (name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.Equals("Recovery", StringComparison.OrdinalIgnoreCase)) continue;
                list.Add((name, dir));
            }
        }
        catch { }
        // An enumeration failure returns whatever was collected so far, possibly nothing.
        return list.ToArray();
    }

    /// <summary>软件卸载残留：注册表（HKLM/HKCU 的 Uninstall 键）中没有 InstallLocation 对应的
    /// Program Files / Program Files (x86) / %LocalAppData%\Programs 一级目录。
    /// 只保留 ≥30MB 且体积最大的 8 项。这是保守启发式：可能误报，结果以「待确认」形式给出，
    /// 被占用或受安全软件拦截的不会被删。</summary>
    private static (long bytes, int count, string detail) FindOrphans()
    {
        // Only candidates of at least 30 MB are kept, and the largest 8 are shown. CleanOrphans
        // recomputes candidates with the same 30 MB floor and the same cap of 8.
        var cands = FindOrphanCandidates()
            .Select(d => (Path: d, Size: MeasureSize(d)))
            .Where(x => x.Size >= 30L * 1024 * 1024)
            .OrderByDescending(x => x.Size)
            .Take(8)
            .ToList();
        // An empty detail string goes with a zero count, and AnalyzeCore adds no item when the
        // count is 0.
        if (cands.Count == 0) return (0, 0, "");
        long total = cands.Sum(x => x.Size);
        // Detail shows each folder name with one-decimal GB, joined by a full-width semicolon.
        var detail = string.Join("；", cands.Select(x => $"{Path.GetFileName(x.Path.TrimEnd('\\'))} {RoundGb(x.Size):0.#}GB"));
        return (total, cands.Count, detail);
    }

    /// <summary>孤儿目录候选（尚未测量大小的裸目录），不测量大小，方便单测。</summary>
    internal static IReadOnlyList<string> FindOrphanCandidates()
    {
        // Install locations are read once and reused for every folder checked below.
        var installed = GetInstalledLocations();
        // The two Program Files roots are fixed C: paths and are not taken from GetSystemDrive;
        // the third root is the user's LocalAppData Programs folder.
        string[] roots =
        {
            @"C:\Program Files",
            @"C:\Program Files (x86)",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs")
        };
        var candidates = new List<string>();
        foreach (var root in roots)
        {
            if (!Directory.Exists(root)) continue;
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(root))
                {
                    // Only direct children of each root are checked; nested folders are never
                    // candidates on their own.
                    if (IsOrphanCandidate(dir, installed))
                        candidates.Add(dir);
                }
            }
            catch { }
        }
        // Returns unsized paths; FindOrphans and CleanOrphans apply the 30 MB floor and the top-8
        // cut themselves.
        return candidates;
    }

    // 系统组件、公共运行库与安全软件等目录，永不视为卸载残留。
    private static readonly string[] OrphanExcludeNames =
    {
        "Common Files", "Windows NT", "Internet Explorer", "Windows Defender", "Windows Mail", "Windows Media Player",
        "Reference Assemblies", "WindowsApps", "Package Management", "InstallShield Installation Information",
        "Uninstall Information", "Microsoft.NET", "Microsoft Visual Studio", "dotnet", "NVIDIA Corporation", "Realtek",
        "Microsoft", "Windows Photo Viewer", "Windows Portable Devices", "Windows Sidebar", "WindowsPowerShell",
        "Windows Kits", "Microsoft Shared", "Common7", "Microsoft Office", "Java", "Google", "Adobe",
        "Microsoft SQL Server", "Microsoft Analysis Services", "Huorong", "火绒", "360", "360safe", "Qihu", "奇安信",
        "SafeDog", "Kaspersky", "Norton", "McAfee", "ESET", "Bitdefender", "Avast", "AVG", "AntiCheatExpert",
        "Tencent", "ByteDance"
    };

    /// <summary>目录是否为「无任何已安装软件对应」的孤儿候选；纯函数，便于测试。</summary>
    public static bool IsOrphanCandidate(string dirFullPath, IReadOnlyCollection<string> installedLocations)
    {
        // A null path becomes "" and returns false; trailing backslashes are removed so they do
        // not affect the comparisons below.
        var dir = (dirFullPath ?? "").TrimEnd('\\');
        // A folder that does not exist is never a candidate.
        if (dir.Length == 0 || !Directory.Exists(dir)) return false;
        var name = Path.GetFileName(dir);
        if (string.IsNullOrWhiteSpace(name)) return false;

        // Matched by exact folder name, case-insensitively, not by prefix.
        if (OrphanExcludeNames.Contains(name, StringComparer.OrdinalIgnoreCase)) return false;

        foreach (var loc in installedLocations)
        {
            var l = (loc ?? "").TrimEnd('\\');
            if (l.Length == 0) continue;
            // A folder is kept when it equals an install location, contains one, or lies inside
            // one. The added backslash stops "Foo" from matching "FooBar".
            if (string.Equals(dir, l, StringComparison.OrdinalIgnoreCase)) return false;
            // Example: dir C:\Program Files\Foo with location C:\Program Files\Foo\bin is kept,
            // because the location lies inside it.
            if (l.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase)) return false;
            // The reverse case: location C:\Program Files\Foo protects C:\Program Files\Foo\Data.
            // A location equal to a whole root would protect every folder under it.
            if (dir.StartsWith(l + "\\", StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }

    /// <summary>所有已安装程序登记的安装目录（注册表 Uninstall 键），用以判定「孤儿目录」。
    /// 只枚举不猜测，大小写不敏感去重；单键读失败时跳过，不影响整体结果。</summary>
    private static IReadOnlyList<string> GetInstalledLocations()
    {
        var list = new List<string>();
        (RegistryHive hive, string sub)[] specs =
        {
            (RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")
        };
        foreach ((RegistryHive hive, string sub) in specs)
        {
            try
            {
                // The 64-bit registry view is used for all three keys; the WOW6432Node path is
                // listed explicitly for the 32-bit entries.
                using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var root = baseKey.OpenSubKey(sub);
                if (root == null) continue;
                foreach (var key in root.GetSubKeyNames())
                {
                    try
                    {
                        using var k = root.OpenSubKey(key);
                        if (k == null) continue;
                        // Only non-blank locations that exist on disk are kept, normalized with
                        // GetFullPath and stripped of trailing backslashes to match
                        // IsOrphanCandidate's comparison.
                        var location = k.GetValue("InstallLocation") as string;
                        if (!string.IsNullOrWhiteSpace(location) && Directory.Exists(location))
                            list.Add(Path.GetFullPath(location).TrimEnd('\\'));
                    }
                    catch { }
                }
            }
            catch { }
        }
        // Duplicates from several uninstall entries are removed case-insensitively.
        return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>清理软件卸载残留目录（逐个移入回收站，可恢复）。候选只来自 FindOrphanCandidates。</summary>
    private SpaceRunResult CleanOrphans()
    {
        // The same filter as FindOrphans, recomputed now, so what gets moved is whatever qualifies
        // at run time.
        var cands = FindOrphanCandidates()
            .Select(d => (Path: d, Size: MeasureSize(d)))
            .Where(x => x.Size >= 30L * 1024 * 1024)
            .OrderByDescending(x => x.Size)
            .Take(8)
            .Select(x => x.Path)
            .ToList();
        // No candidates is success with nothing freed.
        if (cands.Count == 0) return new SpaceRunResult("orphan", true, "未发现卸载残留", 0, null);
        long freedTotal = 0;
        int moved = 0;
        foreach (var c in cands)
        {
            long before = MeasureSize(c);
            // A failed move is ignored; the size check that follows decides whether it counts.
            try { SafeDelete.MoveToRecycleBin(c); } catch { }
            // A folder that is gone counts as fully moved. A partly moved folder still adds its
            // reduction to freedTotal and counts as moved.
            long after = Directory.Exists(c) ? MeasureSize(c) : 0;
            long freed = before - after;
            if (freed > 0) { freedTotal += freed; moved++; }
        }
        // The hint appears when fewer folders shrank than were found.
        string? residue = moved < cands.Count ? $"共发现 {cands.Count} 项，实际移动 {moved} 项；被占用的目录可能被安全软件拦截，请手动处理。" : null;
        return new SpaceRunResult("orphan", moved > 0, $"已将 {moved} 项卸载残留移入回收站（共 {RoundGb(freedTotal):0.##} GB，清空回收站后真正释放）",
            RoundGb(freedTotal), residue);
    }

    // ——— 大小测量 ———

    public static long MeasureSize(string path)
    {
        // Returns 0 for blank, missing or unreadable paths instead of throwing, so callers can add
        // sizes without checks.
        if (string.IsNullOrWhiteSpace(path)) return 0;
        if (global::System.IO.File.Exists(path))
        {
            try { return new global::System.IO.FileInfo(path).Length; } catch { return 0; }
        }
        if (!Directory.Exists(path)) return 0;
        long size = 0;
        try
        {
            // Reparse points are skipped, so junctions and symbolic links are not followed and
            // their targets are not counted twice. Inaccessible folders are skipped instead of
            // stopping the walk.
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            foreach (var f in Directory.EnumerateFiles(path, "*", options))
            {
                // A file that vanishes or cannot be read adds nothing.
                try { size += new FileInfo(f).Length; } catch { }
            }
        }
        catch { }
        // If enumeration itself fails partway, the sum collected so far is returned.
        return size;
    }

    /// <summary>对顶层目录（直接子目录为大块）做带进度的大小测量：先枚举直接子目录，
    /// 每算完一个就把进度推进 [pctFrom..pctTo)，同时仍然汇总文件体积，确保最终数值正确。
    /// 顶层文件直接计入；子目录逐个取用 MeasureSize 递归统计。</summary>
    private static long MeasureWithProgress(string path, int pctFrom, int pctTo, string label)
    {
        // The label is reported at pctFrom before anything is read, so a folder with no subfolders
        // still shows one progress step.
        ReportProgress(pctFrom, label);
        try
        {
            // Subfolders are sorted case-insensitively so their progress order is stable between
            // runs.
            var subDirs = Directory.EnumerateDirectories(path).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
            long total = 0;
            // 顶层直接文件（极少，仍先计入，避免漏算）
            foreach (var f in Directory.EnumerateFiles(path))
            {
                try { total += new global::System.IO.FileInfo(f).Length; } catch { }
            }
            // The early return skips the loop when only files sit directly in the folder.
            if (subDirs.Count == 0) return total;
            for (int i = 0; i < subDirs.Count; i++)
            {
                ThrowIfCanceled();
                // Example: range 5..10 with 3 subfolders reports 5, 6 and 8 (5 + 5·i/3). pctTo
                // itself is left to the next top folder.
                int p = pctFrom + (int)((long)(pctTo - pctFrom) * i / subDirs.Count);
                ReportProgress(p, label + " · " + Path.GetFileName(subDirs[i]) + $"（{i + 1}/{subDirs.Count}）");
                total += MeasureSize(subDirs[i]);
            }
            return total;
        }
        catch
        {
            // If listing fails, for example because the folder is missing, the plain recursive
            // measure is used; it returns 0 for a missing path.
            return MeasureSize(path);
        }
    }

    // ——— 删除（内容移入回收站，可恢复）———

    private static void DeleteContents(string dir, bool toBin)
    {
        try
        {
            // Only direct entries are handled; each subfolder is moved or deleted as a whole, and
            // dir itself stays.
            foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
            {
                // Attributes are cleared first so read-only entries do not block removal. Failures
                // there and in the removal are swallowed per entry, so one locked entry does not
                // stop the rest.
                try { global::System.IO.File.SetAttributes(entry, FileAttributes.Normal); } catch { }
                try
                {
                    if (toBin) SafeDelete.MoveToRecycleBin(entry);
                    else if (Directory.Exists(entry)) Directory.Delete(entry, true);
                    else global::System.IO.File.Delete(entry);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>当前账户的个人数据与应用数据总大小（只读统计，不删）：桌面/文档/下载/图片/视频/AppData。</summary>
    private static long PersonalDataSize()
    {
        // Sizes are read from the current user's profile only, never other accounts.
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        long sum = 0;
        // A subfolder that does not exist adds 0 through MeasureSize.
        foreach (var d in new[] { "Desktop", "Documents", "Downloads", "Pictures", "Videos", @"AppData\Local", @"AppData\Roaming", @"AppData\LocalLow" })
            sum += MeasureSize(Path.Combine(home, d));
        return sum;
    }

    /// <summary>黑盒工坊插件"备份/还原"目录体积：%AppData%\.heyboxwow 下的 restore、restore_backup、share_restore、wtf_backups
    /// 等（Wwise 修改时自动生成，可累积数GB）。这些是应用自身产生的可清理缓存，应在黑盒工坊应用内删除
    /// （命令行直接删会被安全软件拦截），这里只统计体积并引导。</summary>
    private static long HeyboxBackupSize(string heybox)
    {
        long sum = 0;
        // Only these four subfolders are summed; anything else in the app folder is ignored.
        foreach (var d in new[] { "restore", "restore_backup", "share_restore", "wtf_backups" })
            sum += MeasureSize(Path.Combine(heybox, d));
        return sum;
    }

    /// <summary>系统还原点/卷影副本已用体积（可累积数GB）。
    /// 用 vssadmin 查询 shadowstorage 已用，失败返回 0；需管理员权限。</summary>
    private static long ShadowStorageUsedBytes()
    {
        try
        {
            // RunPowerShell returns null on failure, which the blank check below treats as 0.
            string outp = RunPowerShell("vssadmin list shadowstorage");
            if (string.IsNullOrWhiteSpace(outp)) return 0;
            // 取输出中第一个“X GB / X MB”形式的数值
            foreach (var line in outp.Split('\n'))
            {
                // The first line holding a number followed by GB or MB decides the result; later
                // lines are not read.
                var m = Regex.Match(line, @"([\d.]+)\s*(GB|MB)", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    // Parsed with the invariant culture because the number uses '.' as its decimal
                    // point.
                    double v = double.Parse(m.Groups[1].Value, global::System.Globalization.CultureInfo.InvariantCulture);
                    // Binary multipliers: "3.5 GB" becomes 3.5 × 2^30 = 3,758,096,384 bytes, and
                    // "512 MB" becomes 536,870,912.
                    return m.Groups[2].Value.Equals("GB", StringComparison.OrdinalIgnoreCase) ? (long)(v * 1024 * 1024 * 1024) : (long)(v * 1024 * 1024);
                }
            }
        }
        catch { }
        return 0;
    }

    private static (string drive, double gb) FindPagefile()
    {
        // 常见配置：pagefile.sys 位于某盘根目录。优先扫所有盘的根找，找不到再读注册表。
        try
        {
            // The first ready fixed drive, in DriveInfo order, with a non-empty pagefile.sys in
            // its root wins.
            foreach (var d in DriveInfo.GetDrives().Where(x => x.IsReady && x.DriveType == DriveType.Fixed))
            {
                string pf = d.Name + "pagefile.sys";
                if (global::System.IO.File.Exists(pf))
                {
                    long bytes = new global::System.IO.FileInfo(pf).Length;
                    if (bytes > 0) return (d.Name.TrimEnd('\\'), RoundGb(bytes));
                }
            }
            // 如果注册表里指明了 <盘>:\pagefile.sys
            var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management");
            try
            {
                // Fallback: the first PagingFiles entry, such as "D:\pagefile.sys 0 0", gives "D:"
                // from its first two characters, and is used only if that file exists.
                var vals = k?.GetValue("PagingFiles") as string[];
                if (vals != null && vals.Length > 0 && vals[0].Contains(':'))
                {
                    string dv = vals[0].Substring(0, 2);
                    string path = dv + @"\pagefile.sys";
                    if (global::System.IO.File.Exists(path)) return (dv, RoundGb(new global::System.IO.FileInfo(path).Length));
                }
            }
            finally { (k as IDisposable)?.Dispose(); }
        }
        catch { }
        // ("", 0) means no page file was found; AnalyzeCore then adds no item because 0 is below
        // 0.1.
        return ("", 0);
    }

    /// <summary>推荐迁移target：非系统盘、可用空间 ≥ 2GB 且可用空间最大的盘。</summary>
    public static string SuggestPagefileTarget(IReadOnlyList<(string drive, double gb)> drives, string systemDrive)
        => drives.Where(d => !d.drive.Equals(systemDrive, StringComparison.OrdinalIgnoreCase) && d.gb >= 2)
           .OrderByDescending(d => d.gb).Select(d => d.drive).FirstOrDefault() ?? "";

    private static string BuildRollbackScript(string[] orig)
    {
        var sb = new global::System.Text.StringBuilder();
        sb.AppendLine("# SysOptimizer 虚拟内存回滚脚本（由软件自动生成）");
        sb.AppendLine("$ErrorActionPreference = 'Stop'");
        sb.AppendLine("$vals = @(");
        // Each original entry is quoted for PowerShell, with any single quote doubled.
        foreach (var v in orig) sb.AppendLine("  '" + v.Replace("'", "''") + "'");
        sb.AppendLine(")");
        // The entries are written back as a multi-string; with ErrorActionPreference set to Stop,
        // a failed write stops the script before the success message.
        sb.AppendLine("Set-ItemProperty -Path 'HKLM:\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management' -Name 'PagingFiles' -Value $vals -Type MultiString");
        sb.AppendLine("Write-Output '已恢复原虚拟内存设置，重启后生效。'");
        return sb.ToString();
    }

    // ——— 顶层目录清单 ———
    private static (string Name, string Path)[] TopLevelFolders(string root) => new[]
    {
        ("Windows 系统", root + @"Windows"),
        ("用户数据", root + @"Users"),
        ("回收站", root + @"$RECYCLE.BIN"),
        ("Program Files", root + @"Program Files"),
        ("Program Files (x86)", root + @"Program Files (x86)"),
        ("ProgramData", root + @"ProgramData"),
        ("DrvPath 驱动安装包", root + @"DrvPath"),
        ("Boot", root + @"Boot"),
        ("系统卷信息", root + @"System Volume Information")
    };

    /// <summary>
    /// Example: a system directory of C:\Windows\system32 gives the root "C:\", trimmed to "C:".
    /// </summary>
    private static string GetSystemDrive()
        => Path.GetPathRoot(Environment.SystemDirectory)!.TrimEnd('\\');

    /// <summary>
    /// Divides by 2^30 and keeps two decimals: 1,610,612,736 bytes gives 1.5.
    /// </summary>
    private static double RoundGb(double bytes) => Math.Round(bytes / 1073741824d, 2);

    private static string RunPowerShell(string script)
    {
        try
        {
            // The script is sent as base64 of UTF-16LE text, the form -EncodedCommand expects, so
            // quotes and non-ASCII paths need no command-line escaping.
            var enc = Convert.ToBase64String(global::System.Text.Encoding.Unicode.GetBytes(script));
            var psi = new global::System.Diagnostics.ProcessStartInfo("powershell.exe")
            {
                Arguments = "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + enc,
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
                StandardOutputEncoding = global::System.Text.Encoding.UTF8, StandardErrorEncoding = global::System.Text.Encoding.UTF8
            };
            using var p = global::System.Diagnostics.Process.Start(psi)!;
            var errBuilder = new global::System.Text.StringBuilder();
            // Standard error is drained on a background event so a full error pipe cannot stall
            // the child while standard output is read.
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) errBuilder.AppendLine(e.Data); };
            p.BeginErrorReadLine();
            // ReadToEnd returns only when the process closes its output; the 60-second wait and
            // kill then cover a process that lingers after that. Any exception makes the method
            // return null.
            string o = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(60000)) { try { p.Kill(); } catch { } }
            return o;
        }
        catch { return null!; }
    }
}
