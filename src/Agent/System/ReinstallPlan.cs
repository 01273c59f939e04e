/*
 * Immutable records describing a reinstall plan: free space, current and recommended OS, install
 * options, warnings and license details.
 */
using System.Collections.Generic;

namespace Agent.System;

/// <summary>
/// Because these are records, equality compares every field by value.
/// </summary>
public sealed record ReinstallOption(
    string Id, string Title, string Desc, string Url,
    string FileName, long ApproxMb, bool Downloaded, string LocalPath);

public sealed record ReinstallPlan(
    string WorkDir,
    double FreeGb,
    bool SpaceOk,
    string CurrentOs,
    string RecommendedOs,
    IReadOnlyList<ReinstallOption> Options,
    string ExistingIso,
    IReadOnlyList<string> Warnings,
    string LicenseChannel,
    string LicenseChannelText,
    string LicenseEditionHint,
    IReadOnlyList<string> LicenseTips);
