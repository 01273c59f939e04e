/*
 * Moves an installed application's folder off the system drive and leaves a symbolic link at the
 * old path, so programs still find their files there. Candidates come only from registry uninstall
 * entries. Advise classifies each one by its path, by the services whose image files sit inside it
 * and by its MSI flag. MoveApp scans, copies, verifies, renames the original aside, creates the
 * link, records the move in a JSON ledger and then deletes the renamed original. UndoMove reverses
 * this by copying the files back. The ledger is shared state, and it is loaded and saved only
 * while the static LedgerSync lock is held.
 */
using System.Text.Json;
using Agent.Security;
using Microsoft.Win32;

namespace Agent.System;

/// <summary>
/// 软件搬家：把装在系统盘的软件目录整体复制到其他盘，校验后删除原目录，并在原位置留下目录联接，
/// 程序按原路径照常运行。每次搬家记入 %LocalAppData%\SysOptimizer\moved-apps.json，可按原路径撤销。
/// 只搬注册表卸载项里登记的安装目录（白名单）。
/// </summary>
public sealed class SoftwareMover
{
    /// <summary>
    /// ReadUninstallEntries keeps the first entry it sees for each folder, so this order matters: a
    /// 64-bit machine entry wins over a 32-bit or per-user entry that points to the same location.
    /// </summary>
    private static readonly (RegistryHive Hive, string Path)[] UninstallKeys =
    {
        (RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
        (RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
    };

    /// <summary>小于这个体积的软件不值得推荐搬家。</summary>
    private const long RecommendMinBytes = 100L * 1024 * 1024;

    // Folder names whose contents are caches, logs or dumps: an app folder made mostly of these is
    // better cleaned than moved.
    private static readonly HashSet<string> CacheDirNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "cache", "caches", "temp", "tmp", "log", "logs", "crashpad", "crashdumps", "dumps", "gpucache", "code cache", "shadercache"
    };

    /// <summary>
    /// Static, so every instance shares one lock. Each load–modify–save of the ledger holds it, so
    /// two concurrent moves cannot each overwrite the other's record.
    /// </summary>
    private static readonly object LedgerSync = new();

    /// <summary>
    /// The ledger lives under the current user's local application data, so each Windows user sees
    /// only the moves recorded under their own profile.
    /// </summary>
    private static string LedgerPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysOptimizer", "moved-apps.json");

    // ——— 已安装软件 ———

    /// <summary>注册表卸载项里登记了安装目录（且目录存在）的软件；只读注册表，不遍历目录。</summary>
    public IReadOnlyList<InstalledAppInfo> ListInstalledApps()
    {
        // The service list is read from the registry once and reused by Advise for every entry.
        var services = ReadServices();
        var sysRoot = SystemRoot();
        return ReadUninstallEntries().Select(e =>
        {
            var advice = Advise(e.Location, e.Msi, services);
            // EstimatedSize is stored in KB and read as 0 when absent. For example, 204800 KB
            // gives 209,715,200 bytes (200 MB), which clears the 100 MB recommendation threshold.
            // A missing value gives 0, which is never recommended.
            long size = e.EstimatedKb * 1024L;
            return new InstalledAppInfo(e.Name, e.Publisher, e.Location,
                IsRecommended(advice.Class, size, e.Location, sysRoot), size, advice.Category, advice.Class);
        }).ToList();
    }

    /// <summary>系统盘上可搬的软件：实测目录体积，给出分类、类别、警告与说明，并推荐目标盘。</summary>
    public MoveCandidateResult GetMoveCandidates()
    {
        var services = ReadServices();
        var sysRoot = SystemRoot();
        var list = new List<MoveCandidateInfo>();
        foreach (var e in ReadUninstallEntries())
        {
            // Only folders on the system drive that are not already links are offered. Unlike
            // ListInstalledApps, each one is then measured on disk.
            if (!OnDrive(e.Location, sysRoot) || IsJunction(e.Location)) continue;
            var (size, cacheBytes) = Measure(e.Location);
            // Worked example of the cache rule below: a 1 GB folder with 600 MB under cache
            // folders gives 1.2 GB ≥ 1 GB, so it is classed Clean. With 400 MB of cache it keeps
            // its registry-based advice.
            var advice = Advise(e.Location, e.Msi, services);
            // A folder whose bytes are mostly caches and logs is better cleaned; risks found in the
            // registry still come first.
            if (advice.Class is not MoveClass.TooRisky && size > 0 && cacheBytes * 2 >= size)
                advice = new MoveAdvice(MoveClass.Clean, "缓存为主", null,
                    $"其中 {Gb(cacheBytes):0.##} GB 是缓存/日志，建议先清理应用缓存，清理后再看是否需要搬家");
            list.Add(new MoveCandidateInfo(e.Name, e.Publisher, e.Location,
                IsRecommended(advice.Class, size, e.Location, sysRoot), size, advice.Warn, advice.Category, advice.Class, advice.Note));
        }

        // The fixed drive other than the system drive with the most free space.
        string target = "";
        // If no other fixed drive is ready, or enumeration throws, the suggested target stays
        // empty.
        try
        {
            target = DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType == DriveType.Fixed && !SamePath(d.RootDirectory.FullName, sysRoot))
                .OrderByDescending(d => d.AvailableFreeSpace)
                .Select(d => d.RootDirectory.FullName).FirstOrDefault() ?? "";
        }
        catch (Exception ex) { AppLog.Warn("搬家：读取磁盘列表失败：" + ex.Message); }

        // A root such as "C:\" is reported as "C:". Candidates are listed largest first.
        return new MoveCandidateResult(sysRoot.Length > 1 ? sysRoot.TrimEnd('\\', '/') : sysRoot, target,
            list.OrderByDescending(c => c.SizeBytes).ToList());
    }

