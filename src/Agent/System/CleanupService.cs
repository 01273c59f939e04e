/*
 * Measures and deletes disk-cleanup targets and the recycle bin on Windows. Scan and Clean walk
 * the same target list in order and skip any path PathGuard rejects. They split progress so the
 * targets share 0..90 and the recycle bin gets 95..100; within one target, ReportSub advances
 * progress on a log scale of files seen. Clean measures each target before and after DeleteTarget
 * and counts the drop as freed bytes. Recycle-bin size comes from a static 60-second cache shared
 * by all instances. The cache is filled by a per-drive file walk, with a PowerShell shell query as
 * fallback.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Agent.System;

/// <summary>扫描结果（只做统计，不删任何文件）。</summary>
public sealed record CleanupScanResult(long TotalBytes, IReadOnlyList<CleanupItem> Items, long RecycleBinBytes);

/// <summary>
/// 单条瘦身清理目标，包含标签和文件路径以及可选的过滤模式。
/// </summary>
public sealed record CleanTarget(string Label, string Path, string? FilePattern = null);

/// <summary>磁盘清理：清理缓存/临时/日志/崩溃转储，并（需要时）清空回收站。防御性：永不清理系统目录（PathGuard），单个文件删不掉就跳过。</summary>
public class CleanupService
{
    /// <summary>
    /// Walked in list order by both Scan and Clean.
    /// </summary>
    private readonly IReadOnlyList<CleanTarget> _targets;

    /// <summary>回收站大小 60s 缓存：连点“扫描/清理”不重复遍历各盘回收站（TTL 自然过期）。</summary>
    private static readonly object RbSync = new();
    /// <summary>
    /// The cache is static, so every CleanupService instance in the process reads and invalidates
    /// the same value; _rbAt at MinValue means no cached value.
    /// </summary>
    private static long _rbBytes;
    private static DateTime _rbAt = DateTime.MinValue;

    /// <summary>
    /// The default list is built once at construction, so browser profiles created afterwards are
    /// not included for this instance.
    /// </summary>
    public CleanupService() : this(DefaultTargets()) { }
    public CleanupService(IReadOnlyList<CleanTarget> targets) => _targets = targets;

    /// <summary>只统计可清理项（不删除）。按项累加字节数（含子目录）；进度按项度量 0..100，可取消。</summary>
    public CleanupScanResult Scan(IProgress<(int Percent, string Status)>? progress = null, CancellationToken ct = default)
    {
        var found = new List<CleanupItem>();
        int total = _targets.Count, i = 0;
        foreach (var t in _targets)
        {
            ct.ThrowIfCancellationRequested();
            i++;
            // Example with 20 targets at i = 3: pct = 2*90/20 = 9, next = 3*90/20 = 13, so this
            // target owns 4 points (9..13). The last target ends at exactly 90.
            int pct = PercentOf(i - 1, total);
            int span = PercentOf(i, total) - pct;   // 本项在总进度中的占比（分项反馈用）
            progress?.Report((pct, "正在统计：" + t.Label));
            // 防御：不统计受保护的系统目录（与清理路径对称）
            if (!Agent.Security.PathGuard.IsCleanableTarget(t.Path)) continue;
            long size = MeasureSize(t.Path, t.FilePattern, ct, progress, pct, span, t.Label, "正在统计");
            // Targets that measure zero bytes, or that failed to measure, are left out of Items.
            if (size > 0) found.Add(new CleanupItem(t.Label, t.Path, size));
        }
        ct.ThrowIfCancellationRequested();
        progress?.Report((95, "正在统计回收站…"));
        // The bin figure may be up to 60 s old because of the shared cache.
        long bin = MeasureRecycleBin(ct, progress, 95, 5);
        progress?.Report((100, "完成"));
        // TotalBytes sums only the listed targets; recycle-bin bytes are reported separately.
        return new CleanupScanResult(found.Sum(i => i.SizeBytes), found, bin);
    }

    /// <summary>把项索引/总数换算成总体进度百分比（0..90，留 90..100 给回收站）。</summary>
    private static int PercentOf(int done, int total) => total > 0 ? done * 90 / total : 90;

    /// <summary>清理：recycleToBin=true 时移入回收站，否则永久删除。</summary>
    public CleanupResult Clean(bool includeRecycleBin, bool recycleToBin = true,
        IProgress<(int Percent, string Status)>? progress = null, CancellationToken ct = default)
        => Clean(includeRecycleBin, recycleToBin ? DeleteMode.RecycleBin : DeleteMode.Permanent,
            backup: null, progress, ct);

    /// <summary>三态删除重载：永久删除 / 进回收站 / 移入备份。
    /// <see cref="DeleteMode.Backup"/> 需传非 null 的 <paramref name="backup"/>，否则各项计为跳过。</summary>
    public CleanupResult Clean(bool includeRecycleBin, DeleteMode mode, BackupStore.BackupSession? backup,
        IProgress<(int Percent, string Status)>? progress = null, CancellationToken ct = default)
    {
        // Freed bytes are measured rather than added up from deleted files, so entries that could
        // not be removed do not count.
        long freed = 0; long backedUp = 0;
        int skipped = 0;   // 累计删除失败被跳过的项（多为被占用）
        var labels = new List<string>();
        int total = _targets.Count, i = 0;
        // 每项进度区间 pct..pct+seg：前半程为删除前统计，后半程为删除后统计。
        foreach (var t in _targets)
        {
            ct.ThrowIfCancellationRequested();
            i++;
            int pct = PercentOf(i - 1, total);
            int seg = PercentOf(i, total) - pct;
            progress?.Report((pct, "正在清理：" + t.Label));
            // 防御：这里再判一次，绝不清理系统/Program Files 等保护路径
            if (!Agent.Security.PathGuard.IsCleanableTarget(t.Path)) continue;
            // The target's span is halved. Example: with seg = 4, the pre-delete measure reports
            // within pct..pct+2 and the post-delete measure within pct+2..pct+4; an odd seg leaves
            // its last point unused.
            long before = MeasureSize(t.Path, t.FilePattern, ct, progress, pct, seg / 2, t.Label, "正在统计");
            // DeleteTarget reports only the skip count; byte counts come from the two measurements
            // around it.
            skipped += DeleteTarget(t.Path, t.FilePattern, mode, backup);
            long after = MeasureSize(t.Path, t.FilePattern, ct, progress, pct + seg / 2, seg / 2, t.Label, "正在统计");
            long delta = before - after;   // 删除前后差值即实际释放/移走的字节
            // A target that grew during the clean (negative delta) adds nothing. Labels list only
            // targets that actually shrank, and in Backup mode backedUp ends equal to freed.
            if (delta > 0) { freed += delta; labels.Add(t.Label); if (mode == DeleteMode.Backup) backedUp += delta; }
        }
        // With includeRecycleBin false, the result reports a bin size of 0 and cleared as false.
        long binBefore = 0; bool cleared = false;
        if (includeRecycleBin)
        {
            ct.ThrowIfCancellationRequested();    // 停止应在清空回收站前生效
            progress?.Report((95, "正在清空回收站…"));
            // The cache is cleared before each measure: files this clean just recycled, or the
            // clear below, would otherwise be hidden by the 60 s cache.
            InvalidateRecycleBinCache();
            binBefore = MeasureRecycleBin(ct, progress, 95, 5);
            // Clearing counts as done only if a fresh measure comes out smaller. The reported bin
            // size is the size before clearing, which can include items this run just recycled.
            if (binBefore > 0) { TryClearRecycleBin(); InvalidateRecycleBinCache(); cleared = MeasureRecycleBin(ct, progress, 95, 5) < binBefore; }
        }
        progress?.Report((100, "完成"));
        return new CleanupResult(freed, labels, binBefore, cleared, skipped, backedUp);
    }

    /// <summary>默认清理目标：临时文件、更新缓存、着色器缓存、日志、转储、缩略图/图标缓存，以及 Chrome/Edge 各配置文件的缓存。</summary>
    public static List<CleanTarget> DefaultTargets()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var list = new List<CleanTarget>();
        void Add(string label, string path, string? pattern = null)
        {
            // Blank paths, as GetFolderPath returns for an unavailable special folder, are skipped
            // rather than added as targets.
            if (!string.IsNullOrWhiteSpace(path)) list.Add(new CleanTarget(label, path, pattern));
        }
        Add("用户临时文件", Path.GetTempPath());
        Add("系统临时文件", @"C:\Windows\Temp");
        Add("Windows更新缓存", @"C:\Windows\SoftwareDistribution\Download");
        Add("DirectX着色器缓存", Path.Combine(local, "D3DSCache"));
        Add("NVIDIA着色器缓存", Path.Combine(local, @"NVIDIA\DXCache"));
        Add("NVIDIA GL着色器缓存", Path.Combine(local, @"NVIDIA\GLCache"));
        Add("系统日志", @"C:\Windows\Logs");
        Add("错误报告(WER)", Path.Combine(common, @"Microsoft\Windows\WER"));
        Add("蓝屏小转储", @"C:\Windows\Minidump");
        Add("内存转储", @"C:\Windows\MEMORY.DMP");
        // The thumbnail and icon targets share one Explorer folder; their patterns keep each
        // target to its own files, so neither measures or deletes the other's.
        Add("缩略图缓存", Path.Combine(local, @"Microsoft\Windows\Explorer"), "thumbcache_*");
        Add("IE/系统网络缓存", Path.Combine(local, @"Microsoft\Windows\INetCache"));
        Add("应用崩溃转储", Path.Combine(local, "CrashDumps"));
        Add("图标缓存", Path.Combine(local, @"Microsoft\Windows\Explorer"), "iconcache_*");
        Add("AMD着色器缓存", Path.Combine(local, @"AMD\DxCache"));
        Add("Windows安装日志(Panther)", @"C:\Windows\Panther");
        Add("传递优化缓存", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization"));
        Add("MSI安装缓存($PatchCache$)", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"Installer\$PatchCache$\Managed"));
        foreach (var (browser, root) in new[] { ("Chrome", Path.Combine(local, @"Google\Chrome\User Data")), ("Edge", Path.Combine(local, @"Microsoft\Edge\User Data")) })
        {
            // A browser that is not installed is skipped, since enumerating a missing folder would
            // throw.
            if (!Directory.Exists(root)) continue;
            foreach (var dir in Directory.EnumerateDirectories(root))
            {
                var profile = Path.GetFileName(dir);
                // Only the "Default" and "Profile N" folders are treated as profiles; other
                // folders under User Data get no cache targets.
                if (profile == "Default" || profile.StartsWith("Profile "))
                {
                    Add(browser + "缓存(" + profile + ")", Path.Combine(dir, "Cache"));
                    Add(browser + "代码缓存(" + profile + ")", Path.Combine(dir, "Code Cache"));
                }
            }
        }
        return list;
    }

    /// <summary>递归枚举：忽略不可访问项，不跟随联接点（重解析点）。</summary>
    private static readonly EnumerationOptions RecurseAll = new() { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };

    /// <summary>统计可释放的总字节。有文件模式时只统计匹配的文件；否则统计目录全部文件或单个文件本身。
    /// 每 1024 个文件检查一次取消并回调分项进度；出错返回 0（取消除外）。</summary>
    private static long MeasureSize(string path, string? pattern, CancellationToken ct = default, IProgress<(int Percent, string Status)>? progress = null, int basePct = 0, int spanPct = 0, string label = "", string verb = "正在统计")
    {
        // Any error other than cancellation yields 0, so in Clean a failed measure shows up as no
        // bytes freed rather than an exception.
        try
        {
            if (pattern != null)
            {   // 按文件：只统计“会被删掉”的文件（与 DeleteTarget 同匹配规则）
                // With a pattern the path must be a directory; matching is recursive through
                // RecurseAll, the same rule DeleteTarget uses.
                if (!Directory.Exists(path)) return 0;
                long pbytes = 0, files = 0;
                foreach (var f in Directory.EnumerateFiles(path, pattern, RecurseAll))
                {
                    // Cancellation is checked only every 1024 files, so a cancel can wait for up
                    // to 1023 more files.
                    if (++files % 1024 == 0) { ct.ThrowIfCancellationRequested(); ReportSub(progress, basePct, spanPct, label, files, verb); }
                    try { pbytes += new FileInfo(f).Length; } catch { }
                }
                return pbytes;
            }
            // A target path may be a single file, for example a dump file, and then its length is
            // the whole size.
            if (File.Exists(path)) return new FileInfo(path).Length;
            if (!Directory.Exists(path)) return 0;
            long bytes = 0, n = 0;
            foreach (var f in Directory.EnumerateFiles(path, "*", RecurseAll))
            {
                if (++n % 1024 == 0) { ct.ThrowIfCancellationRequested(); ReportSub(progress, basePct, spanPct, label, n, verb); }
                try { bytes += new FileInfo(f).Length; } catch { }
            }
            return bytes;
        }
        catch (OperationCanceledException) { throw; }
        catch { /*忽略*/ return 0; }
    }

    /// <summary>删除目标内容：pattern!=null 时只删匹配 pattern 的文件（缩略图/图标缓存）；否则删目录内容（目录本身保留）或文件本身。
    /// 返回删除失败被跳过（被占用）的项数。</summary>
    private int DeleteTarget(string path, string? pattern, DeleteMode mode, BackupStore.BackupSession? backup)
    {
        int failed = 0;
        try
        {
            if (pattern != null)
            {   // 按文件：只删匹配的缓存文件，不动路径本身
                if (!Directory.Exists(path)) return 0;
                // Matches are collected into a list first, so deletion does not change the folder
                // while it is still being enumerated.
                var filesToDel = global::System.Linq.Enumerable.ToList(Directory.EnumerateFiles(path, pattern, RecurseAll));
                failed += DeleteEntries(filesToDel, mode, backup);
                return failed;
            }
            if (File.Exists(path)) { failed += DeleteEntries(new[] { path }, mode, backup); return failed; }
            if (!Directory.Exists(path)) return 0;
            // 先枚举再删，删完后若目录本身不在了就重建
            var entries = global::System.Linq.Enumerable.ToList(Directory.EnumerateFileSystemEntries(path));
            failed += DeleteEntries(entries, mode, backup);
            // Recreates the target folder if recycling or deleting took the folder itself, so
            // later measures and the application that uses it find it again.
            try { if (!Directory.Exists(path)) Directory.CreateDirectory(path); } catch { }
            return failed;
        }
        catch (OperationCanceledException) { return failed; }
        catch { return failed; }
    }

    /// <summary>删一批路径（先去掉只读等属性），返回本批“删除失败被跳过”的项数。
    /// Backup：逐条移入备份；RecycleBin：整批移入回收站后逐条复核；Permanent：逐条删除文件/目录。</summary>
    private static int DeleteEntries(IReadOnlyList<string> entries, DeleteMode mode, BackupStore.BackupSession? backup)
    {
        int failed = 0;
        if (entries.Count == 0) return 0;
        // Attributes are reset on every entry first so read-only items do not fail the delete;
        // failures here are ignored and left for the delete step to count.
        foreach (var e in entries) { try { File.SetAttributes(e, FileAttributes.Normal); } catch { /*忽略*/ } }
        if (mode == DeleteMode.Backup)
        {
            // 逐条移动，没有备份会话或移动失败即计为跳过
            foreach (var e in entries) { if (backup == null || !backup.TryMove(e)) failed++; }
            return failed;
        }
        if (mode == DeleteMode.RecycleBin)
        {
            // The whole batch goes to the recycle bin in one call. Success is judged afterwards by
            // whether each path still exists, not by a return value.
            SafeDelete.MoveToRecycleBin(entries);
            // 复核：仍存在（被占用、权限）的项计为跳过
            foreach (var e in entries) { if (StillExists(e)) failed++; } return failed;
        }
        // 永久删除：逐条删除，失败计为跳过
        foreach (var e in entries)
        {
            try
            {
                // Directory.Delete with recursive true removes whatever it can before throwing, so
                // a folder holding one locked file counts as a single skip even though it was
                // partly emptied.
                if (Directory.Exists(e)) Directory.Delete(e, true);
                else File.Delete(e);
            }
            catch { failed++; }
        }
        return failed;
    }

    /// <summary>
    /// If existence cannot be checked, the entry is counted as still present, so it is reported as
    /// skipped.
    /// </summary>
    private static bool StillExists(string path) { try { return File.Exists(path) || Directory.Exists(path); } catch { return true; } }

    /// <summary>统计回收站大小（60s 缓存）。先按各固定盘 $Recycle.Bin 的文件统计；结果为 0 时回退到 PowerShell 的 Shell.Application 回收站枚举。</summary>
    protected virtual long MeasureRecycleBin(CancellationToken ct = default, IProgress<(int Percent, string Status)>? progress = null, int basePct = 95, int spanPct = 5)
    {
        // The lock covers only the freshness check; a stale or invalidated cache is measured
        // outside the lock.
        lock (RbSync)   // 60s 内直接返回缓存值
            if ((DateTime.Now - _rbAt).TotalSeconds < 60) return _rbBytes;
        long total = 0;
        try { total = MeasureRecycleBinByPath(ct, progress, basePct, spanPct); }
        catch (OperationCanceledException) { throw; }
        catch { total = 0; }
        // A result of 0 cannot be told apart from an unreadable $Recycle.Bin, so an empty bin
        // always triggers the PowerShell fallback.
        if (total <= 0)
        {
            // 按路径统计为 0（如 $Recycle.Bin 不可访问）时回退 Shell.NameSpace(0xA) 枚举
            try
            {
                const string psRb = "$s=(New-Object -ComObject Shell.Application).NameSpace(0xA).Items()|Measure-Object -Property Size -Sum; [long]$s.Sum";
                // Null or unparseable output, such as a timeout with no output, gives 0.
                total = long.TryParse(RunPowerShell(psRb, ct)?.Trim(), out var tv) ? tv : 0;
            }
            catch (OperationCanceledException) { throw; }
            catch { total = 0; }
        }
        // Even a zero result is cached for 60 s.
        lock (RbSync) { _rbBytes = total; _rbAt = DateTime.Now; }
        return total;
    }

    /// <summary>清空回收站后使缓存失效，下次重新统计。</summary>
    private static void InvalidateRecycleBinCache()
    { lock (RbSync) { _rbBytes = 0; _rbAt = DateTime.MinValue; } }

    /// <summary>累加所有就绪固定盘 $Recycle.Bin 下的文件大小；不可访问的盘跳过，取消则抛出。每 1024 个文件回调一次分项进度。</summary>
    private static long MeasureRecycleBinByPath(CancellationToken ct, IProgress<(int Percent, string Status)>? progress, int basePct, int spanPct)
    {
        long total = 0, files = 0;
        foreach (var d in DriveInfo.GetDrives())
        {
            ct.ThrowIfCancellationRequested();
            // Only ready fixed drives are walked, so removable and network drives never add to the
            // total.
            if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
            var bin = Path.Combine(d.Name, "$Recycle.Bin");
            if (!Directory.Exists(bin)) continue;
            try
            {
                foreach (var f in Directory.EnumerateFiles(bin, "*", RecurseAll))
                {
                    // The file counter runs across all drives, so sub-progress keeps climbing from
                    // one drive to the next.
                    if (++files % 1024 == 0) { ct.ThrowIfCancellationRequested(); ReportSub(progress, basePct, spanPct, "回收站", files, "正在统计"); }
                    try { total += new FileInfo(f).Length; } catch { }
                }
            }
            catch (UnauthorizedAccessException) {/*跳过该盘*/}
            catch (OperationCanceledException) { throw; }
            catch { }
        }
        return total;
    }

    /// <summary>回调分项进度：basePct(段起点)、spanPct(段占百分比)、label(当前项)、files(已扫描文件数)、verb(动词)。</summary>
    private static void ReportSub(IProgress<(int Percent, string Status)>? progress, int basePct, int spanPct, string label, long files, string verb)
    {
        if (progress == null || spanPct <= 0) return;
        // 按 log10(files+1)/6 推进，封顶 spanPct
        double frac = Math.Log10(files + 1) / 6.0;
        int sub = (int)Math.Min(spanPct, spanPct * frac);
        progress.Report((basePct + sub, $"{verb}：{label}（已扫描 {files} 项）"));
    }

    /// <summary>清空回收站：后台执行 PowerShell Clear-RecycleBin -Force。静默，失败忽略。</summary>
    private static void TryClearRecycleBin()
    {
        // Passes the default token, so clearing cannot be canceled and is bounded only by
        // RunPowerShell's 60-second timeout.
        try { RunPowerShell("Clear-RecycleBin -Force -ErrorAction SilentlyContinue", default); }
        catch { /*忽略*/ }
    }

    /// <summary>隐藏执行 PowerShell 脚本（Base64 编码传参，UTF-8 输出，可取消，60 秒超时）。</summary>
    private static string RunPowerShell(string script, CancellationToken ct = default)
    {
        // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode produces,
        // so quotes and $ in the script need no escaping.
        var enc = Convert.ToBase64String(global::System.Text.Encoding.Unicode.GetBytes(script));
        var psi = new ProcessStartInfo("powershell.exe")
        {
            Arguments = "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + enc,
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = global::System.Text.Encoding.UTF8, StandardErrorEncoding = global::System.Text.Encoding.UTF8,
        };
        using var p = Process.Start(psi)!;
        // Standard output is read asynchronously before waiting, so a full output pipe cannot
        // stall the child process while this thread polls.
        var stdOut = p.StandardOutput.ReadToEndAsync();
        var deadline = DateTime.Now.AddSeconds(60);
        // Polls every 300 ms so cancellation and the deadline are noticed between waits.
        while (!p.WaitForExit(300))
        {
            // Kill(true) ends the whole process tree, then cancellation is raised to the caller.
            if (ct.IsCancellationRequested) { try { p.Kill(true); } catch { /*忽略*/ } throw new OperationCanceledException(ct); }
            // On timeout the process is killed and the loop exits without throwing, so the caller
            // gets whatever output was collected, possibly empty.
            if (DateTime.Now > deadline) { try { p.Kill(true); } catch { /*忽略*/ } break; }
        }
        if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
        return stdOut.GetAwaiter().GetResult();
    }
}
