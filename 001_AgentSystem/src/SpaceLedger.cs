namespace Agent.System;

/// <summary>
/// A point-in-time reading of one drive: how full it is and what takes the space up.
/// </summary>
public sealed record DriveSnapshot(
    string Drive,
    double TotalGb,
    double UsedGb,
    double FreeGb,
    IReadOnlyList<FolderSnapshot> Folders);

/// <summary>
/// A frozen reading of the machine's disk space, kept so the agent can say not just how
/// full a drive is but whether it is filling up or being freed.
/// </summary>
public sealed record SpaceSnapshot(
    string Id,
    DateTime At,
    IReadOnlyList<DriveSnapshot> Drives,
    long CleanableBytes);

/// <summary>
/// How one folder changed between two snapshots, in gigabytes. A negative
/// <see cref="DeltaGb"/> is space that came back.
/// </summary>
public sealed record FolderDelta(
    string Name,
    string Path,
    double BeforeGb,
    double AfterGb,
    double DeltaGb);

/// <summary>
/// Two snapshots compared: how much space moved about either way, which folders did the
/// moving, and a plain-English read of the change.
/// </summary>
public sealed record SpaceComparison(
    string Drive,
    DateTime BaseAt,
    DateTime NowAt,
    double DaysBetween,
    double FreeBeforeGb,
    double FreeAfterGb,
    double FreeDeltaGb,
    double TotalGb,
    double CleanableNowGb,
    string Verdict,
    string Headline,
    IReadOnlyList<FolderDelta> FolderDeltas,
    IReadOnlyList<string> Advice);