    // ——— 搬家记录 ———

    /// <summary>已搬走的目录（搬家记录）。</summary>
    public IReadOnlyList<JunctionRecord> ListJunctions()
    {
        // A missing ledger file reads as an empty list. Any read or parse error is logged and also
        // yields an empty list.
        try { lock (LedgerSync) return LoadLedger(); }
        catch (Exception ex) { AppLog.Error("搬家：读取搬家记录失败", ex); return Array.Empty<JunctionRecord>(); }
    }

    // ——— 静态校验（run/start 入队前调用，MoveApp 内部也会再校验）———

    /// <summary>源目录是否就是已安装软件清单里登记的某个安装目录。</summary>
    public static bool IsKnownInstallLocation(string source, IReadOnlyCollection<string> known)
    {
        // A blank source or a null collection is rejected. Any exception from path normalization,
        // such as an invalid path, also gives false.
        if (string.IsNullOrWhiteSpace(source) || known is null) return false;
        try
        {
            // Both sides are normalized, so "C:\App\" and "c:\app" match.
            var s = Norm(source);
            return known.Any(k => !string.IsNullOrWhiteSpace(k) && SamePath(Norm(k), s));
        }
        catch { return false; }
    }

    /// <summary>目标是否为存在的固定盘根目录（如 D:\）。</summary>
    public static bool IsValidTargetParent(string targetParent)
    {
        if (string.IsNullOrWhiteSpace(targetParent)) return false;
        try
        {
            var full = TargetRoot(targetParent);
            // The path must equal its own root. "D:\Games" has root "D:\", so it is rejected.
            if (!Directory.Exists(full) || !SamePath(Path.GetPathRoot(full) ?? "", full)) return false;
            var d = new DriveInfo(full);
            // Removable, network and not-ready drives fail here.
            return d.IsReady && d.DriveType == DriveType.Fixed;
        }
        catch { return false; }
    }

    /// <summary>目标盘根的完整路径；"D:" 按 "D:\\" 理解。</summary>
    private static string TargetRoot(string targetParent)
    {
        var t = targetParent.Trim();
        // On its own, "D:" would resolve to the current directory on D:, so a backslash is
        // appended first. "D:\" passes through unchanged.
        return Path.GetFullPath(t.Length == 2 && t[1] == ':' ? t + "\\" : t);
    }

