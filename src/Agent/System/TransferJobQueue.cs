/*
 * Keeps an in-memory table of transfer jobs keyed by Guid and runs each job's runner on a
 * thread-pool task, with a one-slot semaphore letting only one runner execute at a time. Enqueue
 * records a Queued entry and returns at once; the background task waits for the gate, rechecks the
 * entry under the lock, then marks it Running and calls the runner with a fresh cancellation token
 * and a progress callback. Results, progress and failures are written back into the entry under
 * the shared _sync lock, which also guards polling through Get, ActiveCount, Cancel and Cleanup.
 */
using System.Collections.Concurrent;
using Agent.Security;

namespace Agent.System;

/// <summary>
/// 应用层传输任务队列。
///
/// 任务立刻创建并返回 id;入队动作本身永不阻塞,
/// 实际执行在后台由 Task.Run + 单闸信号量驱动——
/// 同一时刻只有一个传输任务真正执行,其余任务排队等待。
///
/// 取消是协作式:排队中的任务直接标记为已取消,运行中的任务通过取消令牌通知执行体。
/// 进度通过 <see cref="TransferProgress"/> 上报。
/// </summary>
public sealed class TransferJobQueue
{
    /// <summary>全局单闸:保证同一时刻只有一个传输任务在跑。</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// A plain Dictionary, so every read and write, including those from background tasks and
    /// progress callbacks, must hold _sync.
    /// </summary>
    private readonly Dictionary<Guid, JobEntry> _jobs = [];
    private readonly object _sync = new();

    /// <summary>
    /// 传输执行体:在 ct 与 progress 下产出最终结果。
    /// </summary>
    public delegate TransferOutcome Runner(CancellationToken ct, IProgress<TransferProgress> progress);

    // ---------------------------------------------------------------------
    // 入队 + 查询 + 取消
    // ---------------------------------------------------------------------

    /// <summary>新建一个传输任务,立刻返回 id(不阻塞)。</summary>
    public Guid Enqueue(TransferKind kind, Runner runner)
    {
        var id = Guid.NewGuid();
        lock (_sync)
        {
            // State is left at its default, Queued.
            _jobs[id] = new JobEntry(id, kind, DateTime.Now);
        }

        // The task is discarded; its body catches runner exceptions, and the gate is released in
        // the finally block.
        _ = Task.Run(async () =>
        {
            // The wait has no token, so a job canceled while queued still waits its turn, then
            // leaves at the check below without running.
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                CancellationTokenSource? cts;
                lock (_sync)
                {
                    // Rechecked after the wait because Cancel may have marked the job Canceled, or
                    // Cleanup removed it, while it was queued.
                    if (!_jobs.TryGetValue(id, out var e) || e.State is TransferJobState.Canceled or TransferJobState.Done or TransferJobState.Failed)
                    {
                        return;
                    }
                    // The token source exists only from here on, so a Cancel that arrives earlier
                    // finds Cts null and cancels by changing the state instead.
                    cts = new CancellationTokenSource();
                    e.Cts = cts;
                    e.State = TransferJobState.Running;
                    e.Percent = 0;
                    e.Phase = "准备中…";
                }

                // Progress<T> created with no synchronization context posts each report to the
                // thread pool, so a report can arrive after SetResult; SetProgress drops it once
                // the job is finished.
                var progress = new Progress<TransferProgress>(p => SetProgress(id, p));
                try
                {
                    // The runner executes synchronously while holding the gate. It must throw
                    // OperationCanceledException to end as Canceled; if it returns normally, the
                    // job ends as Done even after a cancel.
                    var outcome = runner(cts.Token, progress);
                    SetResult(id, outcome);
                }
                catch (OperationCanceledException)
                {
                    SetState(id, TransferJobState.Canceled, 0, "已取消");
                }
                catch (Exception ex)
                {
                    AppLog.Error($"传输任务 {id} 失败", ex);
                    SetState(id, TransferJobState.Failed, 0, "执行失败：" + ex.Message, ex.Message);
                }
            }
            finally
            {
                // Released on every path, including the early return for a canceled job, so the
                // next queued job can start.
                _gate.Release();
            }
        });

