/*
 * Positional request records carrying parameters for cleanup, rollback, purge and move operations.
 */
using System;

namespace Agent.App.Contracts;

public record CleanupRequest(bool IncludeRecycleBin, bool RecycleToBin = true);
public record OneCleanRequest(string? Tier);
public record RollbackRequest(Guid? SessionId);
/// <summary>
/// With its defaults, PurgeRequest() has no session and All is false.
/// </summary>
public record PurgeRequest(Guid? SessionId = null, bool All = false);

// 移动
public record MoveRunRequest(string Source, string TargetParent);
public record MoveUndoRequest(string Source);
