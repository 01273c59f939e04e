/*
 * Finds and cleans cache, log and crash-dump folders under the user's LocalApplicationData and
 * ApplicationData roots. Scan gathers candidates from Chrome and Edge profile caches, Firefox
 * cache2 folders and a bounded name-based search inside each first-level app folder. It then drops
 * protected, unsafe, duplicate and small ones and keeps the 40 largest. Clean takes those results,
 * or checks caller paths with the same root, PathGuard and protected-app tests. For each folder it
 * removes only files without a resource extension, optionally only stale ones, through a backup
 * session, the recycle bin or direct deletion. The static name and extension sets shared by both
 * paths decide every check.
 */
using System.IO;

namespace Agent.System;

public sealed class AppCacheService
{
    /// <summary>
    /// Any staleDays of zero or less falls back to this. A file counts as stale when its last write
    /// time is earlier than now minus this many days.
    /// </summary>
    public const int DefaultStaleDays = 30;
    /// <summary>
    /// 4 MiB, that is 4,194,304 bytes. A folder whose measured total, including guarded files, is
    /// smaller is left out of Scan results.
    /// </summary>
    public const long MinItemBytes = 4L * 1024 * 1024;

        private const int MaxItems = 40;
    /// <summary>
    /// CollectRecursive starts at depth 1 on each app folder and recurses while depth &lt; 3.
    /// Matches can therefore sit one, two or three levels below the app folder, and no deeper.
    /// </summary>
    private const int MaxScanDepth = 3;

    /// <summary>
    /// Matched against a whole, trimmed folder name, ignoring case, never as a substring. "Steam"
    /// matches, but "SteamLibrary" does not. Generic names such as "Games" and "Game" are listed
    /// too.
    /// </summary>
    public static readonly IReadOnlyList<string> ProtectedApps = new[]
    {
        // 暴雪战网及其旗下游戏
        "Battle.net", "Blizzard", "Blizzard Entertainment", "World of Warcraft", "Warcraft",
        "Hearthstone", "Overwatch", "Diablo",
        // Steam 及其它主流游戏平台
        "Steam", "Valve",
        "Epic Games", "EpicGamesLauncher", "Epic", "Riot Games", "Riot", "Vanguard", "WeGame", "Tencent Games",
        "Ubisoft", "Ubisoft Game Launcher", "Origin", "EA Games", "Electronic Arts", "EA Desktop",
        "GOG.com", "GOG Galaxy", "Xbox", "XboxGames",
        // 渠道/启动器常见根目录名
        "Minecraft", "HoYoverse", "miHoYo", "miHoYo Launcher", "Cognosphere", "网易", "Netease", "NetEase",
        "MuMu", "Games", "Game", "Sandboxed Games",
    };

    /// <summary>
    /// Example: staleDays 0 or -5 gives days = 30, so the cutoff is 30 days before the current
    /// local time.
    /// </summary>
    public AppCacheScanResult Scan(int staleDays = DefaultStaleDays)
    {
        var days = staleDays <= 0 ? DefaultStaleDays : staleDays;
        var cutoff = DateTime.Now.AddDays(-days);
        var roots = AllowedRoots();

        var items = new List<AppCacheItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var protectedFound = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        // This first pass only reports which protected app folders exist directly under each root.
        // SortedSet returns them ordered and without case-insensitive duplicates.
        foreach (var (rootPath, _) in roots)
        {
            foreach (var sub in SafeDirs(rootPath))
            {
                var nm = Path.GetFileName(sub);
                if (IsProtectedAppName(nm)) protectedFound.Add(nm);
            }
        }

        foreach (var (name, dir, kind, label) in EnumerateCacheDirs())
        {
            // 受保护应用（游戏/启动器）的目录形似缓存，但删了会破坏软件本身，直接排除。
            if (IsProtectedAppName(name)) continue;
            // Normalization runs after the safety check. A path that GetFullPath rejects is
            // skipped, and a folder already seen, compared ignoring case, is measured only once.
            if (!IsSafeCachePath(dir, roots)) continue;
            string full;
            try { full = Path.GetFullPath(dir).TrimEnd('\\'); }
            catch { continue; }
            if (!seen.Add(full)) continue;

            // Size and FileCount include guarded resource files. StaleBytes, StaleCount and Newest
            // leave them out, so StaleBytes can be much smaller than SizeBytes.
            var (size, staleBytes, fileCount, staleCount, newest) = Measure(dir, cutoff);
            if (size < MinItemBytes) continue;
            items.Add(new AppCacheItem(dir, name, KindName(kind), label, size, staleBytes, fileCount, staleCount, newest));
        }

        // Totals and ItemCount below cover only these kept items, not everything found.
        items = items.OrderByDescending(i => i.SizeBytes).Take(MaxItems).ToList();

        // Roots lists every allowed root, even one that had no items. ProtectedApps lists what the
        // first pass found.
        return new AppCacheScanResult(
            StaleDays: days,
            TotalBytes: items.Sum(i => i.SizeBytes),
            StaleBytes: items.Sum(i => i.StaleBytes),
            ItemCount: items.Count,
            Items: items,
            Roots: roots.Select(r => r.Path).ToList(),
            ProtectedApps: protectedFound.ToList());
    }

