/*
 * Immutable records describe each audited post-boot item and a report that bundles its nullable
 * timings, counts, items and hints.
 */
using System.Collections.Generic;

namespace Agent.System;

public sealed record BootPostLoadItem(
    string Name,
    string Source,
    string Detail,
    string Advice,
    string Reason,
    bool ThirdParty);

/// <summary>
/// Timing fields are nullable, so any of the three durations may be absent.
/// </summary>
public sealed record BootPostLoadReport(
    long? BootMs,
    long? MainPathMs,
    long? PostBootMs,
    int StartupAppCount,
    int Total,
    int ThirdPartyCount,
    IReadOnlyList<BootPostLoadItem> Items,
    string Summary,
    IReadOnlyList<string> Hints);