    /// <summary>路径本身是否为目录联接/符号链接。</summary>
    public static bool IsJunction(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // A path that does not exist throws inside GetAttributes and is reported as not a link.
        try { return (File.GetAttributes(path.TrimEnd('\\', '/')) & FileAttributes.ReparsePoint) != 0; }
        catch { return false; }
    }

    // ——— 搬家 ———

    /// <summary>
    /// 搬家：复制到 targetParent\&lt;目录名&gt; → 校验 → 删除原目录 → 原位置建目录联接 → 记录。
    /// 复制、校验或切换失败（含取消）时删除已复制的部分，源目录保持原样。
    /// </summary>
    public MoveResult MoveApp(string source, string targetParent, bool confirmed, IReadOnlyCollection<string> knownInstallLocations,
        IProgress<TransferProgress>? progress = null, CancellationToken ct = default)
    {
        string src = source ?? "", target = "";
        // Fail captures src and target by reference, so its log line shows whatever values they
        // hold when a step fails. A failed result always reports 0 bytes moved.
        MoveResult Fail(string msg, long? before = null)
        {
            AppLog.Warn($"搬家失败：{src} → {target}：{msg}");
            return new MoveResult(false, msg, 0, before, before, src, target);
        }

        // The checks run cheapest first. Nothing on disk is touched until all of them pass.
        if (!confirmed) return Fail("搬家需要用户确认");
        if (!IsKnownInstallLocation(src, knownInstallLocations))
            return Fail("只允许搬移“已安装软件清单”中的目录（来自注册表卸载项），请从列表中选择");
        if (!IsValidTargetParent(targetParent)) return Fail("目标必须是存在的固定盘根目录（如 D:\\）");
        // Normalizing only after the whitelist check is fine, because IsKnownInstallLocation
        // normalizes internally.
        src = Norm(src);
        if (!Directory.Exists(src)) return Fail("源目录不存在");
        if (IsJunction(src)) return Fail("源路径已是目录联接，请先撤销");
        // Only the TooRisky outcome is acted on here. The MSI flag can only produce UserConfirm,
        // which this method does not check.
        var advice = Advise(src, false, ReadServices());
        if (advice.Class == MoveClass.TooRisky) return Fail("该目录不宜搬移：" + advice.Warn);

        // The copy goes to the drive root plus the folder's last name, so C:\Program Files\Foo
        // becomes D:\Foo. Norm has already removed any trailing separator, so GetFileName returns
        // "Foo" rather than "".
        target = Path.Combine(TargetRoot(targetParent), Path.GetFileName(src));
        if (Directory.Exists(target) || File.Exists(target)) return Fail("目标位置已存在同名目录：" + target);
        // The original is renamed to this name before the link is created. If a folder with this
        // name already exists, an earlier move stopped partway.
        string old = src + ".sysopt-moving";
        if (Directory.Exists(old)) return Fail("上次搬家的残留目录仍在，请先处理：" + old);

        var sysRoot = SystemRoot();
        // Free space on the system drive before the move, or null if it cannot be read. It is
        // reported with the result.
        long? before = FreeSpace(sysRoot);
        Tree tree;
        try
        {
            progress?.Report(new TransferProgress(0, 0, 0, 0, 0, "正在统计文件…", 0));
            // Scan throws if any link is found inside the folder. That exception lands in the
            // catch below, and the source is left untouched.
            tree = Scan(src, ct);
            // The space check runs only when free space is readable. A null value skips it.
            if (FreeSpace(Path.GetPathRoot(target)!) is long free && free < tree.Total)
                return Fail($"目标盘剩余空间不足（需要 {Gb(tree.Total):0.##} GB）", before);
            // The copy fills 0–90% of the progress bar. Verification and switching report 92% and
            // 95%.
            Copy(src, target, tree, progress, ct, 0, 90);
            ct.ThrowIfCancellationRequested();
            progress?.Report(new TransferProgress(tree.Total, tree.Total, tree.Files.Count, tree.Files.Count, 0, "校验副本…", 92));
            // Verify throws if any file is missing or has a different length. Content is not
            // compared.
            Verify(target, tree);

            // Renaming the original first fails while any file in it is open, so nothing is deleted
            // from a folder that is in use.
            ct.ThrowIfCancellationRequested();
            progress?.Report(new TransferProgress(tree.Total, tree.Total, tree.Files.Count, tree.Files.Count, 0, "切换为目录联接…", 95));
            try { Directory.Move(src, old); }
            catch (Exception ex) { throw new IOException("目录中有文件正在使用（请先关闭程序或停止相关服务）：" + ex.Message, ex); }
            try
            {
                // The link is created at the original path and points to the new copy.
                Directory.CreateSymbolicLink(src, target);
                lock (LedgerSync)
                {
                    // Any earlier record for the same source is replaced, so the ledger holds at
                    // most one record per source.
                    var ledger = LoadLedger().Where(r => !SamePath(r.Source, src)).ToList();
                    ledger.Add(new JunctionRecord(src, target, DateTime.Now, tree.Total));
                    SaveLedger(ledger);
                }
            }
            catch (Exception ex)
            {
                // Rollback: remove the link if it was created, then rename the original back into
                // place. If this fails too, the outer message tells the user where the renamed
                // folder is.
                try { if (IsJunction(src)) DeleteLink(src); Directory.Move(old, src); }
                catch (Exception rx) { AppLog.Error("搬家：原目录改名后未能改回：" + old, rx); }
                throw new IOException("建立目录联接或写入搬家记录失败：" + ex.Message, ex);
            }
        }
        catch (Exception ex)
        {
            // The copy is ours (the target did not exist before), so it is removed whole.
            try { if (Directory.Exists(target)) Directory.Delete(target, true); }
            catch (Exception dx) { AppLog.Warn("搬家：清除未完成的副本失败：" + target + "：" + dx.Message); }
            // The source is intact only if it is still a real directory and no renamed-aside
            // folder remains. This choice picks which of the two failure messages is shown.
            bool intact = Directory.Exists(src) && !IsJunction(src) && !Directory.Exists(old);
            return Fail(ex is OperationCanceledException ? "已取消"
                : (intact ? "搬家失败，源目录未改动：" : $"搬家失败，原目录在 {old}，请手动改回：") + ex.Message, before);
        }

        string residue = "";
        // The move has already succeeded at this point. Failing to delete the renamed original
        // only adds a note to the message and does not turn the result into a failure.
        try { Directory.Delete(old, true); }
        catch (Exception ex)
        {
            AppLog.Warn("搬家：删除原目录失败：" + old + "：" + ex.Message);
            residue = "；原目录未能完全删除，请手动删除 " + old;
        }
        // Free space after the move, for comparison with the earlier reading.
        long? after = FreeSpace(sysRoot);
        progress?.Report(new TransferProgress(tree.Total, tree.Total, tree.Files.Count, tree.Files.Count, 0, "完成", 100));
        var msg = $"已搬到 {target}（{Gb(tree.Total):0.##} GB），原位置保留目录联接{residue}";
        AppLog.Info($"搬家：{src} → {target}，{tree.Total} 字节");
        return new MoveResult(true, msg, tree.Total, before, after, src, target);
    }