    /// <summary>
    /// With no paths, it cleans whatever a fresh Scan returns. With paths, each is checked
    /// individually. onlyStale limits deletion to unguarded files older than the cutoff.
    /// Cancellation is checked once per folder, before that folder is touched.
    /// </summary>
    public AppCacheCleanResult Clean(IReadOnlyList<string> paths, bool onlyStale = true, int staleDays = DefaultStaleDays,
                                     bool toBin = true, BackupStore.BackupSession? backup = null,
                                     IProgress<TransferProgress>? progress = null, CancellationToken ct = default)
    {
        var days = staleDays <= 0 ? DefaultStaleDays : staleDays;
        var cutoff = DateTime.Now.AddDays(-days);
        var roots = AllowedRoots();

        var targets = new List<string>();
        var skipped = 0;
        var protectedHit = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        if (paths is null || paths.Count == 0)
        {
            // Scan results have already passed the safety and name checks, so they are not checked
            // again here. An empty Scan leaves targets empty and the loop never runs.
            targets.AddRange(Scan(days).Items.Select(i => i.Path));
        }
        else
        {
            foreach (var p in paths)
            {
                // Paths outside the roots, or rejected by PathGuard, are dropped silently.
                if (!IsSafeCachePath(p, roots)) { skipped++; continue; }
                // 受保护应用（游戏/启动器）的缓存目录内含界面图标、封面等不可再生资源——硬拒绝。
                if (IsProtectedAppPath(p, roots))
                {
                    // The protected app name is kept only for the rejection message below. If at
                    // least one other path survives, these names are not reported.
                    var pa = ProtectedAppNameOf(p, roots);
                    if (pa is not null) protectedHit.Add(pa);
                    continue;
                }
                targets.Add(p);
            }
        }

        // 所选路径一个都没通过校验（路径异常 / 全是受保护应用）→ 明确拒绝，防止被误解为清理完成。
        if (paths is { Count: > 0 } && targets.Count == 0)
        {
            var reason = protectedHit.Count > 0
                ? string.Join("、", protectedHit) +
                  " 属于受保护应用（游戏/启动器的缓存目录含界面图标、封面等不可再生资源，删除会破坏软件显示），已强制拒绝。"
                : "所选路径未通过安全校验（只允许清理 AppData 下的软件缓存目录），已取消清理。";
            // Nothing was touched, so freed, app count, locked and guarded are all zero, and the
            // reason goes in the note.
            return new AppCacheCleanResult(0, 0, Array.Empty<string>(), 0, reason, 0);
        }

        long freed = 0;
        var locked = 0;
        var guarded = 0;
        var perApp = new List<string>();
        int total = targets.Count, done = 0;
        foreach (var dir in targets)
        {
            ct.ThrowIfCancellationRequested();
            // A folder that vanished still advances done, so later progress counts stay consistent
            // with total.
            if (!Directory.Exists(dir)) { done++; continue; }
            done++;
            // The percentage is capped at 99. Example: the 4th of 4 folders computes 100 and is
            // reported as 99, while the 3rd of 4 reports 75.
            progress?.Report(new TransferProgress(freed, 0, done, total, locked, $"清理「{LabelOf(dir)}」（{done}/{total}）…", Math.Min(99, (int)(done * 100.0 / total))));

            // Freed space is size before minus size after, not the sum of listed files. Files that
            // failed to move or delete, or that reappeared, therefore never count. Example: 120 MB
            // before and 80 MB after adds 40 MB.
            var (beforeSize, _, _, _, _) = Measure(dir, cutoff);
            // 内容守卫：资源类文件（图片/文档/配置/资产...）一律不删，只回收其余的缓存文件。
            var (files, guard) = FilesToDelete(dir, cutoff, onlyStale);
            guarded += guard;
            locked += DeleteFiles(files, toBin, backup);

            var (afterSize, _, _, _, _) = Measure(dir, cutoff);
            var delta = beforeSize - afterSize;
            if (delta > 0)
            {
                freed += delta;
                perApp.Add($"{LabelOf(dir)} {Math.Round(delta / 1024.0 / 1024.0, 1)}MB");
            }
        }

        // A backup session takes precedence over the recycle-bin wording. When nothing was freed,
        // the note holds at most the guarded and locked counts.
        var note = backup is not null && freed > 0
            ? "已移入清理备份区（可一键回退），备份过期清除后才真正释放磁盘空间。"
            : toBin && freed > 0 ? "已移入回收站（可恢复），清空回收站后才真正释放磁盘空间。" : null;
        if (guarded > 0)
            note = (note is null ? "" : note + " ") + $"内容守卫保守跳过了 {guarded} 个疑似资源文件（图片/图标/文档/配置等），以保护软件完整性。";
        if (locked > 0)
            note = (note is null ? "" : note + " ") + $"有 {locked} 个文件被占用或无权限，已跳过（多为正在运行的软件）。";

        return new AppCacheCleanResult(freed, perApp.Count, perApp, locked, note, guarded);
    }

