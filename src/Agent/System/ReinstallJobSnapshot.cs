/*
 * Immutable record capturing one reinstall job's progress, outcome and timing; null FinishedAt
 * means no finish time.
 */
using System;

namespace Agent.System;

public sealed record ReinstallJobSnapshot(
    Guid Id,
    SpaceJobState State,
    int Percent,
    string Phase,
    string Kind,
    string ArtifactPath,
    string Error,
    DateTime StartedAt,
    DateTime? FinishedAt);
