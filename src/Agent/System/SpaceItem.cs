using System.IO;

namespace Agent.System;

/// <summary>C 盘大户整理的一项。</summary>
public sealed record TopFolder(string Name, string Path, double SizeGb);

/// <summary>
/// 统一的清理项结构。
/// </summary>
public sealed record SpaceItem(
    string Key,
    string Label,
    SpaceCategory Category,
    double SizeGb,
    string? Action = null,
    string? Guide = null,
    string? Reason = null,
    string? Detail = null);