    /// <summary>可清理的安全根目录：AppData\Local / AppData\Roaming。</summary>
    public static IReadOnlyList<(string Path, string Name)> AllowedRoots()
    {
        var list = new List<(string Path, string Name)>();
        void Add(Environment.SpecialFolder f, string name)
        {
            try
            {
                var p = Environment.GetFolderPath(f);
                if (!string.IsNullOrWhiteSpace(p))
                    list.Add((Path.GetFullPath(p).TrimEnd('\\'), name));
            }
            catch { }
        }
        Add(Environment.SpecialFolder.LocalApplicationData, "%LOCALAPPDATA%");
        Add(Environment.SpecialFolder.ApplicationData, "%APPDATA%");
        return list;
    }

    /// <summary>路径安全校验（核心防护）：必须落在已知根目录之内，并复用 PathGuard 的不可清理/黑名单机制。</summary>
    public static bool IsSafeCachePath(string? path, IReadOnlyList<(string Path, string Name)>? roots = null)
    {
        // With no roots resolved, Any is false, so every path is rejected.
        if (string.IsNullOrWhiteSpace(path)) return false;

        string full;
        try { full = Path.GetFullPath(path).TrimEnd('\\'); }
        catch { return false; }

        var rs = roots ?? AllowedRoots();
        // The separator after the root stops a sibling folder from matching. For example,
        // AppData\LocalLow does not count as inside AppData\Local.
        var inside = rs.Any(r => full.Equals(r.Path, StringComparison.OrdinalIgnoreCase) ||
                                 full.StartsWith(r.Path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        if (!inside) return false;

        // The normalized path, not the caller's raw string, is what PathGuard judges.
        return Agent.Security.PathGuard.IsCleanableTarget(full);
    }

    /// <summary>是否属于受保护应用（如战网、Steam 及其在各渠道/启动器下的分身名）。受保护应用的
    /// 缓存目录**绝不可清理**（删了会破坏软件本身）。</summary>
    public static bool IsProtectedAppName(string? name)
    {
        // Trim lets " Steam " match, while the comparison ignores case.
        if (string.IsNullOrWhiteSpace(name)) return false;
        return ProtectedApps.Contains(name.Trim(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>返回该路径位于哪个受保护应用目录下，否则 null。
    /// 例：<c>…\Battle.net\BrowserCaches\Cache</c> → "Battle.net"。</summary>
    public static string? ProtectedAppNameOf(string? path, IReadOnlyList<(string Path, string Name)>? roots = null)
    {
        // Returns null for empty or unresolvable paths and for a path equal to a root, because the
        // root without a trailing separator does not start with pre.
        if (string.IsNullOrWhiteSpace(path)) return null;
        string full;
        try { full = Path.GetFullPath(path).TrimEnd('\\'); }
        catch { return null; }

        foreach (var (rootPath, _) in roots ?? AllowedRoots())
        {
            var pre = rootPath + Path.DirectorySeparatorChar;
            if (!full.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) continue;
            // Example: for <root>\Battle.net\BrowserCaches\Cache, rest is
            // "Battle.net\BrowserCaches\Cache", idx finds the first separator, and firstComp is
            // "Battle.net".
            var rest = full[pre.Length..];
            int idx = rest.IndexOf(Path.DirectorySeparatorChar);
            var firstComp = idx < 0 ? rest : rest[..idx];
            // 根目录下的第一级目录名即应用名；它属于受保护应用时，其下整棵目录树都视为受保护。
            if (IsProtectedAppName(firstComp)) return firstComp;
        }
        return null;
    }

    public static bool IsProtectedAppPath(string? path, IReadOnlyList<(string Path, string Name)>? roots = null)
        => ProtectedAppNameOf(path, roots) is not null;

    /// <summary>是否属于「资源类/内容类」文件——缓存目录里出现这些一律视为软件内容，**绝不删除**。</summary>
    public static bool IsBlockedFile(string? fileName)
    {
        // GetExtension returns only the last extension, with its dot. "a.PNG" is blocked because
        // the set ignores case, "a.png.tmp" is not, and a name without an extension such as
        // "index" is never blocked.
        if (string.IsNullOrWhiteSpace(fileName)) return false;
        var ext = Path.GetExtension(fileName);
        if (string.IsNullOrEmpty(ext)) return false;
        return BlockedExtensions.Contains(ext);
    }

    // 资源/配置/二进制内容类后缀（保护软件自身文件，永不删除）。仅作用于「清理阶段」的逐文件校验。
    private static readonly HashSet<string> BlockedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        // 图像/图标/字体/视频/音频
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico", ".svg", ".webp", ".tif", ".tiff", ".avif", ".heic",
        ".psd", ".dds", ".tga", ".hdr",
        ".mp3", ".mp4", ".avi", ".mov", ".mkv", ".wav", ".flac", ".ogg",
        ".ttf", ".otf", ".woff", ".woff2", ".eot",
        // 可执行/动态库/包/可执行资源
        ".exe", ".dll", ".sys", ".msi", ".drv", ".ocx", ".scr", ".jar", ".pyd",
        // 文档/表格
        ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".rtf", ".csv",
        // 游戏资源打包/编译产物
        ".pak", ".res",
        // 配置/数据库/文本设定
        ".json", ".xml", ".config", ".ini",
        ".db", ".sqlite", ".sqlite3", ".ldb", ".dat",
        ".yaml", ".yml",
        ".lock", ".manifest", ".catalog",
        // 压缩包/安装镜像
        ".zip", ".rar", ".7z", ".cab", ".iso", ".tar", ".gz",
        // 脚本资源（界面源码/样式）
        ".js", ".mjs", ".css", ".html", ".htm", ".map",
    };

    /// <summary>
    /// The lookup ignores case, so "Cache2" also matches Firefox-style "cache2" folders in the
    /// generic search.
    /// </summary>
    private static readonly HashSet<string> CacheDirNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Cache", "Code Cache", "GPUCache", "CacheStorage", "CachedData", "Cache2",
        "AppCache", "Shader Cache", "ShaderCache", "DXCache", "GLCache", "Vulkan Cache",
        "blob_storage", "Temp", "tmp", "Web Cache",
    };

    private static readonly HashSet<string> LogDirNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Logs", "Log",
    };

    private static readonly HashSet<string> DumpDirNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "CrashDumps", "Dumps", "Crashpad",
    };

    /// <summary>
    /// First-level folders with these exact names are skipped in the generic search. Chrome, Edge
    /// and Firefox caches under Google, Microsoft and Mozilla are reached only through the explicit
    /// browser pass.
    /// </summary>
    private static readonly HashSet<string> ExcludedApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft", "Google", "Mozilla", "Windows", "Application Data",
        "Huorong", "火绒", "360", "360safe", "Qihu", "Kaspersky", "Norton", "McAfee", "ESET", "Bitdefender",
        "Avast", "AVG", "AntiCheatExpert", "Tencent", "xwechat", "WeChat", "QQ", "DingTalk",
    };

