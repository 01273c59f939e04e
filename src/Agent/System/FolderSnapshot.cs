namespace Agent.System;

/// <summary>文件夹扫描的返回快照。</summary>
public sealed record FolderSnapshot(string Name, string Path, double SizeGb);
