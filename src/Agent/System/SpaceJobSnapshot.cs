using System;
using System.Collections.Generic;

namespace Agent.System;

/// <summary>分析任务快照（轮询返回）。</summary>
public sealed record SpaceJobSnapshot(
    Guid Id,
    SpaceJobState State,
    int Percent,
    string Phase,
    bool All,
    string Drive,
    IReadOnlyList<SpaceAnalyzeResult>? Result,
    string? Error,
    DateTime StartedAt,
    DateTime? FinishedAt);
