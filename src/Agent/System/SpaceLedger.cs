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
