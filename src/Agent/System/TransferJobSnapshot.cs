namespace Agent.System;

/// <summary>传输进度：字节、文件数与阶段；Percent 为空时由队列按字节或文件数推算。</summary>
public sealed record TransferProgress(
    long Bytes,
    long TotalBytes,
    int Done,
    int Total,
    int Skipped,
    string Phase,
    int? Percent = null);

/// <summary>传输执行体的最终结果：一句摘要，外加可选的结果对象。</summary>
public sealed record TransferOutcome(string Summary, object? Payload = null);

/// <summary>传输任务快照——供前端 UI 轮询展示进度。</summary>
public sealed record TransferJobSnapshot(
    Guid Id,
    TransferJobState State,
    TransferKind Kind,
    int Percent,
    string Phase,
    long Bytes,
    long TotalBytes,
    int Done,
    int Total,
    int Skipped,
    string? Summary,
    object? Payload,
    string? Error,
    DateTime StartedAt,
    DateTime? FinishedAt);
