namespace Agent.System;

/// <summary>防复活扫描结果：服务本身的程序路径与找到的复活来源。</summary>
public sealed record RevivalScanResult(string Name, string? Program, IReadOnlyList<RevivalSource> Sources, string Summary);
