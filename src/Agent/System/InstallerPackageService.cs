/*
 * Finds installer-type files (by extension) under the user's Downloads folder and the ProgramData
 * "Package Cache" folder, and deletes chosen ones. Scan walks both roots, totals every matching
 * non-empty file, and returns the largest entries for display. Clean accepts a list of paths from
 * a caller. It re-checks each path through IsAllowed and an existence test, then removes the files
 * one by one through TryRemove, reporting progress as it goes. AllowedRoots is built once, on
 * first use of the type, and is shared by IsAllowed and Scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Agent.System;

public sealed record InstallerPackageItem(
    string Path,
    long SizeBytes,
    DateTime LastWriteUtc,
    string Category,
    string CategoryLabel);

public sealed record InstallerPackageScanResult(
    long TotalBytes,
    int ItemCount,
    IReadOnlyList<InstallerPackageItem> Items,
    IReadOnlyList<string> Roots);

public sealed record InstallerPackageCleanResult(
    long FreedBytes,
    int ItemCount,
    IReadOnlyList<string> FreedPaths,
    int Skipped,
    string? Warning);

public sealed class InstallerPackageService
{
    // 安装包类扩展名（只搜这些，避免误触文档/源码）。
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".msi", ".msix", ".msixbundle", ".appx", ".msp", ".mst", ".iso", ".cab", ".wim",
    };

    // 合法目录根（绝对路径与类别）：下载目录 + 安装包缓存。
    private static readonly (string Root, PackageCategory Category, string Label)[] AllowedRoots = BuildRoots();

    private static (string Root, PackageCategory Category, string Label)[] BuildRoots()
    {
        var list = new List<(string, PackageCategory, string)>();

        // 用户下载
        string downloads = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads");
        list.Add((downloads, PackageCategory.UserDownload, "用户下载"));

        // 安装包缓存（ProgramData\Package Cache）
        string packageCache = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Package Cache");
        list.Add((packageCache, PackageCategory.InstallerCache, "安装包缓存"));

        // Roots are made absolute and lose any trailing backslash, so IsAllowed can append exactly
        // one separator when it matches a prefix.
        return list
            .Select(t => (Root: Path.GetFullPath(t.Item1).TrimEnd('\\'), t.Item2, t.Item3))
            .ToArray();
    }

    /// <summary>
    /// 路径是否位于受信任根目录下（前端不能信任任意路径）。
    /// 要求：扩展名在白名单内 + 位于 AllowedRoots 下面。
    /// </summary>
    public static bool IsAllowed(string fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath)) return false;
        string norm;
        // A malformed path makes GetFullPath throw, and that is treated as not allowed.
        try { norm = Path.GetFullPath(fullPath).TrimEnd('\\'); }
        catch { return false; }

        var ext = Path.GetExtension(norm);
        if (string.IsNullOrEmpty(ext)) return false;
        if (!Extensions.Contains(ext)) return false;

        foreach (var (root, _, _) in AllowedRoots)
        {
            // An exact match with a root is rejected. The loop then moves on to the next root, and
            // if no root matches the result is false.
            if (string.Equals(norm, root, StringComparison.OrdinalIgnoreCase))
                return false; // 根目录本身不允许清理
            // Adding the separator stops a sibling folder from passing. For example,
            // "<profile>\Downloads2\a.exe" fails, while "<profile>\Downloads\sub\a.exe" passes.
            if (norm.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    public InstallerPackageScanResult Scan()
    {
        var items = new List<InstallerPackageItem>();
        var roots = new List<string>();
        long total = 0;
        int count = 0;

        // Reparse points are skipped and depth is capped at 6. Inaccessible folders are ignored
        // rather than thrown on.
        var opts = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            MaxRecursionDepth = 6,
        };

        foreach (var (root, cat, label) in AllowedRoots)
        {
            // Every root is listed in the result, even one that does not exist on this machine.
            roots.Add(root);
            if (!Directory.Exists(root)) continue;
            try
            {
                foreach (var file in Directory.EnumerateFiles(root, "*", opts))
                {
                    var ext = Path.GetExtension(file);
                    if (!Extensions.Contains(ext)) continue;
                    try
                    {
                        var fi = new FileInfo(file);
                        // Zero-length files are left out of the totals and the items.
                        if (fi.Length <= 0) continue;
                        total += fi.Length;
                        count++;
                        items.Add(new InstallerPackageItem(
                            file, fi.Length, fi.LastWriteTimeUtc, cat.ToString(), label));
                    }
                    catch { /* 单文件读取失败不影响整体 */ }
                    // This break only leaves the current root's loop, so the next root is still
                    // enumerated. TotalBytes and ItemCount cover every file accepted before each
                    // break.
                    if (items.Count > 2000) break; // 项数保护，避免表格过大
                }
            }
            catch { /* 单目录失败不影响整体 */ }
        }

        // 大文件优先
        items.Sort((a, b) => b.SizeBytes.CompareTo(a.SizeBytes));
        // Only the 200 largest files are returned, while TotalBytes and ItemCount still count all
        // accepted files.
        var largest = items.Take(200).ToList();
        return new InstallerPackageScanResult(total, count, largest, roots);
    }

    /// <summary>
    /// 清理选中的安装包。
    /// 每个路径都会再次经过 IsAllowed 复核（前端不能绕过扫描结果直接指向任意文件）。
    /// 默认走回收站（SafeDelete.MoveToRecycleBin），File.Delete 作为兜底。
    /// </summary>
    public InstallerPackageCleanResult Clean(
        IReadOnlyList<string> paths,
        bool recycleToBin = true,
        IProgress<TransferProgress>? progress = null,
        CancellationToken ct = default)
    {
        // A null list is treated as empty. Empty input skips the early return and yields zero
        // results with no warning.
        paths ??= [];

        var allowed = paths.Where(p => IsAllowed(p) && SafeExists(p)).ToList();
        // When paths were given but none pass, nothing is deleted and a warning is returned.
        if (paths.Count > 0 && allowed.Count == 0)
        {
            return new InstallerPackageCleanResult(
                0, 0, Array.Empty<string>(), 0,
                "所选路径未通过安全校验（只允许清理下载目录与安装包缓存里的安装包文件），已取消清理。");
        }

        long freed = 0;
        int skipped = 0;
        var deletedPaths = new List<string>();
        int processed = 0;
        long totalBytes = 0;
        // The total for progress is measured once before any removal. Each file is measured again
        // just before it is removed.
        foreach (var p in allowed)
            totalBytes += SafeSize(p);

        foreach (var path in allowed)
        {
            // On cancellation an exception is thrown, and files already removed stay removed.
            ct.ThrowIfCancellationRequested();
            processed++;
            progress?.Report(new TransferProgress(freed, totalBytes, processed, allowed.Count,
                skipped, $"删除安装包（{processed}/{allowed.Count}）…", null));
            // Clearing attributes such as read-only lets the later delete succeed. A failure here
            // is ignored.
            try { File.SetAttributes(path, FileAttributes.Normal); } catch { }

            var size = SafeSize(path);
            if (TryRemove(path, recycleToBin))
            {
                freed += size;
                deletedPaths.Add(path);
            }
            else skipped++;
        }

        // The warning only appears when some paths were dropped by the pre-filter. Files skipped
        // during removal are reported through Skipped instead.
        string? warn = paths.Count > 0 && allowed.Count < paths.Count
            ? "部分路径未通过安全校验已被跳过（只允许清理下载目录与安装包缓存里的安装包文件）。"
            : null;
        return new InstallerPackageCleanResult(freed, deletedPaths.Count, deletedPaths, skipped, warn);
    }

    private static bool TryRemove(string path, bool recycleToBin)
    {
        try
        {
            if (recycleToBin)
            {
                SafeDelete.MoveToRecycleBin(path);
                // 文件回收站对只读/锁定文件失败却不抛异常，是潜在的“伪成功”（UI 会以为删了，下次扫描又回出来）。
                // 移入回收站尚未确认成功 → 校验并兜底一次永久删除，统一由下面的存在性检查给出真实结果。
                if (!File.Exists(path)) return true;
                File.Delete(path);
                // Success is judged by the file no longer existing, not by the absence of an
                // exception.
                return !File.Exists(path);
            }
            File.Delete(path);
            return !File.Exists(path);
        }
        catch { return false; }
    }

    private static bool SafeExists(string path)
    {
        try { return File.Exists(path); }
        catch { return false; }
    }

    private static long SafeSize(string path)
    {
        try { return new FileInfo(path).Length; }
        catch { return 0; }
    }
}
