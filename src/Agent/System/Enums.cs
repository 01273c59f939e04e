/*
 * Enumerations shared by the agent's system code: job kinds and lifecycle states, cleanup tiers,
 * deletion modes, and category labels for caches, packages, space and boot sources.
 */
namespace Agent.System;

public enum AppCacheKind { Browser, App, Log, CrashDump }
public enum BootPostLoadSource { AutoService, DelayedService, ScheduledTask, StartupFolder, RunOnce }
public enum CleanTier { Simple, Medium, Deep }
public enum CleanupJobKind { Scan, Clean }
public enum CleanupJobState { Pending, Running, Done, Canceled, Failed }
public enum DeleteMode { RecycleBin, Backup, Permanent }
public enum OneCleanJobKind { Clean, Rollback }
public enum PackageCategory { UserDownload, InstallerCache }
public enum SpaceCategory { SafeClean, Confirm, DoNotTouch }
public enum SpaceJobState { Pending, Running, Done, Canceled, Failed }
/// <summary>
/// Queued is the first member and so the default value; a new transfer job entry starts Queued
/// without any assignment.
/// </summary>
public enum TransferJobState { Queued, Running, Done, Canceled, Failed }

public enum TransferKind
{
    Backup,
    MoveApp,
    Pagefile,
    Preview,
    Purge,
    AppCacheClean,
}
