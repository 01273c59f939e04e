namespace Agent.System;

/// <summary>可清理的一项：名称 + 目录 + 已占用字节数。</summary>
public sealed record CleanupItem(string Label, string Path, long SizeBytes);
