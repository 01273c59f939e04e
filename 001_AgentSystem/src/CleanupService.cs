using System.Collections.Generic;

namespace Agent.System;

/// <summary>扫描结果（只做统计，不删任何文件）。</summary>
public sealed record CleanupScanResult(long TotalBytes, IReadOnlyList<CleanupItem> Items, long RecycleBinBytes);

/// <summary>
/// 单条瘦身清理目标，包含标签和文件路径以及可选的过滤模式。
/// </summary>
public sealed record CleanTarget(string Label, string Path, string? FilePattern = null);