        return id;
    }

    public TransferJobSnapshot? Get(Guid id)
    {
        lock (_sync)
        {
            return _jobs.TryGetValue(id, out var e) ? e.Snapshot() : null;
        }
    }

    public int ActiveCount
    {
        get
        {
            lock (_sync)
            {
                return _jobs.Values.Count(j => j.State is TransferJobState.Queued or TransferJobState.Running);
            }
        }
    }

    /// <summary>
    /// Returns false for unknown or finished jobs. A queued job becomes Canceled at once. A running
    /// job only gets its token signalled and stays Running until the runner exits.
    /// </summary>
    public bool Cancel(Guid id)
    {
        lock (_sync)
        {
            if (!_jobs.TryGetValue(id, out var e)) return false;
            if (e.State is TransferJobState.Done or TransferJobState.Failed or TransferJobState.Canceled) return false;
            e.Cts?.Cancel();
            if (e.State == TransferJobState.Queued)
            {
                e.State = TransferJobState.Canceled;
                e.FinishedAt = DateTime.Now;
            }
            return true;
        }
    }

    /// <summary>
    /// Drops only entries with FinishedAt set, so queued and running jobs are kept. With the
    /// default of 30, a job that finished 31 minutes ago is removed and one that finished 29
    /// minutes ago stays.
    /// </summary>
    public int Cleanup(int olderThanMinutes = 30)
    {
        var cut = DateTime.Now.AddMinutes(-olderThanMinutes);
        lock (_sync)
        {
            // Ids are collected into a list first, because removing from the dictionary while
            // enumerating it would throw.
            var drop = _jobs.Values
                .Where(j => j.FinishedAt.HasValue && j.FinishedAt.Value < cut)
                .Select(j => j.Id)
                .ToList();
            foreach (var id in drop)
            {
                _jobs.Remove(id);
            }
            return drop.Count;
        }
    }

    // ---------------------------------------------------------------------
    // 执行写回的状态变更(锁内)
    // ---------------------------------------------------------------------

    private void SetProgress(Guid id, TransferProgress p)
    {
        // 优先用调用方已算好的 Percent;
        // 其次按字节,最后按文件数。
        var percent = p.Percent
            ?? (p.TotalBytes > 0 ? (int)Math.Clamp(p.Bytes * 100 / p.TotalBytes, 0, 100)
                : p.Total > 0 ? (int)Math.Clamp(p.Done * 100L / p.Total, 0, 100)
                : 0);
        // 未给 Percent 且 Done < Total 时封顶 99,避免尚未完成就显示 100%。
        if (p.Percent is null && percent >= 100 && p.Done < p.Total)
            percent = 99;
        // The percent computed above is written under the lock, and nothing is written for a
        // finished job, so a late report cannot undo a final status.
        lock (_sync)
        {
            if (!_jobs.TryGetValue(id, out var e)) return;
            if (e.State is TransferJobState.Done or TransferJobState.Failed or TransferJobState.Canceled) return;
            e.Percent = percent;
            e.Phase = p.Phase;
            e.Bytes = p.Bytes;
            e.TotalBytes = p.TotalBytes;
            e.Done = p.Done;
            e.Total = p.Total;
            e.Skipped = p.Skipped;
        }
    }

    private void SetState(Guid id, TransferJobState state, int percent, string phase, string? error = null)
    {
        lock (_sync)
        {
            if (!_jobs.TryGetValue(id, out var e)) return;
            // Keeps a Running update from reviving a job that has already finished.
            if (state == TransferJobState.Running && e.State is TransferJobState.Done or TransferJobState.Failed or TransferJobState.Canceled) return;
            e.State = state;
            e.Percent = percent;
            e.Phase = phase;
            if (error is not null) e.Error = error;
            if (state is TransferJobState.Done or TransferJobState.Failed or TransferJobState.Canceled)
            {
                // Keeps the first finish time if one was already recorded.
                e.FinishedAt ??= DateTime.Now;
            }
        }
    }

    /// <summary>
    /// Has no terminal-state check, so a runner that returns normally overrides a Canceled mark,
    /// and FinishedAt is always overwritten.
    /// </summary>
    private void SetResult(Guid id, TransferOutcome outcome)
    {
        lock (_sync)
        {
            if (!_jobs.TryGetValue(id, out var e)) return;
            e.Summary = outcome.Summary;
            e.Payload = outcome.Payload;
            e.State = TransferJobState.Done;
            e.Percent = 100;
            e.Phase = "完成";
            e.FinishedAt = DateTime.Now;
        }
    }

    /// <summary>
    /// A mutable record touched only under _sync; callers see it only through Snapshot, which Get
    /// builds while still holding the lock.
    /// </summary>
    private sealed class JobEntry
    {
        public JobEntry(Guid id, TransferKind kind, DateTime startedAt)
        {
            Id = id;
            Kind = kind;
            StartedAt = startedAt;
        }

        public Guid Id { get; }
        public TransferKind Kind { get; }
        public DateTime StartedAt { get; }
        public TransferJobState State { get; set; }
        public int Percent { get; set; }
        public string Phase { get; set; } = "";
        public long Bytes { get; set; }
        public long TotalBytes { get; set; }
        public int Done { get; set; }
        public int Total { get; set; }
        public int Skipped { get; set; }
        public string? Summary { get; set; }
        public object? Payload { get; set; }
        public string? Error { get; set; }
        public DateTime? FinishedAt { get; set; }
        public CancellationTokenSource? Cts { get; set; }

        public TransferJobSnapshot Snapshot() => new(
            Id, State, Kind, Percent, Phase, Bytes, TotalBytes, Done, Total, Skipped,
            Summary, Payload, Error, StartedAt, FinishedAt);
    }
}
