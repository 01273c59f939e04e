namespace Agent.System;

/// <summary>一键清理异步任务的状态。</summary>
public enum OneCleanJobState { Pending, Running, Done, Failed, Canceled }

/// <summary>任务快照——供前端 UI 轮询展示进度。</summary>
public sealed record OneCleanJobSnapshot(
    Guid Id,
    OneCleanJobKind Kind,
    OneCleanJobState State,
    int Percent,
    string Phase,
    CleanTier Tier,
    Guid? SessionId,
    OneCleanResult? Result,
    RollbackResult? Rollback,
    string? Error,
    DateTime StartedAt,
    DateTime? FinishedAt);
