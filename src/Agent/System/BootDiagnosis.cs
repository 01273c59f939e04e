/*
 * Immutable records holding a boot diagnosis result: startup item and service counts, the primary
 * cause, issues, suggestions and an optional breakdown of boot time; they carry data only, with no
 * logic.
 */
namespace Agent.System;

/// <summary>
/// LastBootSeconds is nullable so a diagnosis can exist without a known boot time; Attribution
/// defaults to null and may be omitted when constructing.
/// </summary>
public sealed record BootDiagnosis(
    int? LastBootSeconds,
    double CFreePercent,
    int StartupTotal,
    int StartupEnabled,
    int StartupDisablePending,
    int StartupPending,
    int ServiceCount,
    int ThirdPartyServiceCount,
    IReadOnlyList<string> ThirdPartyServices,
    string PrimaryCause,
    IReadOnlyList<string> Issues,
    IReadOnlyList<string> Suggestions,
    IReadOnlyList<ServiceAdvice> ThirdPartyServiceAdvice,
    IReadOnlyList<PendingStartupInfo> PendingStartupItems,
    IReadOnlyList<BootSolution> Solutions,
    BootAttribution? Attribution = null);

/// <summary>
/// Advice for one service, stored as an element of BootDiagnosis.ThirdPartyServiceAdvice.
/// </summary>
public sealed record ServiceAdvice(
    string Name,
    string DisplayName,
    string Advice,
    string Reason);

/// <summary>
/// 开机耗时归因，把总开机时间尽可能拆到可解释分量。
/// 无法拆出的部分保留为未归因。
/// </summary>
public sealed record BootAttribution(
    int TotalSec,
    int ExplainedSec,
    int UnexplainedSec,
    IReadOnlyList<BootAttributionPart> Parts,
    string Headline,
    string Confidence,
    string Basis);

/// <summary>
/// One named share of boot time listed in BootAttribution.Parts, with its seconds and the basis for
/// that figure.
/// </summary>
public sealed record BootAttributionPart(
    string Name,
    int Seconds,
    string Basis);
