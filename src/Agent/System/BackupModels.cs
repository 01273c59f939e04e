/*
 * Plain data shapes for backup sessions: result and summary records, plus a mutable manifest
 * holding flags and a list of entries. These types only hold values that callers set; none of them
 * has any behaviour.
 */
namespace Agent.System;

public sealed record RollbackResult(
    Guid SessionId,
    int RestoredEntries,
    int ConflictSkipped,
    int Failed,
    long RestoredBytes,
    DateTime FinishedAt);

public sealed record BackupSessionSummary(
    Guid Id,
    string Tier,
    DateTime CreatedAt,
    int EntryCount,
    long BackupBytes,
    bool RolledBack,
    string DriveRoot);

public sealed class BackupEntry
{
    public string OriginalPath { get; set; } = "";
    public string BackupPath { get; set; } = "";
    public long SizeBytes { get; set; }
    /// <summary>
    /// Defaults to "file" whenever a caller leaves it unset.
    /// </summary>
    public string Kind { get; set; } = "file";
}

public sealed class BackupManifest
{
    public Guid Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public string Tier { get; set; } = "";
    public List<string> AllowedRoots { get; set; } = new();
    public bool Committed { get; set; }
    public bool RolledBack { get; set; }
    public List<BackupEntry> Entries { get; set; } = new();
    public string Sig { get; set; }
}
