/*
 * Immutable positional records that carry request payloads for agent operations, with value
 * equality and constructor initialization provided by the record syntax.
 */
namespace Agent.App.Contracts;

public record StartupToggleRequest(string Name, string Source, bool Enabled);
public record BoostUndoRequest(string Kind);
public record OptimizeRequest(bool DryRun);
public record BackupRunRequest(string Source, string TargetRoot);
/// <summary>
/// Callers may omit Drive, which then defaults to null.
/// </summary>
public record SpaceRunRequest(string Key, string? Drive = null);
public record SpacePagefileMoveRequest(string Drive);
public record ServiceToggleRequest(string Name, bool Enabled, bool Guard = false);
public record RevivalDisableRequest(string Name);
/// <summary>
/// Unlike SpaceRunRequest, Drive has no default here, so callers must pass it explicitly, even as
/// null.
/// </summary>
public record SpaceAnalyzeRequest(bool All, string? Drive);
public record ReinstallDownloadRequest(string OptionId);
public record ReinstallLaunchRequest(string Mode, bool DryRun);
