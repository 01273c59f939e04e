namespace Agent.System;

public sealed record PendingStartupInfo(string Name, string Command, string Reason);

public sealed record BootSolution(string Title, string Detail, string Action, string Argument);

public sealed record ChecklistItem(string Key, string Title, string Detail, string ActionLabel);

/// <summary>
/// Positional record: init-only properties, and two results with identical fields compare equal.
/// </summary>
public sealed record BootRestoreResult(
    bool Success,
    bool NeedReboot,
    string Message,
    string OriginalStartType);
