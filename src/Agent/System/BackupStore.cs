/*
 * Moves files and folders into a backup folder at the root of each source's own drive, with one
 * folder per session GUID, and records every move in a manifest signed with HMAC-SHA256.
 * BeginSession creates a BackupSession; its TryMove calls fill the manifest in memory, and Commit
 * hands it to SaveManifest, which writes manifest.json into every backup root that holds the
 * session folder. Rollback, ListSessions, the purge methods and PurgeExpired read manifests back
 * through LoadManifest, which searches every ready fixed drive and discards any manifest whose
 * signature does not match. Every mutation first takes a WriteLease (process-wide semaphore, then
 * a named mutex) and releases it in reverse order. The instance lock _sync guards manifest reads
 * and directory scans inside that lease. A root override replaces all drive roots with one folder
 * and skips the named mutex.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Agent.Security;

namespace Agent.System;

/// <summary>
/// 受控备份 / 回退区（"离开官道"并留退路）。备份放在被操作目标自己那块盘的根下
/// （X:\SysOptimizerBackup\&lt;会话 Id&gt;），每个会话一份签名清单 manifest.json。
/// 回退/清理会**跨所有固定盘**的备份区定位清单。
///
/// 并发保护：进程内 <see cref="_sync"/>（清单内存结构）+ 进程内闸门 <see cref="MutateGate"/>
/// + 跨进程 <see cref="ProcMutex"/>（整段写/删/Commit/Rollback），防两个进程同时操作备份区时互相删穿。
/// </summary>
public sealed class BackupStore
{
    /// <summary>
    /// Folder name created directly under each drive root; session folders sit beneath it, named by
    /// the session GUID in "N" format.
    /// </summary>
    public const string DirName = "SysOptimizerBackup";
    /// <summary>
    /// Default age limit and default keep count for PurgeExpired.
    /// </summary>
    public const int RetentionDays = 7;   // 过期阈值
    public const int KeepLastSessions = 5; // 最近 N 次备份永不删

    /// <summary>
    /// Whitespace or empty input is stored as null. When set, RootFor, SessionRoots and
    /// SaveManifest all use this single folder, and AcquireWrite holds only the in-process gate.
    /// </summary>
    private readonly string? _rootOverride;                      // 测试用覆盖（null = 按目标所在盘根）
    /// <summary>
    /// The constructor replaces zero or negative values with the ten-minute default, so a lease
    /// wait can never be instant or infinite by accident.
    /// </summary>
    private readonly TimeSpan _leaseTimeout;                     // 写租约等待超时；测试可短时超时
    /// <summary>
    /// Per-instance lock. Two BackupStore instances do not share it; exclusion between them comes
    /// only from the static MutateGate.
    /// </summary>
    private readonly object _sync = new();

    // 备份区写/删/Commit/Rollback 的跨进程互斥名（Global + Local 双名，见 ProcMutex）。
    private static Mutex? _procMutex;
    /// <summary>
    /// Stays 0 until the first ProcMutex read. CompareExchange flips it to 1, so creation is
    /// attempted only once per process, and a failed attempt is not retried.
    /// </summary>
    private static int _procMutexInit;
    private const string ProcMutexNameGlobal = @"Global\SysOptimizer_BackupMutate";
    private const string ProcMutexNameLocal = @"Local\SysOptimizer_BackupMutate";

    private static readonly TimeSpan DefaultWriteLeaseTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Used both to write manifest.json and to build the signed text in ComputeSig. Changing these
    /// options changes every recomputed signature, so existing manifests would then fail VerifySig.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
    /// <summary>
    /// Static binary semaphore shared by every instance in the process. It is always the first step
    /// of a write lease.
    /// </summary>
    private static readonly SemaphoreSlim MutateGate = new(1, 1);
    /// <summary>
    /// Derived once at type initialisation from the machine name. A manifest copied to a machine
    /// with a different name fails verification there.
    /// </summary>
    private static readonly byte[] _manifestKey = DeriveManifestKey();
    /// <summary>
    /// Recursive walk that skips reparse points, so junctions and symlinks inside a backup folder
    /// are neither followed nor descended into. Unreadable folders are skipped instead of throwing.
    /// </summary>
    private static readonly EnumerationOptions RecurseOpts = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };
    /// <summary>
    /// Lookup set used by SafeName for each character of a backed-up name.
    /// </summary>
    private static readonly HashSet<char> invalidChars = new(Path.GetInvalidFileNameChars());

    /// <summary>
    /// 进程级备份区跨进程互斥（只在第一次访问时创建）。
    /// 先尝试 Global 名，失败降级 Local（仅同会话），再失败为空（依赖进程内闸门，记日志）。
    /// </summary>
    private static Mutex? ProcMutex
    {
        get
        {
            // Only the first caller attempts creation; every later caller gets the cached result,
            // which stays null if both names failed.
            if (Interlocked.CompareExchange(ref _procMutexInit, 1, 0) != 0) return _procMutex;
            foreach (var cand in new[] { ProcMutexNameGlobal, ProcMutexNameLocal })
            {
                // Opens the named mutex if it exists, or creates it, without taking ownership;
                // ownership is taken later by WaitOne in AcquireWrite. A failure here falls
                // through to the Local name.
                try { _procMutex = new Mutex(false, cand); break; }
                catch (Exception ex) { AppLog.Warn($"备份区互斥 {cand} 创建失败：{ex.Message}"); }
            }
            if (_procMutex is null)
                AppLog.Warn("备份区跨进程互斥全部创建失败，降级为仅进程内互斥（跨会话并发不再受保护）");
            return _procMutex;
        }
    }

    /// <summary>
    /// 获取备份区写/删/Commit/Rollback 的显式写租约。
    /// 先进进程内闸门，无 root override 时再取 named mutex；闸门超时或互斥超时即抛
    /// <see cref="BackupBusyException"/>（fail-closed，不隐式放行）。Dispose 反向释放；
    /// AbandonedMutexException 视为成功获取（持有方已崩溃）。
    /// </summary>
    private WriteLease AcquireWrite()
    {
        // The gate is taken first; on timeout nothing is held yet, so throwing leaves no state to
        // undo.
        if (!MutateGate.Wait(_leaseTimeout))
        {
            AppLog.Warn("备份区进程内闸门等待超时，拒绝本次写入（fail-closed）");
            throw new BackupBusyException("本机另一个任务正在操作备份区（可能是正在进行的清理或回退），请等它结束后重试。为避免数据损坏，本次操作未执行。");
        }
        // With a root override or no mutex available, the lease holds only the gate, and
        // WriteLease(false) tells Dispose not to release a mutex.
        var named = _rootOverride is null ? ProcMutex : null;
        if (named is null) return new WriteLease(false);
        bool ok;
        try { ok = named.WaitOne(_leaseTimeout); }
        catch (AbandonedMutexException) { ok = true; }
        if (!ok)
        {
            // The caller never receives a lease to dispose on this path, so the gate acquired
            // above must be given back here.
            MutateGate.Release();
            AppLog.Warn("备份区跨进程互斥等待超时，拒绝本次写入（fail-closed）");
            throw new BackupBusyException("备份区正在被另一个进程（可能是托盘或计划任务）操作，请等它结束后重试。为避免数据损坏，本次操作未执行。");
        }
        return new WriteLease(true);
    }

    /// <summary>
    /// 写租约：Dispose 时释放 named mutex（若持有）与进程内闸门。
    /// </summary>
    private sealed class WriteLease : IDisposable
    {
        private readonly bool _holdsMutex;
        public WriteLease(bool holdsMutex) => _holdsMutex = holdsMutex;
        public void Dispose()
        {
            // ReleaseMutex only works on the thread that called WaitOne; errors are swallowed so
            // the gate below is still released.
            if (_holdsMutex) { try { ProcMutex?.ReleaseMutex(); } catch { } }
            // The gate is released last, the reverse of acquisition order.
            MutateGate.Release();
        }
    }

    public BackupStore(string? rootOverride = null) : this(rootOverride, DefaultWriteLeaseTimeout) { }

    internal BackupStore(string? rootOverride, TimeSpan leaseTimeout)
    {
        _rootOverride = string.IsNullOrWhiteSpace(rootOverride) ? null : rootOverride;
        // Example: TimeSpan.Zero or -1s becomes ten minutes, while 50ms stays 50ms (used by tests
        // to hit the busy path quickly).
        _leaseTimeout = leaseTimeout <= TimeSpan.Zero ? DefaultWriteLeaseTimeout : leaseTimeout;
    }

    /// <summary>
    /// 开始一次清理会话的备份（独立目录编号）；清理逻辑对它 TryMove，
    /// 结束时 Commit 落清单。
    /// </summary>
    public BackupSession BeginSession(string tier, IReadOnlyList<string> allowedRoots)
        => new(this, Guid.NewGuid(), tier, allowedRoots);

    // ---- 路径解析：目标所在盘上的备份区 ----

    internal string? RootFor(string sourcePath)
    {
        if (_rootOverride is not null) return _rootOverride; // 测试：使用覆盖根
        try
        {
            // Relative paths are resolved against the current directory first. Example:
            // "D:\Games\cache" gives "D:\" and then "D:\" plus DirName. Any resolution error
            // returns null, and TryMove then reports the path as skipped.
            var vol = Path.GetPathRoot(Path.GetFullPath(sourcePath)); // "C:\" / "D:\"
            return string.IsNullOrEmpty(vol) ? null : Path.Combine(vol, DirName);
        }
        catch { return null; }
    }

    // ---- 写 manifest（刷新 Sig 后原子落一份清单；各备份根下已存在会话目录的均写入） ----

    private void SaveManifest(BackupManifest m)
    {
        // Without an override, the roots come from the drives of the entries' backup paths, so a
        // session with no entries yields no roots and writes no manifest.
        IEnumerable<string> roots = _rootOverride is null
            ? m.Entries.Select(e => RootFor(e.BackupPath) ?? string.Empty)
                .Where(r => r.Length > 0).Distinct()
            : new[] { _rootOverride };
        foreach (var root in roots)
        {
            var dir = Path.Combine(root, m.Id.ToString("N"));
            // Only roots where TryMove created the session folder receive a copy; other drives are
            // skipped.
            if (!Directory.Exists(dir)) continue;
            // The signature is refreshed before each write so it matches the current Committed and
            // RolledBack flags. A failure on one drive is logged and does not stop the others.
            try { m.Sig = ComputeSig(m); AtomicFile.WriteAllText(Path.Combine(dir, "manifest.json"),
                JsonSerializer.Serialize(m, JsonOpts)); }
            catch (Exception ex) { AppLog.Warn("写 manifest 失败：" + ex.Message); }
        }
    }

    /// <summary>
    /// 备份区清单完整性签名密钥：由固定盐 + 机器名经 HMAC-SHA256 派生。
    /// 纵深兜底，不是强加密。
    /// </summary>
    private static byte[] DeriveManifestKey()
    {
        // Key = HMAC over (fixed text plus machine name), keyed with a fixed text; "unknown"
        // stands in when the machine name is null.
        var salt = "SysOptimizer-Manifest-Integrity-v1:" + (Environment.MachineName ?? "unknown");
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes("SysOptimizer-Manifest-Key-v1"));
        return h.ComputeHash(Encoding.UTF8.GetBytes(salt));
    }

    private static string ComputeSig(BackupManifest m)
    {
        // The signed text is this anonymous object's JSON: Id, Tier, the two flags, AllowedRoots
        // and four fields per entry. Sig and CreatedAt are outside it. Any change to these fields
        // needs a new signature, which SaveManifest supplies.
        var core = JsonSerializer.Serialize(new
        {
            m.Id,
            m.Tier,
            m.Committed,
            m.RolledBack,
            m.AllowedRoots,
            Entries = m.Entries.Select(e => new { e.OriginalPath, e.BackupPath, e.Kind, e.SizeBytes }).ToList(),
        }, JsonOpts);
        using var h = new HMACSHA256(_manifestKey);
        // Produces uppercase hex; VerifySig compares without regard to case.
        return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(core)));
    }

    /// <summary>签名核对：清零 Sig 后重算，与落盘 Sig 一致才可信。篡改（如改 AllowedRoots 扩大还原范围）会使签名不符，视为无可恢复记录。</summary>
    private static bool VerifySig(BackupManifest m)
    {
        var saved = m.Sig;
        m.Sig = null;
        var recomputed = ComputeSig(m);
        // Sig is put back, so the caller's manifest object is unchanged after checking.
        m.Sig = saved;
        return string.Equals(saved, recomputed, StringComparison.OrdinalIgnoreCase);
    }

    // ---- 回退（主动） ----

    public RollbackResult Rollback(Guid sessionId)
    {
        // The lease is held for the whole restore loop and the final manifest save.
        using var _ = AcquireWrite();
        BackupManifest? m;
        lock (_sync) { m = LoadManifest(sessionId); }
        // A missing or unverifiable manifest gives an all-zero result and moves nothing.
        if (m is null) return new RollbackResult(sessionId, 0, 0, 0, 0, DateTime.Now);

        int restored = 0, alreadyPresent = 0, skipped = 0;
        long restoredBytes = 0;
        // Entries are restored newest first. Example: if C:\a\b.txt was moved as entry 1 and later
        // C:\a as entry 2, restoring C:\a first lets b.txt return into it. Forward order would
        // create C:\a as a parent folder, and the directory entry would then be counted as already
        // present.
        foreach (var e in m.Entries.AsEnumerable().Reverse())
        {
            // 清单校验：原始路径不在本次会话声明的 allowedRoots 白名单内（被篡改）则跳过不恢复，千不可把备份内容 Move 到清单外的任意位置。
            if (!IsAllowedOriginal(m, e.OriginalPath)) { skipped++; continue; }
            // 备份内容已不在则跳过；原位置已有（上次回退已还原）的计为已在原位。
            if (!File.Exists(e.BackupPath) && !Directory.Exists(e.BackupPath)) { if (StillExists(e.OriginalPath)) alreadyPresent++; else skipped++; continue; }
            try
            {
                // An existing original is never overwritten; it is counted as already in place.
                if (StillExists(e.OriginalPath)) { alreadyPresent++; continue; }
                var parent = Path.GetDirectoryName(e.OriginalPath);
                // Missing parent folders are recreated so the move has a destination.
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                // The entry is treated as a directory if it was recorded as "dir" or if its backup
                // is currently a folder.
                if (e.Kind == "dir" || Directory.Exists(e.BackupPath)) Directory.Move(e.BackupPath, e.OriginalPath);
                else File.Move(e.BackupPath, e.OriginalPath);
                restored++;
                restoredBytes += e.SizeBytes;
            }
            catch (Exception ex) { skipped++; AppLog.Warn("还原失败 " + e.OriginalPath + "：" + ex.Message); }
        }

        // RolledBack is set and re-signed only when nothing was skipped; already-present entries
        // do not block it. A second rollback counts entries whose backup is gone as already
        // present if the original exists.
        lock (_sync) { if (skipped == 0) { m.RolledBack = true; SaveManifest(m); } }
        return new RollbackResult(sessionId, restored, alreadyPresent, skipped, restoredBytes, DateTime.Now);
    }

    /// <summary>
    /// 备份还原目标白名单校验：目标路径是否落在该会话声明的允许根之内（篡改清单防护）。
    /// 只认与根相等或以"根\"开头（大小写不敏感），避免互为前缀的路径（如 C:\Xen 与 C:\XenXera）误判为根内。
    /// </summary>
    private static bool IsAllowedOriginal(BackupManifest m, string originalPath)
    {
        // Example: the root "D:\Temp\" is trimmed to "D:\Temp" and a separator is appended, so
        // "D:\Temp\x" matches while "D:\Temp2\x" does not. The Equals test uses the root exactly
        // as stored.
        foreach (var root in m.AllowedRoots)
            if (originalPath.Equals(root, StringComparison.OrdinalIgnoreCase) ||
                originalPath.StartsWith(root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static bool StillExists(string path)
    {
        try { return File.Exists(path) || Directory.Exists(path); } catch { return true; } // 保守：无法判定按"还在"
    }

    // ---- 列表 / 用量 / 删除 ----

    /// <summary>所有已提交会话，跨 <see cref="SessionRoots"/>（按 CreatedAt 倒序）；多盘会话只列一次。</summary>
    public IReadOnlyList<BackupSessionSummary> ListSessions()
    {
        // Rows arrive newest first. DistinctBy keeps the first row per Id, so a session spread
        // over several drives appears once, with the DriveRoot of the first matching root.
        lock (_sync) { return ListSessionsNoLock().DistinctBy(s => s.Id).ToList(); }
    }

    /// <summary>备份区总占用，跨 <see cref="SessionRoots"/>；多盘会话只计一次。</summary>
    public long TotalUsage() => ListSessions().Sum(s => s.BackupBytes);

    /// <summary>删除一个备份会话（显式操作）：删除目录即失去可回退性。</summary>
    public long Purge(Guid sessionId) => PurgeWithProgress(sessionId, false).FreedBytes;

    /// <summary>删除全部备份会话；跨所有固定盘，并删除空的备份根目录。</summary>
    public long PurgeAll() => PurgeWithProgress(null, true).FreedBytes;

    /// <summary>
    /// 带进度的备份删除：sessionId 有值时只删该会话；null 时删备份区下所有目录。
    /// 未提交且较新（1 天内）的会话始终保留。无目标时直接返回，不扫描文件。
    /// </summary>
    public PurgeOutcome PurgeWithProgress(Guid? sessionId, bool all,
        IProgress<TransferProgress>? progress = null, CancellationToken ct = default)
    {
        using var _ = AcquireWrite();
        // Target collection and deletion both run inside one lease, so another writer cannot add
        // files between the scan and the delete.
        var targets = CollectPurgeTargets(sessionId, all);
        if (targets.Count == 0) return new PurgeOutcome(0, 0, 0, 0, 0); // 无可删目标，不扫整盘
        return PurgeTargets(targets, all, progress, ct);
    }

    private List<string> CollectPurgeTargets(Guid? sessionId, bool all)
    {
        var targets = new List<string>();
        lock (_sync)
        {
            foreach (var back in SessionRoots())
            {
                if (!Directory.Exists(back)) continue;
                foreach (var sd in SafeDirs(back))
                {
                    // With a session id, only the folder whose name parses to that GUID is taken.
                    // With null, every subfolder is taken, including names that are not GUIDs.
                    var isGuid = Guid.TryParse(Path.GetFileName(sd), out var sid);
                    if (sessionId is not null)
                    {
                        if (!isGuid || sid != sessionId.Value) continue;
                    }
                    // 未提交且较新的会话保留（可能仍在写入）。
                    if (isGuid && LoadManifest(sid) is not { Committed: true } && IsFresh(sd)) continue;
                    targets.Add(sd);
                }
            }
        }
        return targets;
    }

    private static bool IsFresh(string dir, int days = 1)
    {
        // If the write time cannot be read, the folder counts as fresh and is kept.
        try { return DateTime.Now - Directory.GetLastWriteTime(dir) < TimeSpan.FromDays(days); } catch { return true; }
    }

    private PurgeOutcome PurgeTargets(List<string> targets, bool removeEmptyRoots,
        IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        var files = new List<(string Path, long Bytes)>();
        long totalBytes = 0;
        // Phase 1 lists every file and its size before any deletion, so progress can be reported
        // as a fraction of known bytes. Files whose size cannot be read count as 0 bytes.
        for (int i = 0; i < targets.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                foreach (var f in Directory.EnumerateFiles(targets[i], "*", RecurseOpts))
                {
                    ct.ThrowIfCancellationRequested();
                    long sz = 0; try { sz = new FileInfo(f).Length; } catch { }
                    files.Add((f, sz)); totalBytes += sz;
                }
            }
            catch (Exception ex) { AppLog.Warn("扫描备份目录失败 " + targets[i] + "：" + ex.Message); }
            // The scan phase uses 0–20 percent. Example with 4 targets: 5, 10, 15, 20.
            progress?.Report(new TransferProgress(totalBytes, 0, i + 1, targets.Count,
                0, $"扫描备份区（{i + 1}/{targets.Count}）…",
                Math.Min(20, (i + 1) * 20 / targets.Count)));
        }

        long freed = 0; int deleted = 0, skipped = 0, denied = 0, inUse = 0;
        var failed = new List<(string Path, long Bytes, string Reason)>();
        var sw = Stopwatch.StartNew();
        // Phase 2 deletes file by file. Bytes count as freed only for files actually deleted.
        foreach (var (path, bytes) in files)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Files that vanished after the scan are neither deleted nor skipped.
                if (!File.Exists(path)) continue;
                if (TryDeleteFile(path, out var why)) { freed += bytes; deleted++; }
                else
                {
                    skipped++;
                    if (why == "denied") denied++; else if (why == "inuse") inUse++;
                    failed.Add((path, bytes, why));
                }
            }
            catch { skipped++; }
            // Progress is throttled to roughly one report per 200ms, plus a report when every
            // listed file has been counted.
            if (deleted + skipped == files.Count || sw.ElapsedMilliseconds > 200)
            {
                sw.Restart();
                progress?.Report(new TransferProgress(freed, totalBytes, deleted, files.Count,
                    skipped, $"删除备份文件（{deleted}/{files.Count}）…"));
            }
        }

        if (failed.Count > 0)
        {
            progress?.Report(new TransferProgress(freed, totalBytes, deleted, files.Count,
                skipped, $"重置权限并重试 {failed.Count} 个受保护文件…", 95));
            // Phase 3: folder permissions are reset, then only the failed files are retried. A
            // success moves the file from skipped back to deleted and undoes its denied or in-use
            // count.
            foreach (var dir in targets) ResetBackupAcl(dir);
            foreach (var (path, bytes, reason) in failed.ToList())
            {
                ct.ThrowIfCancellationRequested();
                if (TryDeleteFile(path, out _)) { freed += bytes; deleted++; skipped--; if (reason == "denied") denied--; else if (reason == "inuse") inUse--; }
            }
        }

        progress?.Report(new TransferProgress(freed, totalBytes, deleted, files.Count,
            skipped, "清理目录结构…", 99));
        foreach (var back in targets)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Phase 4 removes empty subfolders, longest path first, so children go before
                // their parents. Folders that still hold files stay.
                foreach (var sub in Directory.EnumerateDirectories(back, "*", RecurseOpts)
                    .OrderByDescending(d => d.Length).ToList())
                {
                    try { if (Directory.Exists(sub) && !Directory.EnumerateFileSystemEntries(sub).Any()) Directory.Delete(sub, false); }
                    catch { }
                }
            }
            catch { }
        }
        int remainingDirs = 0;
        foreach (var back in targets)
        {
            // Each target is removed only if empty; remainingDirs counts targets still present,
            // whether emptied or not.
            try { if (Directory.Exists(back) && !Directory.EnumerateFileSystemEntries(back).Any()) Directory.Delete(back, false); }
            catch { }
            if (Directory.Exists(back)) remainingDirs++;
        }
        // Only PurgeAll passes true here; the other purge paths leave empty backup roots in place.
        if (removeEmptyRoots)
            lock (_sync)
                foreach (var back in SessionRoots()) // 删除已空的备份根目录
                {
                    try { if (Directory.Exists(back) && !Directory.EnumerateFileSystemEntries(back).Any()) Directory.Delete(back, false); }
                    catch { }
                }

        progress?.Report(new TransferProgress(freed, totalBytes, deleted, files.Count,
            skipped, "完成", 100));
        return new PurgeOutcome(freed, deleted, skipped, targets.Count, remainingDirs, denied, inUse);
    }

    private static bool TryDeleteFile(string path, out string reason)
    {
        reason = "";
        // The read-only attribute is cleared first, because File.Delete refuses read-only files.
        // The reason strings "denied", "inuse" and "other" drive the counters in PurgeTargets.
        try { var fi = new FileInfo(path); if (fi.IsReadOnly) { try { fi.IsReadOnly = false; } catch { } } File.Delete(path); return true; }
        catch (UnauthorizedAccessException) { reason = "denied"; return false; }
        catch (IOException) { reason = "inuse"; return false; }
        catch { reason = "other"; return false; }
    }

    private static void ResetBackupAcl(string dir)
    {
        try
        {
            // Runs the system icacls tool, taken from the system folder only. If it is absent, the
            // retry phase proceeds with unchanged permissions.
            var icacls = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "icacls.exe");
            if (!File.Exists(icacls)) return;
            var psi = new ProcessStartInfo(icacls) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            // Resets ACLs to inherited defaults recursively, quietly, continuing past errors.
            // ArgumentList passes each argument separately, so a path with spaces needs no manual
            // quoting.
            psi.ArgumentList.Add(dir); psi.ArgumentList.Add("/reset"); psi.ArgumentList.Add("/T"); psi.ArgumentList.Add("/Q"); psi.ArgumentList.Add("/C");
            using var p = Process.Start(psi);
            // Waits up to 20 seconds per folder, then kills the process so a purge cannot hang
            // here.
            if (p is not null && !p.WaitForExit(20000)) p.Kill();
        }
        catch (Exception ex) { AppLog.Warn("重置备份区权限失败 " + dir + "：" + ex.Message); }
    }

    /// <summary>删除过期备份会话：创建时间超过 retentionDays 且不是最近 keepLast 个；另清掉超过 24 小时、无有效清单的孤立会话目录。跨 <see cref="SessionRoots"/>。</summary>
    public long PurgeExpired(int retentionDays = RetentionDays, int keepLast = KeepLastSessions)
    {
        using var _ = AcquireWrite();
        // Example: with the default 7 days and now on the 10th, sessions created before the same
        // time on the 3rd are candidates.
        var cut = DateTime.Now.AddDays(-retentionDays);
        var toPurge = new List<string>();
        lock (_sync)
        {
            var all = ListSessionsNoLock(); // 跨所有固定盘根，按 CreatedAt 倒序
            // Every committed, verified session id. The orphan pass below uses it to tell
            // manifest-backed folders from leftovers.
            var keep = all.Select(s => s.Id).ToHashSet();
            // keepLast counts distinct committed sessions across all drives, newest first; with 8
            // sessions and keepLast 5, only the 3 oldest can go, and only if created before the
            // cutoff.
            var recent = all.Select(s => s.Id).Distinct().Take(keepLast).ToHashSet();
            // Iterates per-drive rows, so an expired session loses its folder on every drive it
            // used.
            foreach (var s in all.Where(s => !recent.Contains(s.Id) && s.CreatedAt < cut))
            {
                var dir = Path.Combine(s.DriveRoot, s.Id.ToString("N")); // 按 DriveRoot 取会话目录
                if (Directory.Exists(dir)) toPurge.Add(dir);
            }
            // 会话目录里有但清单丢失/损坏/未提交的，也按时限清掉。
            foreach (var back in SessionRoots())
            {
                if (!Directory.Exists(back)) continue;
                foreach (var sd in SafeDirs(back))
                {
                    if (!Guid.TryParse(Path.GetFileName(sd), out var sid)) continue;
                    if (keep.Contains(sid)) continue; // 有（有效）清单
                    try
                    {
                        var lw = Directory.GetLastWriteTime(sd);
                        // Example: a GUID folder with no valid committed manifest, last written 30
                        // hours ago, is purged; one written 5 hours ago survives.
                        if (lw < DateTime.Now.AddDays(-1)) toPurge.Add(sd); // 孤目录先 24h 后清，防并发写还没落清单时被清
                    }
                    catch { }
                }
            }
        }
        if (toPurge.Count == 0) return 0;
        // Case-insensitive de-duplication ensures each folder is deleted and counted once. This
        // pass reports no progress, cannot be cancelled, and keeps empty backup roots.
        return PurgeTargets(toPurge.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), false, null, default).FreedBytes;
    }

    // ---- 内部 ----

    /// <summary>备份可能存在的固定盘根集合：每块就绪的固定盘 X:\SysOptimizerBackup；覆盖根仅为单元测试。</summary>
    private IReadOnlyList<string> SessionRoots()
    {
        // Only ready fixed drives are scanned, so backups on removable or network drives are not
        // found. An error while listing drives yields whatever was collected so far.
        if (_rootOverride is not null) return new[] { _rootOverride };
        var roots = new List<string>(); // 清理/回退会跨所有固定盘找备份
        try
        {
            foreach (var d in DriveInfo.GetDrives())
                if (d.DriveType == DriveType.Fixed && d.IsReady) roots.Add(Path.Combine(d.Name, DirName));
        }
        catch { }
        return roots;
    }

    /// <summary>与 ListSessions 同，但多盘会话每盘一行；调用方须已持 <see cref="_sync"/>。</summary>
    private IReadOnlyList<BackupSessionSummary> ListSessionsNoLock()
    {
        var list = new List<BackupSessionSummary>();
        foreach (var back in SessionRoots())
        {
            if (!Directory.Exists(back)) continue;
            foreach (var sd in SafeDirs(back))
            {
                if (!Guid.TryParse(Path.GetFileName(sd), out var sid)) continue;
                var m = LoadManifest(sid);
                if (m is null || !m.Committed) continue; // 未提交不可回退不可算清理记录（同 ListSessions）
                // One row per drive folder, but LoadManifest returns the same manifest for each,
                // so counts and bytes cover the whole session. DriveRoot records which drive's
                // folder produced the row.
                list.Add(new BackupSessionSummary(m.Id, m.Tier, m.CreatedAt, m.Entries.Count,
                    m.Entries.Sum(e => e.SizeBytes), m.RolledBack, back));
            }
        }
        return list.OrderByDescending(s => s.CreatedAt).ToList();
    }

    /// <summary>
    /// 跨所有 SessionRoots 找清单，取第一个存在的。
    /// <para>清单须通过签名校验 <see cref="VerifySig"/>；签名不符 → 记日志并当清单不存在。</para>
    /// </summary>
    private BackupManifest? LoadManifest(Guid id)
    {
        // Roots are tried in drive order; the first root that has a manifest file decides the
        // result.
        foreach (var back in SessionRoots())
        {
            var path = Path.Combine(back, id.ToString("N"), "manifest.json");
            if (!File.Exists(path)) continue;
            try
            {
                var m = JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(path));
                // A mismatched Id or a failed signature returns null at once without trying other
                // drives. A read or parse error only logs and moves on to the next root.
                if (m is null || m.Id != id) return null;
                if (!VerifySig(m)) { AppLog.Error("manifest 签名校验失败，疑似被篡改或文件损坏，拒绝加载：" + path); return null; }
                return m;
            }
            catch (Exception ex) { AppLog.Warn("读 manifest 失败 " + path + "：" + ex.Message); }
        }
        return null;
    }

    private static long MeasureRoot(string root)
    {
        long total = 0;
        try { foreach (var d in Directory.EnumerateDirectories(root)) total += DirSize(d); foreach (var f in Directory.EnumerateFiles(root)) { try { total += new FileInfo(f).Length; } catch { } } }
        catch { }
        return total;
    }

    /// <summary>
    /// Recursive byte total that skips reparse points. Per-file and enumeration errors are ignored,
    /// so the result can undercount.
    /// </summary>
    private static long DirSize(string dir)
    {
        long total = 0;
        try { foreach (var f in Directory.EnumerateFiles(dir, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint })) { try { total += new FileInfo(f).Length; } catch { } } }
        catch { }
        return total;
    }

    private static IEnumerable<string> SafeDirs(string root)
    {
        // ToList forces enumeration inside the try, so an unreadable root yields an empty list
        // instead of throwing later.
        try { return Directory.EnumerateDirectories(root).ToList(); } catch { return Array.Empty<string>(); }
    }

    private static string SafeName(string name)
    {
        // 用 HashSet 而非数组 Contains，避免备份期间每个文件都分配一个临时数组。
        var s = new string(name.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray());
        // Example: "a:b" becomes "a_b"; an empty or whitespace result becomes "item"; longer names
        // are cut to 80 characters. Uniqueness comes from the sequence prefix, not from this name.
        return string.IsNullOrWhiteSpace(s) ? "item" : (s.Length <= 80 ? s : s[..80]);
    }

    // ---- 会话 ----

    /// <summary>
    /// 正在进行的备份会话；TryMove 把目标移入备份区并登记，失败返回 false（被跳过）；
    /// <see cref="Commit"/> 落提交标记并写清单。
    /// </summary>
    public sealed class BackupSession
    {
        private readonly BackupStore _store;
        /// <summary>
        /// Per-session counter, so names in a session folder run 000001, 000002, and so on across
        /// all drives.
        /// </summary>
        private int _seq;
        internal BackupManifest Manifest { get; }
        /// <summary>
        /// Session-level lock guarding _seq and Entries; it is separate from the store's _sync.
        /// </summary>
        private readonly object _sync = new();

        internal BackupSession(BackupStore store, Guid id, string tier, IReadOnlyList<string> allowedRoots)
        {
            _store = store;
            // AllowedRoots is copied, and that copy is the whitelist Rollback later checks
            // original paths against.
            Manifest = new BackupManifest { Id = id, Tier = tier, CreatedAt = DateTime.Now, AllowedRoots = allowedRoots.ToList() };
        }

        public bool TryMove(string path)
        {
            try
            {
                var drive = _store.RootFor(path); // 备份＝被操作目标自己那块盘
                if (drive is null) return false;
                var root = Path.Combine(drive, Manifest.Id.ToString("N"));
                // The session folder is created on a drive the first time a path from that drive
                // is moved.
                Directory.CreateDirectory(root);
                string src;
                // The trailing backslash is trimmed so GetFileName returns the last segment, e.g.
                // "C:\Temp\" gives "Temp".
                try { src = Path.GetFullPath(path).TrimEnd('\\'); } catch { return false; }
                var isDir = Directory.Exists(src);
                if (!isDir && !File.Exists(src)) return false;
                string dest;
                // The number is taken under the lock so concurrent calls get distinct names; e.g.
                // the 7th move of "cache" goes to "000007_cache".
                lock (_sync) { _seq++; dest = Path.Combine(root, $"{_seq:000000}_{SafeName(Path.GetFileName(src))}"); }
                // Source and destination share a drive, so the move is a rename; Directory.Move
                // cannot cross volumes.
                if (isDir) Directory.Move(src, dest); else File.Move(src, dest);
                // Size is measured at the destination after the move. Any exception here returns
                // false, even though the move itself already happened.
                var size = isDir ? DirSize(dest) : new FileInfo(dest).Length;
                // Entries are recorded only after a successful move, under the lock, because
                // TryMove may run concurrently.
                lock (_sync) Manifest.Entries.Add(new BackupEntry { OriginalPath = src, BackupPath = dest, Kind = isDir ? "dir" : "file", SizeBytes = size });
                return true;
            }
            catch (Exception ex) { AppLog.Warn("备份移入失败，按跳过处理：" + ex.Message); return false; }
        }

        public void Commit()
        {
            try
            {
                // The lease serialises this commit with purges and rollbacks.
                using var _ = _store.AcquireWrite();
                CommitCore();
            }
            catch (BackupBusyException bb)
            {
                // 拿不到写租约时仍写入清单（不加互斥），保留回退能力。
                AppLog.Warn("备份区被其它写入方占用，跳过互斥登记回退清单（清单仍会写入，回退能力不受影响）：" + bb.Message);
                // On lease timeout the manifest is written anyway, without the lease, so the
                // session stays restorable.
                CommitCore();
            }
        }

        private void CommitCore()
        {
            lock (_sync)
            {
                // Committed is set before saving; listing and PurgeExpired ignore uncommitted
                // sessions, and uncommitted folders become eligible for purging after a day.
                Manifest.Committed = true;
                // 持久化前按备份路径去重，避免同一路径被登记两次。
                Manifest.Entries = Manifest.Entries
                    .GroupBy(e => e.BackupPath, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First()).ToList();
            }
            // Called outside the session lock; SaveManifest signs and writes the manifest on each
            // drive the session used.
            _store.SaveManifest(Manifest);
        }

        public Guid Id => Manifest.Id;
        public string Tier => Manifest.Tier;
    }

    /// <summary>一次删除备份的结果统计。</summary>
    public sealed record PurgeOutcome(long FreedBytes, int DeletedFiles, int SkippedFiles, int RemovedSessions,
        int RemainingDirs, int DeniedFiles = 0, int InUseFiles = 0);
}