    /// <summary>撤销搬家：把目录复制回原路径，替换掉目录联接，删除搬家记录与目标盘上的副本。</summary>
    public bool UndoMove(string source)
    {
        if (string.IsNullOrWhiteSpace(source)) return false;
        string src;
        JunctionRecord? rec;
        try
        {
            src = Norm(source);
            // The record is looked up by the normalized source path. Without a record, undo
            // refuses to act.
            lock (LedgerSync) rec = LoadLedger().FirstOrDefault(r => SamePath(r.Source, src));
        }
        catch (Exception ex) { AppLog.Warn("撤销搬家：读取记录失败：" + ex.Message); return false; }
        if (rec is null) { AppLog.Warn("撤销搬家：没有搬家记录：" + source); return false; }
        // Undo requires the link to still be in place and the copy on the target drive to still
        // exist.
        if (!IsJunction(src) || !Directory.Exists(rec.Target))
        {
            AppLog.Warn($"撤销搬家：{src} 已不是目录联接或副本 {rec.Target} 不存在");
            return false;
        }

        // Files are copied into a staging folder beside the link. Any leftover staging folder from
        // an earlier attempt is deleted first.
        string back = src + ".sysopt-undo";
        try
        {
            if (Directory.Exists(back)) Directory.Delete(back, true);
            var tree = Scan(rec.Target, default);
            // No progress reporting or cancellation is used here. The percentage range 0..0 keeps
            // every computed value at 0.
            Copy(rec.Target, back, tree, null, default, 0, 0);
            Verify(back, tree);
            // The link is removed only after the staged copy has been verified. If the rename then
            // fails, the link to the target is recreated before rethrowing, so the app keeps
            // working from the target drive.
            DeleteLink(src);
            try { Directory.Move(back, src); }
            catch { Directory.CreateSymbolicLink(src, rec.Target); throw; }
        }
        catch (Exception ex)
        {
            AppLog.Error("撤销搬家失败：" + src, ex);
            // On failure the staging folder is removed and the link state is left as it was.
            try { if (Directory.Exists(back)) Directory.Delete(back, true); } catch { }
            return false;
        }

        try
        {
            // A ledger update failure is only logged. The undo still counts as done, and the
            // target copy is deleted next.
            lock (LedgerSync) SaveLedger(LoadLedger().Where(r => !SamePath(r.Source, src)).ToList());
        }
        catch (Exception ex) { AppLog.Error("撤销搬家：更新记录失败", ex); }
        try { Directory.Delete(rec.Target, true); }
        catch (Exception ex) { AppLog.Warn("撤销搬家：删除目标盘副本失败：" + rec.Target + "：" + ex.Message); }
        AppLog.Info($"撤销搬家：{rec.Target} → {src}");
        return true;
    }

