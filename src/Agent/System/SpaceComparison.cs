namespace Agent.System;

/// <summary>
/// 两条空间快照的对比结果。
/// 前端拿到一份就能在「结论卡」直接展示：判断档位、趋势、变化主因、诊断建议。
/// </summary>
public sealed record SpaceComparison(
    string Drive,
    DateTime BeforeAt,
    DateTime AfterAt,
    double DaysElapsed,
    double FreeBeforeGb,
    double FreeAfterGb,
    double FreeDeltaGb,        // 正 = 增长（更宽裕），负 = 减少
    double TotalGb,
    double CleanableGb,        // 当前 safe 规则可释放量（GB）
    string Verdict,            // action｜watch｜ok
    string Trend,              // 「相比 3 天前：可用空间减少 6.2 GB（128.4 → 122.2 GB）」
    IReadOnlyList<FolderDelta> Deltas,
    IReadOnlyList<string> Reasons);

/// <summary>一项顶层目录的增量。</summary>
public sealed record FolderDelta(string Name, string Path, double BeforeGb, double AfterGb, double DeltaGb);
