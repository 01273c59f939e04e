/*
 * Copies common user folders into a timestamped backup folder and reports progress while doing so.
 * ListSources checks a fixed set of user folders and keeps those that exist and hold any bytes,
 * sizing each one with DirSize. Backup builds the target path and hands off to CopyDir. CopyDir
 * first recreates the directory tree, then lists every file with its size to get a total, then
 * copies the files one by one. Errors and cancellation come back as a BackupResult instead of
 * being thrown, and a file that fails to copy only raises the skipped count.
 */
using System.Diagnostics;

namespace Agent.System;

/// <summary>
/// Error is empty on success; Skipped is the number of files whose copy failed, and stays 0 on the
/// early-failure paths.
/// </summary>
public sealed record BackupResult(bool Success, string Target, long CopiedBytes, int Files, string Error, int Skipped = 0);

public sealed class BackupService
{
    /// <summary>列出常见用户目录及大小（MB），过滤空目录</summary>
    public IReadOnlyList<BackupSource> ListSources()
    {
        // Downloads is not read from SpecialFolder; its path is built under the profile folder
        // instead.
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var candidates = new (string Name, string Path)[]
        {
            ("桌面", Environment.GetFolderPath(Environment.SpecialFolder.Desktop)),
            ("文档", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
            ("下载", Path.Combine(profile, "Downloads")),
            ("图片", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
            ("浏览器收藏夹", Environment.GetFolderPath(Environment.SpecialFolder.Favorites)),
        };

        var list = new List<BackupSource>();
        foreach (var (name, path) in candidates)
        {
            // GetFolderPath returns an empty string for an undefined folder, so empty paths and
            // missing directories are both skipped.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) continue;
            try
            {
                long size = DirSize(path);
                // DirSize gives 0 both for a folder with no bytes and when enumeration fails, so
                // either case drops the folder.
                if (size <= 0) continue;
                list.Add(new BackupSource(name, path, size, MB(size)));
            }
            catch { /* 无权限目录，跳过 */ }
        }
        return list;
    }

    /// <summary>备份：整目录复制到 targetRoot\SysBackup_yyyyMMdd_HHmmss\&lt;目录名&gt;。
    /// 进度回调：已复制字节 / 已完成文件 / 当前文件名。</summary>
    public BackupResult Backup(string source, string targetRoot, IProgress<TransferProgress>? progress = null, CancellationToken ct = default)
    {
        try
        {
            if (!Directory.Exists(source))
                return new BackupResult(false, "", 0, 0, "源目录不存在：" + source);

            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string folderName = Path.GetFileName(source.TrimEnd('\\', '/', ' '));
            string target = Path.Combine(targetRoot, "SysBackup_" + stamp, folderName);
            Directory.CreateDirectory(target);

            (long bytes, int files, int skipped) = CopyDir(source, target, progress, ct);
            // CopyDir checks the token only before each step. A cancel that arrives during the
            // last copy therefore ends up here, keeping the target and the partial counts.
            if (ct.IsCancellationRequested)
                return new BackupResult(false, target, bytes, files, "已取消", skipped);
            return new BackupResult(true, target, bytes, files, "", skipped);
        }
        catch (OperationCanceledException)
        {
            // When cancellation is thrown from CopyDir, the partial counts and target are lost,
            // but files already copied are left on disk.
            return new BackupResult(false, "", 0, 0, "已取消");
        }
        catch (Exception ex)
        {
            return new BackupResult(false, "", 0, 0, ex.Message);
        }
    }

    /// <summary>递归复制目录树（保留结构）。progress 按文件汇报进度；ct 取消时抛 OperationCanceledException。</summary>
    private static (long bytes, int files, int skipped) CopyDir(string src, string dst, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        // Reparse points are skipped so that junctions and symlinks are not followed, which keeps
        // the walk inside the source tree. Inaccessible entries are ignored instead of throwing.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            ReturnSpecialDirectories = false,
        };

        // 1. 先建好所有子目录
        foreach (string d in Directory.EnumerateDirectories(src, "*", options))
        {
            ct.ThrowIfCancellationRequested();
            // Building the directories first also recreates empty folders, which the file pass
            // alone would never create.
            Directory.CreateDirectory(Path.Combine(dst, Path.GetRelativePath(src, d)));
        }

        // 2. 先扫一遍统计总字节数 & 文件列表(让用户看到有进度 / 估算剩余时间)
        // 这一步占用少量时间，但能让 GUI 显示确定的 % 而不是一直 0
        progress?.Report(new TransferProgress(0, 0, 0, 0, 0, "正在统计文件…"));
        var files = new List<(string path, long size)>();
        foreach (string f in Directory.EnumerateFiles(src, "*", options))
        {
            ct.ThrowIfCancellationRequested();
            long size = 0;
            // A size that cannot be read counts as 0, so totalBytes can understate the real total;
            // that file is still attempted.
            try { size = new FileInfo(f).Length; } catch { }
            files.Add((f, size));
        }
        long totalBytes = 0;
        foreach (var (_, s) in files) totalBytes += s;

        long copiedBytes = 0;
        int copiedCount = 0, skipped = 0;
        var sw = Stopwatch.StartNew();
        foreach (var (f, sz) in files)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                string target = Path.Combine(dst, Path.GetRelativePath(src, f));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(f, target, overwrite: true);
                // Adds the pre-scanned size rather than the bytes actually written, so copiedBytes
                // equals totalBytes when nothing is skipped.
                copiedBytes += sz;
                copiedCount++;
            }
            catch { skipped++; }

            // 每 50 个文件 / 每 200ms 报一次进度 (避免对 UI 刷屏)
            if (copiedCount + skipped == 1 || (copiedCount + skipped) % 50 == 0 || sw.ElapsedMilliseconds >= 200)
            {
                progress?.Report(new TransferProgress(
                    copiedBytes, totalBytes,
                    copiedCount + skipped, files.Count, skipped,
                    $"正在复制 {copiedCount + skipped}/{files.Count} 个文件"));
                // Restarting the timer measures the 200 ms from the latest report.
                sw.Restart();
            }
        }
        // 最终对齐(防漏报最后一点)
        progress?.Report(new TransferProgress(copiedBytes, totalBytes, copiedCount + skipped, files.Count, skipped, "收尾中…"));

        // Only successful copies are counted in files, so files plus skipped equals the number of
        // listed files.
        return (copiedBytes, copiedCount, skipped);
    }

    private static long DirSize(string dir)
    {
        try
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            return Directory.EnumerateFiles(dir, "*", options)
                .Sum(f => { try { return new FileInfo(f).Length; } catch { return 0L; } });
        }
        catch { return 0; }
    }

    /// <summary>
    /// Divides by 1024×1024 with one decimal place; for example, 1_572_864 bytes gives 1.5 MB, with
    /// the decimal separator following the current culture.
    /// </summary>
    private static string MB(long bytes) => (bytes / 1_048_576.0).ToString("F1") + " MB";
}