    // ——— 复制与校验 ———

    private sealed record Tree(List<string> Dirs, List<(string Rel, long Length)> Files, long Total);

    /// <summary>列出目录树（相对路径与文件长度，供复制与校验）；目录内含链接时拒绝。</summary>
    private static Tree Scan(string src, CancellationToken ct)
    {
        // Breadth-first walk. The dirs list grows while it is iterated, and "" stands for the
        // root. Each directory is therefore listed after its parent, and every path is relative to
        // src.
        var dirs = new List<string> { "" };
        var files = new List<(string Rel, long Length)>();
        for (int i = 0; i < dirs.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            foreach (var fsi in new DirectoryInfo(Path.Combine(src, dirs[i])).EnumerateFileSystemInfos())
            {
                var rel = Path.Combine(dirs[i], fsi.Name);
                // A link inside would be copied as what it points to and then lost with the original.
                if ((fsi.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("目录内含链接，不能自动搬移：" + fsi.FullName);
                if (fsi is DirectoryInfo) dirs.Add(rel);
                else files.Add((rel, ((FileInfo)fsi).Length));
            }
        }
        // Total is the sum of all file lengths. It drives the free-space check and the progress
        // percentages.
        return new Tree(dirs, files, files.Sum(f => f.Length));
    }

    /// <summary>严格复制：任何一个文件复制失败都抛出（不跳过）；进度落在 [pctFrom, pctTo]。</summary>
    private static void Copy(string src, string dst, Tree tree, IProgress<TransferProgress>? progress, CancellationToken ct, int pctFrom, int pctTo)
    {
        // Every directory is created before any file is copied, so empty directories are
        // reproduced too.
        foreach (var d in tree.Dirs) Directory.CreateDirectory(Path.Combine(dst, d));
        long copied = 0;
        for (int i = 0; i < tree.Files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var (rel, len) = tree.Files[i];
            // overwrite is false, so a file already present at the destination makes the copy
            // throw.
            File.Copy(Path.Combine(src, rel), Path.Combine(dst, rel), overwrite: false);
            copied += len;
            // Example: with range 0–90, 50 of 200 bytes copied gives 0 + (int)(90 × 0.25) = 22. If
            // Total is 0 because every file is empty, the share of files copied is used instead.
            int pct = pctFrom + (int)((pctTo - pctFrom) * (tree.Total > 0 ? (double)copied / tree.Total : (i + 1.0) / tree.Files.Count));
            progress?.Report(new TransferProgress(copied, tree.Total, i + 1, tree.Files.Count, 0,
                $"复制「{Path.GetFileName(rel)}」（{i + 1}/{tree.Files.Count}）…", pct));
        }
    }

    private static void Verify(string dst, Tree tree)
    {
        foreach (var (rel, len) in tree.Files)
        {
            var fi = new FileInfo(Path.Combine(dst, rel));
            if (!fi.Exists || fi.Length != len) throw new IOException("校验失败：" + fi.FullName);
        }
    }

    // Removes the link itself, never what it points to.
    private static void DeleteLink(string path)
    {
        // Non-recursive Directory.Delete on Windows removes a directory link without following it.
        // Elsewhere, the link is deleted as a file.
        if (OperatingSystem.IsWindows()) Directory.Delete(path);
        else File.Delete(path);
    }

    // ——— 搬家建议 ———

    /// <summary>
    /// 只看注册表与路径的建议：系统目录/公共根目录或目录内有驱动 → 不宜搬；有服务从目录运行 → 先停服务；
    /// MSI 安装 → 需确认（修复/更新可能按原路径重装）；其余可自动搬。
    /// </summary>
    private static MoveAdvice Advise(string location, bool msi, IReadOnlyList<(string Name, string Image, bool Driver)> services)
    {
        // The checks run in order of severity, and the first one that matches decides the class.
        if (IsProtectedPath(location))
            return new MoveAdvice(MoveClass.TooRisky, "系统目录", "系统目录或公共根目录，搬移会影响系统与其他软件", null);
        // IsUnder requires the image file to sit strictly inside the folder, so a service whose
        // path is the folder itself does not match.
        var inside = services.Where(s => IsUnder(s.Image, location)).ToList();
        var drivers = inside.Where(s => s.Driver).Select(s => s.Name).ToList();
        if (drivers.Count > 0)
            return new MoveAdvice(MoveClass.TooRisky, "驱动/内核组件", "目录内有驱动（" + string.Join("、", drivers) + "），开机即加载，搬移可能导致无法启动", null);
        if (inside.Count > 0)
            return new MoveAdvice(MoveClass.StopServiceFirst, "含系统服务",
                "服务 " + string.Join("、", inside.Select(s => s.Name)) + " 从该目录运行，搬家前请先停止服务", "搬完后服务按原路径经目录联接启动");
        if (msi)
            return new MoveAdvice(MoveClass.UserConfirm, "MSI 安装", "由 Windows Installer 安装，修复或更新时可能按原路径重新写入", "搬家后如需修复/卸载，建议先撤销搬家");
        return new MoveAdvice(MoveClass.SafeAuto, "普通软件", null, "可直接搬家，原路径保留目录联接，程序照常运行");
    }

    /// <summary>
    /// Recommended only when all four hold: SafeAuto, at least 100 MB, on the system drive, and not
    /// already a link.
    /// </summary>
    private static bool IsRecommended(MoveClass cls, long size, string location, string sysRoot)
        => cls == MoveClass.SafeAuto && size >= RecommendMinBytes && OnDrive(location, sysRoot) && !IsJunction(location);

    private static bool IsProtectedPath(string location)
    {
        var p = Norm(location);
        // A bare drive root such as "C:\" is always protected.
        if (SamePath(p, Path.GetPathRoot(p) ?? "")) return true;
        var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The Windows folder and everything beneath it are protected.
        if (win.Length > 0 && (SamePath(p, win) || IsUnder(p, win))) return true;
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // These roots are protected only on exact match. "C:\Program Files\Foo" is allowed, but
        // "C:\Program Files" is not. Path.GetDirectoryName(profile) is the folder that holds all
        // user profiles.
        string?[] roots =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            profile, local, Path.GetDirectoryName(profile),
            local.Length > 0 ? Path.Combine(local, "Programs") : null,
        };
        return roots.Any(r => !string.IsNullOrEmpty(r) && SamePath(Norm(r), p));
    }

    // ——— 注册表 ———

    private sealed record UninstallEntry(string Name, string Publisher, string Location, bool Msi, int EstimatedKb);

    /// <summary>三处卸载项（64 位、32 位、当前用户）里登记了安装目录且目录存在的项，按目录去重。</summary>
    private static List<UninstallEntry> ReadUninstallEntries()
    {
        var list = new List<UninstallEntry>();
        foreach (var (hive, sub) in UninstallKeys)
        {
            try
            {
                // The 64-bit view is opened explicitly, so the WOW6432Node path is read literally
                // whatever the process bitness.
                using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var root = baseKey.OpenSubKey(sub);
                if (root is null) continue;
                foreach (var name in root.GetSubKeyNames())
                {
                    try
                    {
                        using var k = root.OpenSubKey(name);
                        // Entries flagged SystemComponent = 1 are skipped.
                        if (k is null || k.GetValue("SystemComponent") is int sc && sc == 1) continue;
                        var display = (k.GetValue("DisplayName") as string)?.Trim();
                        // Surrounding quotes are trimmed because some installers store the path
                        // quoted. Folders that no longer exist are dropped.
                        var loc = (k.GetValue("InstallLocation") as string)?.Trim().Trim('"');
                        if (string.IsNullOrEmpty(display) || string.IsNullOrEmpty(loc) || !Directory.Exists(loc)) continue;
                        loc = Norm(loc);
                        // First one wins: a later hive listing the same folder is ignored.
                        if (list.Any(e => SamePath(e.Location, loc))) continue;
                        list.Add(new UninstallEntry(display, (k.GetValue("Publisher") as string)?.Trim() ?? "", loc,
                            k.GetValue("WindowsInstaller") is int wi && wi == 1, k.GetValue("EstimatedSize") is int kb ? kb : 0));
                    }
                    catch (Exception ex) { AppLog.Warn($"搬家：读取卸载项 {name} 失败：{ex.Message}"); }
                }
            }
            catch (Exception ex) { AppLog.Warn($"搬家：读取 {sub} 失败：{ex.Message}"); }
        }
        return list;
    }

    /// <summary>服务与驱动的程序路径（Services\*\ImagePath）；Type 1/2 为内核/文件系统驱动。</summary>
    private static IReadOnlyList<(string Name, string Image, bool Driver)> ReadServices()
    {
        var list = new List<(string, string, bool)>();
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
            if (root is null) return list;
            foreach (var name in root.GetSubKeyNames())
            {
                try
                {
                    using var k = root.OpenSubKey(name);
                    var image = ImageFile(k?.GetValue("ImagePath") as string);
                    if (image.Length == 0) continue;
                    // Type bits 0x1 or 0x2 mark a kernel or file-system driver. For example, Type
                    // 16 (an own-process service) gives 16 & 3 = 0.
                    list.Add((name, image, k!.GetValue("Type") is int t && (t & 0x3) != 0));
                }
                catch { }
            }
        }
        catch (Exception ex) { AppLog.Warn("搬家：读取服务列表失败：" + ex.Message); }
        return list;
    }

