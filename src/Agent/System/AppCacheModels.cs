using Agent.Security;

namespace Agent.System;

/// <summary>App-cache bekas.</summary>
public sealed record AppCacheItem(string Path, string App, string Kind, string Label,
    long SizeBytes, long StaleBytes, int FileCount, int StaleCount, DateTime? NewestWrite);

/// <summary>Cadangan + rumusan app-cache.</summary>
public sealed record AppCacheScanResult(int StaleDays, long TotalBytes, long StaleBytes,
    int ItemCount, IReadOnlyList<AppCacheItem> Items, IReadOnlyList<string> Roots,
    IReadOnlyList<string>? ProtectedApps = null);

/// <summary>Hasil bersih app-cache.</summary>
public sealed record AppCacheCleanResult(long FreedBytes, int ItemCount,
    IReadOnlyList<string> Labels, int Skipped, string? Warning, int PreservedFiles = 0);
