/*
 * Immutable records for diagnostic data: log events, crash dump file details, and crash entries
 * whose trailing optional fields default to null.
 */
namespace Agent.System;

/// <summary>
/// IsNoise defaults to false, so an event counts as noise only when a caller sets it.
/// </summary>
public sealed record DiagnosticEvent(string Source, string LogName, string Level,
    DateTime Time, string Message, bool IsNoise = false);

/// <summary>
/// SizeBytes is a long, so dump sizes beyond the int range still fit.
/// </summary>
public sealed record CrashDumpInfo(string Path, long SizeBytes, DateTime LastWrite);

/// <summary>
/// Only the first six parameters are required; Parameters through DumpSummary may be omitted and
/// then stay null.
/// </summary>
public sealed record CrashRecord(DateTime Time, string Code, string Meaning, string Detail,
                                 string DumpPath, bool DumpPresent,
                                 IReadOnlyList<string>? Parameters = null,
                                 string? FaultModule = null, ulong? FaultOffset = null,
                                 int? ModuleCount = null,
                                 string? DumpHint = null,
                                 string? StorageDrivers = null,
                                 string? DumpSummary = null);
