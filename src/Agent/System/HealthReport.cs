namespace Agent.System;

/// <summary>Puntaje 0-100 de salud del equipo con desglose de checks.</summary>
public sealed record HealthCheck(string Name, string Status, string Detail);

/// <summary>
/// Record equality compares the Checks and Crashes lists by reference, not by contents.
/// </summary>
public sealed record HealthReport(int Score, string Grade,
    IReadOnlyList<HealthCheck> Checks, IReadOnlyList<CrashRecord> Crashes);
