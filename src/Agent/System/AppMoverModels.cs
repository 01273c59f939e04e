/*
 * Immutable records carry installed-app details, move candidates with optional warnings and notes,
 * junction links from source to target, and a move's outcome with byte counts.
 */
namespace Agent.System;

public sealed record InstalledAppInfo(
    string Name,
    string Publisher,
    string InstallLocation,
    bool Recommended,
    long SizeBytes,
    string? Category = null,
    MoveClass Class = MoveClass.App);

public sealed record MoveCandidateInfo(
    string Name,
    string Publisher,
    string InstallLocation,
    bool Recommended,
    long SizeBytes,
    string? Warn = null,
    string? Category = null,
    MoveClass Class = MoveClass.App,
    string? Note = null,
    string? Redundancy = null);

public sealed record MoveCandidateResult(
    string SystemDrive,
    string RecommendedTarget,
    IReadOnlyList<MoveCandidateInfo> Candidates);

/// <summary>
/// Records compare by value, so two junction records are equal only when source, target, creation
/// time and size all match.
/// </summary>
public sealed record JunctionRecord(
    string Source,
    string Target,
    DateTime CreatedAt,
    long SizeBytes);

/// <summary>
/// Both free-space fields are nullable, so a result can be built without a before or after figure.
/// </summary>
public sealed record MoveResult(
    bool Success,
    string Message,
    long MovedBytes,
    long? CFreeBefore,
    long? CFreeAfter,
    string Source,
    string Target);
