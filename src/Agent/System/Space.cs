using System.Collections.Generic;
using System.Management;

namespace Agent.System;

/// <summary>Result of analysing a drive: capacity, largest folders, cleanable
/// items, page-file placement and whether the caller runs elevated.</summary>
public sealed record SpaceAnalyzeResult(
    string Drive,
    double TotalGb,
    double UsedGb,
    double FreeGb,
    IReadOnlyList<TopFolder> TopFolders,
    IReadOnlyList<SpaceItem> Items,
    long SafeCleanTotalBytes,
    string PagefileDrive,
    double PagefileGb,
    string SuggestedPagefileTarget,
    bool IsAdmin);

/// <summary>Result of a single space action step. <paramref name="Key"/> identifies
/// which action ran.</summary>
public sealed record SpaceRunResult(
    string Key,
    bool Success,
    string Message,
    double FreedGb,
    string Warning,
    bool NeedsRestart = false);
