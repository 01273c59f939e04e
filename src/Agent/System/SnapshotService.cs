/*
 * Keeps a JSON history of per-drive disk capacity snapshots and explains how free space changed
 * between two of them. Capture and CaptureQuick build drive records and pass them to CaptureCore.
 * CaptureCore loads the history, replaces the newest entry when it is under five minutes old or
 * appends otherwise, and saves the newest 60. The instance Compare reads the sorted history, takes
 * the latest snapshot and a baseline, and hands them to the static Compare. That method picks a
 * shared drive, builds folder deltas and runs Judge for the verdict, trend and reasons. Load turns
 * read errors into an empty history, while Save rethrows so each public caller decides its own
 * result.
 */
using System.Text.Json;
using Agent.Security;

namespace Agent.System;

/// <summary>
/// 空间记录与「静默增长分析」。
/// 采集逻辑与空间分析单例一致；对比/判断为纯函数，便于单元测试。
/// 注意：这里存的是磁盘容量历史，与「基线」(AppState) 的系统启动指标基线是两回事。
/// </summary>
public sealed class SnapshotService
{
    /// <summary>
    /// Upper bound on stored snapshots; CaptureCore keeps only the newest this many after each
    /// write.
    /// </summary>
    public const int MaxSnapshots = 60;

    /// 5 分钟内的记录算同一条时只刷新不新增，防连点刷堆积。
    public static readonly TimeSpan RefreshWindow = TimeSpan.FromMinutes(5);

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _file;

