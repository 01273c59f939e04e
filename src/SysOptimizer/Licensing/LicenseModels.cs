/*
 * Immutable records hold license data: the parsed license fields, a display snapshot of license
 * state and quota, and the request and result of importing license text.
 */
using System;

namespace SysOptimizer.Licensing;

public sealed record LicenseInfo(
    string MachineId,
    DateOnly Issued,
    DateOnly Expires,
    LicenseTier Tier,
    Edition Edition,
    int Quota,
    string Serial,
    int Version);

/// <summary>
/// Dates, tier and edition are strings here, unlike in LicenseInfo; the guard fields are off and
/// empty unless given.
/// </summary>
public sealed record LicenseSnapshot(
    string Edition,
    string EditionName,
    string State,
    string Message,
    string MachineId,
    string Serial,
    string Tier,
    int QuotaTotal,
    int QuotaUsed,
    int QuotaLeft,
    int FreeQuota,
    int L2TrialDaysLeft,
    string Issued,
    string Expires,
    string PolicyMode,
    bool Licensed,
    bool GuardActive = false,
    string GuardNotice = "");

public sealed record LicenseImportRequest(string Text);

/// <summary>
/// Reports success with a code and message, plus the state and quota left afterwards.
/// </summary>
public sealed record LicenseImportResult(
    bool Ok,
    string Code,
    string Message,
    string State,
    int QuotaLeft);
