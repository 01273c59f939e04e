/*
 * Declares immutable positional records that carry system health and startup data, with
 * value-based equality. A HealthResult bundles a score, a grade, metric rows and past
 * HealthSnapshotRecord entries as read-only lists.
 */
using System;
using System.Collections.Generic;

namespace Agent.System;

public sealed record PendingStartupInfo(string Name, string Command, string Reason);

public sealed record BootSolution(string Title, string Detail, string Action, string Argument);

public sealed record ChecklistItem(string Key, string Title, string Detail, string ActionLabel);

public sealed record BootRestoreResult(
    bool Success,
    bool NeedReboot,
    string Message,
    string OriginalStartType);

public sealed record HealthMetric(string Key, string Label, string Value, string Status, string Note);

/// <summary>
/// BootMs is the only nullable field, so a snapshot can be recorded without a boot time.
/// </summary>
public sealed record HealthSnapshotRecord(DateTime At, int Score, double CFreePercent, double MemFreePercent,
    int? BootMs, double DiskMs, int Queue, double VssGb, int SsdLife);

public sealed record HealthResult(int Score, string Grade, IReadOnlyList<HealthMetric> Metrics,
    IReadOnlyList<HealthSnapshotRecord> History);