    /// <summary>ImagePath 里的程序文件：去掉 \??\ 前缀与参数，展开环境变量。</summary>
    private static string ImageFile(string? imagePath)
    {
        // Examples: "\??\C:\Windows\x.sys" becomes "C:\Windows\x.sys". "\"C:\A B\s.exe\" -k"
        // becomes "C:\A B\s.exe". "C:\A\s.exe -k net" becomes "C:\A\s.exe". A string with no
        // extension followed by a space is returned whole, and an empty one makes ReadServices
        // skip the service.
        var s = Environment.ExpandEnvironmentVariables(imagePath ?? "").Trim();
        if (s.StartsWith(@"\??\")) s = s[4..];
        if (s.StartsWith('"')) { int q = s.IndexOf('"', 1); return q > 0 ? s[1..q] : s[1..]; }
        foreach (var ext in new[] { ".exe", ".sys", ".dll" })
        {
            int i = s.IndexOf(ext + " ", StringComparison.OrdinalIgnoreCase);
            if (i > 0) return s[..(i + ext.Length)];
        }
        return s;
    }

    // ——— 账本 ———

    private static List<JunctionRecord> LoadLedger()
    {
        var path = LedgerPath;
        if (!File.Exists(path)) return new List<JunctionRecord>();
        // A JSON null deserializes to an empty list rather than null. Malformed JSON throws to the
        // caller.
        return JsonSerializer.Deserialize<List<JunctionRecord>>(File.ReadAllText(path)) ?? new List<JunctionRecord>();
    }

    private static void SaveLedger(List<JunctionRecord> records)
        => AtomicFile.WriteAllText(LedgerPath, JsonSerializer.Serialize(records, new JsonSerializerOptions { WriteIndented = true }));

    // ——— 路径与磁盘 ———

    private static (long Total, long Cache) Measure(string dir)
    {
        long total = 0, cache = 0;
        try
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            // Links are not followed, and inaccessible entries are skipped. A file whose length
            // cannot be read is skipped and not counted.
            foreach (var f in Directory.EnumerateFiles(dir, "*", options))
            {
                long len;
                try { len = new FileInfo(f).Length; } catch { continue; }
                total += len;
                // A file counts as cache when any folder between dir and the file matches a cache
                // name. App\Default\Cache\a counts; a file directly in dir has rel "." and does
                // not.
                var rel = Path.GetRelativePath(dir, Path.GetDirectoryName(f)!);
                if (rel.Split('\\', '/').Any(CacheDirNames.Contains)) cache += len;
            }
        }
        catch (Exception ex) { AppLog.Warn("搬家：测量目录失败：" + dir + "：" + ex.Message); }
        return (total, cache);
    }

    /// <summary>系统盘根目录（如 C:\）；拿不到系统目录时取程序所在盘。</summary>
    private static string SystemRoot()
    {
        var root = Path.GetPathRoot(Environment.SystemDirectory);
        // Normally the drive of the system directory, such as "C:\". An empty result from that
        // falls back to the drive the agent runs from.
        return string.IsNullOrEmpty(root) ? Path.GetPathRoot(AppContext.BaseDirectory) ?? "" : root;
    }

    private static long? FreeSpace(string root)
    {
        // Null means the drive could not be queried. Callers treat null as unknown, not as zero.
        try { return new DriveInfo(root).AvailableFreeSpace; } catch { return null; }
    }

    /// <summary>
    /// A plain case-insensitive comparison of drive roots, so "C:\" and "c:\" match.
    /// </summary>
    private static bool OnDrive(string path, string root) => SamePath(Path.GetPathRoot(path) ?? "", root);

    /// <summary>完整路径，去掉末尾分隔符（根目录除外）。</summary>
    private static string Norm(string path)
    {
        var full = Path.GetFullPath(path.Trim().Trim('"'));
        // "C:\App\" becomes "C:\App", while "C:\" keeps its separator. This makes SamePath
        // comparisons reliable.
        return full.Length > (Path.GetPathRoot(full) ?? "").Length ? full.TrimEnd('\\', '/') : full;
    }

    /// <summary>
    /// Does not normalize. Callers must pass paths already run through Norm or of the same form.
    /// </summary>
    private static bool SamePath(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool IsUnder(string path, string folder)
        => path.Length > folder.Length + 1 && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
           && path[folder.Length] is '\\' or '/';

    /// <summary>
    /// Binary gigabytes: 1,073,741,824 bytes give 1.
    /// </summary>
    private static double Gb(long bytes) => bytes / 1024.0 / 1024 / 1024;
}