    /// <summary>
    /// The settings directory is created even when a file path is passed in; a failure there is
    /// ignored and shows up later in Load or Save.
    /// </summary>
    public SnapshotService(string? file = null)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysOptimizer");
        try { Directory.CreateDirectory(dir); } catch { }
        _file = file ?? Path.Combine(dir, "space-snapshots.json");
    }

    /// 读取已保存的空间记录（按时间升序）。
    public IReadOnlyList<SpaceSnapshot> List()
    {
        try { return Load().OrderBy(s => s.At).ToList(); }
        catch { return Array.Empty<SpaceSnapshot>(); }
    }

    /// <summary>把一次「可用空间分析」结果存为记录；同时记录可释放字节。</summary>
    public SpaceSnapshot? Capture(IEnumerable<SpaceAnalyzeResult>? results)
    {
        try
        {
            // A null or empty result set records nothing and returns null, so callers must treat
            // null as no snapshot taken.
            var list = results?.ToList() ?? new List<SpaceAnalyzeResult>();
            if (list.Count == 0) return null;

            // Folder details are copied from each drive's top folders, and cleanable bytes are
            // summed over all drives into one snapshot-wide figure.
            var drives = list.Select(r => new DriveSnapshot(r.Drive, r.TotalGb, r.UsedGb, r.FreeGb,
                                   r.TopFolders.Select(f => new FolderSnapshot(f.Name, f.Path, f.SizeGb)).ToList()))
                             .ToList();
            return CaptureCore(drives, list.Sum(r => r.SafeCleanTotalBytes));
        }
        catch (Exception ex)
        {
            // Failures, including a rethrow from Save, are logged and reported as null instead of
            // propagating.
            AppLog.Error("保存空间快照失败", ex);
            return null;
        }
    }

    /// <summary>
    /// 落盘核心：窗口内已有记录则刷新最近一条（不撑爆 60 条环形缓冲），
    /// 否则新增；返回本次生效的快照。
    /// </summary>
    private SpaceSnapshot CaptureCore(IReadOnlyList<DriveSnapshot> drives, long cleanableBytes)
    {
        // The snapshot gets a fresh Id even when it replaces the previous entry, so the Id of an
        // earlier capture in the same window disappears.
        var snap = new SpaceSnapshot(Guid.NewGuid().ToString("N"), DateTime.Now, drives, cleanableBytes);
        var all = Load().OrderBy(s => s.At).ToList();
        // Example: with the newest stored snapshot at 10:00, a capture at 10:03 overwrites it,
        // while one at 10:06 is appended. A quick capture inside the window also replaces a full
        // one, dropping its folder detail and cleanable bytes.
        if (all.Count > 0 && snap.At - all[^1].At < RefreshWindow)
        {
            all[^1] = snap;
        }
        else
        {
            all.Add(snap);
        }

        // Re-sorting before TakeLast makes the trim drop the oldest entries; at 61 entries the
        // earliest one is removed.
        Save(all.OrderBy(s => s.At).TakeLast(MaxSnapshots).ToList());
        return snap;
    }

    /// 静默增长分析：当前 vs 基线（基线为 null 取上一条，否则取时间最接近的一条）。不足 2 条返回 null。
    public SpaceComparison? Compare(string? drive = null, DateTime? baselineAt = null)
    {
        var all = List();
        if (all.Count < 2) return null;
        SpaceSnapshot now = all[^1];
        var before = all.Take(all.Count - 1).ToList();
        // The baseline search covers every snapshot except the newest. For baselineAt 12:00 with
        // candidates at 09:00 and 14:00, the 14:00 one wins at two hours away; on equal distance
        // the earlier one wins because OrderBy is stable.
        SpaceSnapshot baseline = baselineAt is { } b
            ? before.OrderBy(s => Math.Abs((s.At - b).Ticks)).First()
            : before[^1];
        return Compare(now, baseline, drive);
    }

    /// <summary>轻量采集当前空间（只读各盘总量/可用，不做耗时的顶层目录体检）。</summary>
    public SpaceSnapshot? CaptureQuick()
    {
        try
        {
            var drives = new List<DriveSnapshot>();
            // Only ready fixed drives are read; a drive that throws while its sizes are read is
            // skipped and the rest still count.
            foreach (var d in DriveInfo.GetDrives().Where(x => x.IsReady && x.DriveType == DriveType.Fixed))
            {
                try
                {
                    // Bytes are divided by 2^30 and rounded to two decimals. Used space comes from
                    // the rounded values, so 476.94 total and 120.5 free gives 356.44.
                    double totalGb = Math.Round(d.TotalSize / 1073741824d, 2);
                    double freeGb = Math.Round(d.AvailableFreeSpace / 1073741824d, 2);
                    drives.Add(new DriveSnapshot(d.Name.TrimEnd('\\'), totalGb, Math.Round(totalGb - freeGb, 2), freeGb,
                                                 Array.Empty<FolderSnapshot>()));
                }
                catch { }
            }

            // Quick records carry no folder list and zero cleanable bytes, which later makes Judge
            // print the quick-record message.
            return drives.Count == 0 ? null : CaptureCore(drives, 0);
        }
        catch (Exception ex)
        {
            AppLog.Error("快速采集空间快照失败", ex);
            return null;
        }
    }

    /// <summary>删除一条空间记录。找不到也返回 false（界面用于刷新列表）。</summary>
    public bool Delete(string id)
    {
        try
        {
            var all = Load();
            // An unknown Id leaves the count unchanged and returns false without writing; a read
            // failure in Load also ends here as an empty list and false.
            var left = all.Where(s => s.Id != id).ToList();
            if (left.Count == all.Count) return false;
            Save(left);
            return true;
        }
        catch { return false; }
    }

    /// <summary>清空全部空间记录。</summary>
    public bool Clear()
    {
        // Save rethrows on failure, which is what turns a failed write into false here.
        try { Save(new List<SpaceSnapshot>()); return true; }
        catch { return false; }
    }

    /// <summary>
    /// 静默增长对比（纯函数）。消耗速度 = (基线余量 − 现余量) / 间隔天；
    /// 间隔为 0 时速度按 0 处理。
    /// </summary>
    public static SpaceComparison? Compare(SpaceSnapshot now, SpaceSnapshot? baseline, string? drive = null)
    {
        if (now is null || baseline is null) return null;
        var pair = PickDrive(now, baseline, drive);
        if (pair is null) return null;
        var (nd, bd) = pair.Value;

        // Days are clamped at zero so a baseline newer than now cannot give a negative rate; Judge
        // then skips its speed reasons.
        double days = Math.Max(0, (now.At - baseline.At).TotalDays);
        double freeBefore = bd.FreeGb, freeAfter = nd.FreeGb;
        double freeDelta = Math.Round(freeAfter - freeBefore, 2);

        var deltas = BuildFolderDeltas(bd.Folders, nd.Folders);
        // Cleanable space comes only from the newer snapshot, converted from bytes to GB with two
        // decimals.
        double cleanableGb = Math.Round(now.CleanableBytes / 1073741824d, 2);

        // Folder detail counts as present only when both drive records have folders, so pairing a
        // full record with a quick one gives the quick-record message.
        var (verdict, trend, reasons) = Judge(freeBefore, freeAfter, nd.TotalGb, days, deltas, cleanableGb,
                                              nd.Folders.Count > 0 && bd.Folders.Count > 0);

        return new SpaceComparison(nd.Drive, baseline.At, now.At, Math.Round(days, 2),
                                   freeBefore, freeAfter, freeDelta, nd.TotalGb,
                                   cleanableGb, verdict, trend, deltas, reasons);
    }

    /// <summary>选一块要对比的盘：优先 drive 指定；否则取当前与基线都有的第一块盘。</summary>
    private static (DriveSnapshot Now, DriveSnapshot Baseline)? PickDrive(SpaceSnapshot now, SpaceSnapshot baseline, string? drive)
    {
        // A requested drive is used only when both snapshots contain it; otherwise the first drive
        // in now's order that the baseline also has is taken, compared case-insensitively.
        var norm = DiskSpaceService.NormalizeDrive(drive);
        if (norm is not null)
        {
            var nd = now.Drives.FirstOrDefault(d => d.Drive.Equals(norm, StringComparison.OrdinalIgnoreCase));
            var bd = baseline.Drives.FirstOrDefault(d => d.Drive.Equals(norm, StringComparison.OrdinalIgnoreCase));
            if (nd is not null && bd is not null) return (nd, bd);
        }

        foreach (var nd in now.Drives)
        {
            var bd = baseline.Drives.FirstOrDefault(d => d.Drive.Equals(nd.Drive, StringComparison.OrdinalIgnoreCase));
            if (bd is not null) return (nd, bd);
        }

        return null;
    }

    /// <summary>两个快照间的顶层目录增量表（纯函数）；按 DeltaGb 降序取前 8。</summary>
    public static IReadOnlyList<FolderDelta> BuildFolderDeltas(IReadOnlyList<FolderSnapshot> before, IReadOnlyList<FolderSnapshot> after)
    {
        var deltas = new List<FolderDelta>();
        var seenBeforePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in after)
        {
            // A folder is matched by path first and by name only when no path matches, so a folder
            // moved under the same name still pairs up.
            var b = before.FirstOrDefault(x => string.Equals(x.Path, a.Path, StringComparison.OrdinalIgnoreCase))
                    ?? before.FirstOrDefault(x => string.Equals(x.Name, a.Name, StringComparison.OrdinalIgnoreCase));
            // Matched earlier entries are remembered even when their change is too small to
            // report, so they are not listed as removed later.
            if (b is not null) seenBeforePaths.Add(b.Path);
            double beforeGb = b?.SizeGb ?? 0;
            double d = Math.Round(a.SizeGb - beforeGb, 2);
            // Changes under 0.1 GB are skipped; a new folder counts from 0, so a 0.05 GB newcomer
            // is dropped.
            if (Math.Abs(d) < 0.1) continue;
            deltas.Add(new FolderDelta(a.Name, a.Path, beforeGb, a.SizeGb, d));
        }

        foreach (var b in before)
        {
            // Unmatched earlier folders of at least 0.1 GB are reported as fully removed, with
            // AfterGb 0 and a negative delta equal to their size.
            if (seenBeforePaths.Contains(b.Path)) continue;
            if (b.SizeGb < 0.1) continue;
            deltas.Add(new FolderDelta(b.Name, b.Path, b.SizeGb, 0, Math.Round(-b.SizeGb, 2)));
        }

        // Descending order puts the largest growth first, which Judge relies on when it takes the
        // first positive delta; with more than eight entries the biggest shrinkages are cut.
        return deltas.OrderByDescending(d => d.DeltaGb).Take(8).ToList();
    }

    /// <summary>三档判断 + 按「优先级」排序的诊断建议（纯函数）。</summary>
    public static (string Verdict, string Trend, IReadOnlyList<string> Reasons) Judge(
        double freeBeforeGb, double freeAfterGb, double totalGb, double days,
        IReadOnlyList<FolderDelta> deltas, double cleanableGb, bool hasFolderDetail = true)
    {
        var reasons = new List<string>();
        // Example: 2.5 days prints as 2.5 days ago, 0.5 days as 12 hours ago, and anything under
        // one hour as just now.
        string since = days >= 1 ? $"{days:0.#} 天前" : days * 24 >= 1 ? $"{days * 24:0.#} 小时前" : "刚才";

        // 趋势摘要（直列可用空间前后）。
        string trendCn = freeAfterGb - freeBeforeGb >= 0 ? "增加" : "减少";
        double deltaAbs = Math.Abs(Math.Round(freeAfterGb - freeBeforeGb, 2));
        // A change under 0.05 GB is reported as essentially unchanged.
        string trend = deltaAbs < 0.05
            ? $"相比 {since}：可用空间基本没变（{freeAfterGb:0.#} GB）"
            : $"相比 {since}：可用空间{trendCn} {deltaAbs:0.##} GB（{freeBeforeGb:0.#} → {freeAfterGb:0.#} GB）";

        // 优先级 1/2：变化主因（增长最大的目录）。
        var top = deltas.FirstOrDefault(d => d.DeltaGb > 0.05);
        // When deltas exist but none grew, no cause reason is added; the empty-list message tells
        // full records apart from quick ones.
        if (top is not null)
        {
            reasons.Add($"变化主因：{top.Name} 增加 {top.DeltaGb:0.##} GB（{top.BeforeGb:0.#} → {top.AfterGb:0.#} GB）" +
                        "。" + CauseHint(top.Name));
        }
        else if (deltas.Count == 0)
        {
            reasons.Add(hasFolderDetail ? "各顶层目录占用基本没变，空间波动来自零散写入（如日志、临时下载）。"
                                          : "这两条是快速记录（只记容量，未采集目录构成）；想看到底是哪个目录在涨，请点「完整分析并留档」。");
        }

        // 消耗速度 + 剩余天数（优先级 3）。
        double vGbPerDay = days > 0 ? (freeBeforeGb - freeAfterGb) / days : 0;
        // Example: free space going from 128.4 to 122.2 GB over 3 days gives about 2.07 GB/day and
        // about 59 days left; the days-left part is shown only below 3650 days.
        if (vGbPerDay > 0.02 && days > 0)
        {
            double left = vGbPerDay > 0 ? freeAfterGb / vGbPerDay : double.MaxValue;
            reasons.Add($"消耗速度约 {vGbPerDay:0.##} GB/天" + (left < 3650 ? $"，按此速度剩余空间约 {left:0.#} 天后耗尽" : ""));
        }
        else if (vGbPerDay < -0.02 && days > 0)
        {
            reasons.Add($"空间在释放（约 {Math.Abs(vGbPerDay):0.##} GB/天），清理有效，无需额外处理。");
        }
        else if (days > 0)
        {
            reasons.Add("空间消耗速度很低（<0.02 GB/天），无需为此优化。");
        }

        // 可安全清理 + 判断档位（现在空间不足 → 建议行动；消耗偏快 → 观察；稳定 → 暂无必要）。
        double freeRatio = totalGb > 0 ? freeAfterGb / totalGb : 1;
        string verdict;
        // freeRatio holds free space as a fraction of total. A 500 GB disk with 35 GB free (7%)
        // gives "action". A zero total yields 1, leaving only the 10 GB rule.
        if (freeAfterGb < 10 || freeRatio < 0.08)
        {
            verdict = "action";
            reasons.Add($"剩余空间偏紧（{freeAfterGb:0.#} GB，占容量 {freeRatio * 100:0.#}%），建议现在就清理。");
        }
        else if (vGbPerDay > 0.15 || (vGbPerDay > 0.02 && freeAfterGb / vGbPerDay < 60))
        {
            // Watch applies only when free space is not already tight; 2.07 GB/day with 122.2 GB
            // free lands here.
            verdict = "watch";
            reasons.Add("消耗偏快，建议做一次缓存清理并观察下次对比结果。");
        }
        else
        {
            verdict = "ok";
        }

        // The wording of the cleanable advice depends on the verdict already chosen, so this step
        // must come after the verdict branch.
        if (cleanableGb >= 0.5)
            reasons.Add($"当前可安全清理 {cleanableGb:0.##} GB（临时/缓存/日志等可再生内容），" +
                        (verdict == "ok" ? "想腾空间可以清理，不清理也不影响使用。" : "建议执行一键瘦身。"));
        else if (cleanableGb > 0)
            reasons.Add($"当前可安全清理仅 {cleanableGb:0.##} GB，可清理空间已不多。");
        // The no-action conclusion appears only for an ok verdict with under 0.5 GB cleanable.
        if (verdict == "ok" && cleanableGb < 0.5)
            reasons.Add("结论：暂无优化必要——空间充足且消耗缓慢。");

        return (verdict, trend, reasons);
    }

    /// <summary>变化主因的用户向说明（纯函数；按顶层目录名做映射）。</summary>
    public static string CauseHint(string name)
    {
        // Checks are case-sensitive substring tests in order and the first match wins, so Program
        // Files (x86) gets the Program Files hint and a null name gets the generic one.
        var n = name ?? "";
        if (n.Contains("Windows")) return "多为系统更新、补丁备份与日志，可清理更新缓存与旧还原点。";
        if (n.Contains("用户") || n.Contains("Users")) return "个人文件、下载与软件数据在增长，可用空间分析查看具体目录。";
        if (n.Contains("回收站") || n.Contains("RECYCLE")) return "删除的文件还占着地方，清空回收站即可释放。";
        if (n.Contains("ProgramData")) return "软件运行数据与日志，可用「软件缓存清理」处理过期缓存。";
        if (n.Contains("Program Files")) return "安装了新软件或软件更新，卸载不用的软件可释放。";
        if (n.Contains("DrvPath")) return "驱动安装包堆积，可在空间分析中一键清理。";
        if (n.Contains("pagefile") || n.Contains("hiberfil")) return "系统内存/休眠文件，可考虑迁移虚拟内存。";
        return "可在空间分析中查看该目录下的具体构成。";
    }

    private List<SpaceSnapshot> Load()
    {
        try
        {
            // A missing, blank or JSON-null file reads as an empty history; a corrupt file is
            // logged and also treated as empty, so the next capture overwrites it with only the
            // new snapshot.
            if (!File.Exists(_file)) return new List<SpaceSnapshot>();
            string json = File.ReadAllText(_file);
            if (string.IsNullOrWhiteSpace(json)) return new List<SpaceSnapshot>();
            return JsonSerializer.Deserialize<List<SpaceSnapshot>>(json, JsonOpts) ?? new List<SpaceSnapshot>();
        }
        catch (Exception ex)
        {
            AppLog.Error("读取空间快照失败", ex);
            return new List<SpaceSnapshot>();
        }
    }

    private void Save(List<SpaceSnapshot> all)
    {
        try
        {
            // Serialization follows JsonOpts and writes compact single-line JSON.
            string json = JsonSerializer.Serialize(all, JsonOpts);
            AtomicFile.WriteAllText(_file, json, null);
        }
        catch (Exception ex) { AppLog.Error("写入空间快照失败", ex); throw; }   // callers report the failure
    }
}