    // IgnoreInaccessible + 不跟随重解析点：符号链接/无权限目录不会拖垮扫描，也不会被诱导清到 System32。
    private static readonly EnumerationOptions EnumOpts = new()
    {
        RecurseSubdirectories = true, IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };
    /// <summary>
    /// Same skip rules as EnumOpts, but lists only immediate subfolders. SafeDirs uses it at every
    /// level of the walk.
    /// </summary>
    private static readonly EnumerationOptions DirOpts = new()
    {
        RecurseSubdirectories = false, IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    // ------------------------------------------------------------------
    // 内部实现
    // ------------------------------------------------------------------

    private static IEnumerable<(string Name, string Dir, AppCacheKind Kind, string Label)> EnumerateCacheDirs()
    {
        // The walk runs eagerly inside this call and returns a filled list rather than a lazy
        // sequence.
        var found = new List<(string, string, AppCacheKind, string)>();

        // 浏览器内核缓存（显式枚举配置文件，避免深度递归）
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        foreach (var (browser, ud) in new[]
        {
            ("Google Chrome", Path.Combine(local, "Google", "Chrome", "User Data")),
            ("Microsoft Edge", Path.Combine(local, "Microsoft", "Edge", "User Data")),
        })
        {
            // The browser paths are built from LocalApplicationData even when AllowedRoots could
            // not resolve it. Scan's IsSafeCachePath check filters them afterwards.
            if (!Directory.Exists(ud)) continue;
            foreach (var profile in SafeDirs(ud))
            {
                var pn = Path.GetFileName(profile);
                // Only "Default" and names starting with "Profile " count as profiles, and both
                // comparisons are case-sensitive.
                if (pn != "Default" && !pn.StartsWith("Profile ")) continue;
                foreach (var sub in new[] { "Cache", "Code Cache", "GPUCache" })
                {
                    var d = Path.Combine(profile, sub);
                    if (Directory.Exists(d))
                        found.Add((browser, d, AppCacheKind.Browser, $"{browser} {pn} · {sub}"));
                }
            }
        }

        var firefox = Path.Combine(roaming, "Mozilla", "Firefox", "Profiles");
        if (Directory.Exists(firefox))
        {
            foreach (var prof in SafeDirs(firefox))
            {
                // Every Firefox profile folder is tried, with no name filter, and its cache2 child
                // is taken when present.
                var d = Path.Combine(prof, "cache2");
                if (Directory.Exists(d)) found.Add(("Mozilla Firefox", d, AppCacheKind.Browser, $"Firefox {Path.GetFileName(prof)} · cache2"));
            }
        }

        // 通用应用：在每个根下的「一级应用目录」里按目录名查找缓存/日志/转储目录（限定深度）。
        // 只认目录名明确是缓存/日志/转储的那一级，应用自己的其它数据目录不碰。
        foreach (var (rootPath, _) in AllowedRoots())
        {
            if (!Directory.Exists(rootPath)) continue;
            foreach (var appDir in SafeDirs(rootPath))
            {
                var appName = Path.GetFileName(appDir);
                // Empty names and excluded vendor folders are never searched.
                if (string.IsNullOrWhiteSpace(appName) || ExcludedApps.Contains(appName)) continue;
                if (IsProtectedAppName(appName)) continue; // 游戏/启动器及其分身名一律不动（删了会破坏软件本身）
                CollectRecursive(appDir, appName, depth: 1, found);
            }
        }
        return found;
    }

    private static void CollectRecursive(string dir, string appName, int depth,
        List<(string, string, AppCacheKind, string)> found)
    {
        foreach (var sub in SafeDirs(dir))
        {
            var n = Path.GetFileName(sub);
            if (MatchKind(n) is { } kind)
            {
                // The app name recorded is the first-level folder, whatever the depth of the
                // match, so Scan's protected-name test checks that folder.
                found.Add((appName, sub, kind, $"{appName} · {n}"));
                continue; // 命中后不再深入（它本身已是要被清理的对象）
            }
            if (depth < MaxScanDepth)
                CollectRecursive(sub, appName, depth + 1, found);
        }
    }

    /// <summary>
    /// Example: "GPUCache" gives App, "logs" gives Log, "Crashpad" gives CrashDump, and "Data"
    /// gives null. The three sets share no names, so the order of the checks never changes the
    /// result.
    /// </summary>
    public static AppCacheKind? MatchKind(string? dirName)
    {
        if (string.IsNullOrWhiteSpace(dirName)) return null;
        var n = dirName.Trim().ToLowerInvariant();
        if (CacheDirNames.Contains(n)) return AppCacheKind.App;
        if (LogDirNames.Contains(n)) return AppCacheKind.Log;
        if (DumpDirNames.Contains(n)) return AppCacheKind.CrashDump;
        return null;
    }

    private static (long Size, long StaleBytes, int FileCount, int StaleCount, DateTime? Newest)
        Measure(string dir, DateTime cutoff)
    {
        long size = 0, stale = 0;
        int files = 0, staleFiles = 0;
        DateTime? newest = null;
        // An unreadable folder returns all zeros and a null Newest, which makes Scan drop it as
        // below MinItemBytes.
        try
        {
            foreach (var f in Directory.EnumerateFiles(dir, "*", EnumOpts))
            {
                try
                {
                    var fi = new FileInfo(f);
                    var len = fi.Length;
                    size += len;
                    files++;
                    if (IsBlockedFile(fi.Name)) continue;   // 资源/内容文件不可清理，只做大小统计
                    var lw = fi.LastWriteTime;
                    if (lw < cutoff) { stale += len; staleFiles++; }
                    // Newest stays null when every file is guarded or the folder is empty.
                    if (newest is null || lw > newest) newest = lw;
                }
                catch { /* 文件在扫描途中消失/无权限 */ }
            }
        }
        catch { /* 整目录不可读 */ }
        return (size, stale, files, staleFiles, newest);
    }

    /// <summary>保守的内容守卫视图：非资源/配置类文件（仅清过期时还需早于截止时间）才允许删；已知资源/配置一律不删。
    /// 返回待删文件与被守卫跳过的文件数。</summary>
    private static (List<string> Files, int Guarded) FilesToDelete(string dir, DateTime cutoff, bool onlyStale)
    {
        var list = new List<string>();
        var guarded = 0;
        try
        {
            foreach (var f in Directory.EnumerateFiles(dir, "*", EnumOpts))
            {
                var name = Path.GetFileName(f);
                // Blocked files count as guarded whether or not they are stale.
                if (IsBlockedFile(name)) { guarded++; continue; }
                if (!onlyStale) { list.Add(f); continue; }
                // A file whose timestamp cannot be read is left in place.
                try { if (new FileInfo(f).LastWriteTime < cutoff) list.Add(f); } catch { }
            }
        }
        catch { }
        return (list, guarded);
    }

    /// <summary>删除文件或移入清理备份区。备份即可回退；不备份则进回收站或直接删除。返回失败（占用/无权限）数。</summary>
    private static int DeleteFiles(IReadOnlyList<string> files, bool toBin, BackupStore.BackupSession? backup = null)
    {
        int locked = 0;
        if (files.Count == 0) return 0;
        foreach (var f in files)
        {
            // Clearing attributes such as read-only first lets the later move or delete succeed. A
            // failure here is ignored, and the file may still be counted as locked later.
            try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
        }

        if (backup is not null)
        {
            // Each file that TryMove cannot move counts as locked, and neither the recycle bin nor
            // direct deletion is tried for it.
            foreach (var f in files)
                if (!backup.TryMove(f)) locked++;
            return locked;
        }

        if (toBin)
        {
            // Any file still present after the recycle-bin move is then deleted directly. Only
            // files surviving both attempts count as locked, so toBin does not guarantee that a
            // file is recoverable.
            SafeDelete.MoveToRecycleBin(files);
            foreach (var f in files)
            {
                if (StillExists(f))
                {
                    try { File.Delete(f); } catch { }
                    if (StillExists(f)) locked++;
                }
            }
            return locked;
        }

        // Each File.Delete that throws counts once as locked.
        foreach (var f in files)
        {
            try { File.Delete(f); }
            catch { locked++; }
        }
        return locked;
    }

    private static bool StillExists(string path)
    {
        // If the existence check itself throws, the file is treated as still present, so the
        // caller counts it as locked.
        try { return File.Exists(path); } catch { return true; }
    }

    private static string LabelOf(string dir)
    {
        // Example: a folder at <root>\Foo\Cache gives "Foo\Cache". With no parent name, only the
        // folder name is returned.
        var parent = Path.GetFileName(Path.GetDirectoryName(dir.TrimEnd('\\')) ?? "");
        return string.IsNullOrEmpty(parent) ? Path.GetFileName(dir.TrimEnd('\\')) : parent + "\\" + Path.GetFileName(dir.TrimEnd('\\'));
    }

    private static IEnumerable<string> SafeDirs(string dir)
    {
        // ToList forces enumeration inside the try, so access errors surface here and produce an
        // empty list instead of failing later.
        try { return Directory.EnumerateDirectories(dir, "*", DirOpts).ToList(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// App, and any value not listed, map to "app".
    /// </summary>
    private static string KindName(AppCacheKind kind) => kind switch
    {
        AppCacheKind.Browser => "browser",
        AppCacheKind.Log => "log",
        AppCacheKind.CrashDump => "crashdump",
        _ => "app",
    };

}
