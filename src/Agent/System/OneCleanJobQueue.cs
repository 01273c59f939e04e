/*
 * Runs clean and rollback jobs in the background one at a time and keeps per-job state that
 * callers poll by id. Enqueue records a Pending entry and starts a task that waits on a one-slot
 * semaphore, marks the entry Running, then calls the runner with a token and a progress reporter.
 * The runner's return value, an exception or a cancellation is written back through SetResult or
 * SetState. Every read or write of the job dictionary happens under the _sync lock. Get copies an
 * entry into a snapshot, Cancel signals or directly cancels a job, and Cleanup drops entries that
 * finished long enough ago.
 */
using Agent.Security;

namespace Agent.System;

/// <summary>
/// 异步任务队列。
/// 对齐前端 OneCleanIpcClient 的轮询协议：
///   start → 立即返回 Guid → ui-event → getProgress(taskId) 轮询 → 终态。
/// 串行化：全局一把锁，确保同一时刻只有一个 OneCleanService.Run/Rollback 在跑
/// （文件系统改动本就不能并发）。
/// </summary>
public sealed class OneCleanJobQueue
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Entries stay here after finishing until Cleanup removes them, so Get keeps answering for
    /// finished ids.
    /// </summary>
    private readonly Dictionary<Guid, JobEntry> _jobs = new();
    /// <summary>
    /// Guards _jobs and every mutable JobEntry field; _gate only orders execution and is never
    /// taken while this is held.
    /// </summary>
    private readonly object _sync = new();
    private readonly Func<OneCleanJobKind, CleanTier, Guid?, CancellationToken, IProgress<(int percent, string phase)>, object> _runner;

    public OneCleanJobQueue(
        Func<OneCleanJobKind, CleanTier, Guid?, CancellationToken, IProgress<(int percent, string phase)>, object>? runner = null)
    {
        // A null runner falls back to DefaultRunner, which builds a fresh OneCleanService for each
        // job.
        _runner = runner ?? DefaultRunner;
    }

    private static object DefaultRunner(
        OneCleanJobKind kind, CleanTier tier, Guid? sessionId, CancellationToken ct, IProgress<(int, string)> progress)
    {
        var svc = new OneCleanService(new BackupStore());
        // Any kind other than Clean goes to Rollback; a missing sessionId throws
        // ArgumentException, which Enqueue's task records as Failed.
        return kind == OneCleanJobKind.Clean
            ? svc.Run(tier, progress, ct)
            : svc.Rollback(sessionId ?? throw new ArgumentException("回退任务缺少 sessionId"), progress, ct);
    }

    public int ActiveCount
    {
        // Pending jobs waiting on the gate count as active too, not only the one running.
        get { lock (_sync) return _jobs.Values.Count(j => j.State is OneCleanJobState.Pending or OneCleanJobState.Running); }
    }

    /// <summary>提交任务（由队列串行执行——同一时刻只有一个真正运行）。</summary>
    public Guid Enqueue(OneCleanJobKind kind, CleanTier tier = CleanTier.Simple, Guid? sessionId = null)
    {
        var id = Guid.NewGuid();
        lock (_sync)
        {
            // A new entry starts in the enum's first member, Pending.
            _jobs[id] = new JobEntry(id, kind, tier, sessionId, DateTime.Now);
        }
        // 后台执行——不阻塞调用线程
        _ = Task.Run(async () =>
        {
            // The wait happens outside _sync, so Get and Cancel still work while jobs queue up.
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                CancellationTokenSource cts;
                lock (_sync)
                {
                    if (!_jobs.TryGetValue(id, out var job)) return;
                    // A job canceled while Pending is skipped here, and the finally block still
                    // releases the gate for the next one.
                    if (job.State is OneCleanJobState.Done or OneCleanJobState.Failed or OneCleanJobState.Canceled) return;
                    // The token source exists only once the job starts, so Cancel finds null for a
                    // Pending job and marks it Canceled itself.
                    cts = new CancellationTokenSource();
                    job.Cts = cts;
                    job.State = OneCleanJobState.Running;
                    job.Percent = 0;
                    job.Phase = "准备中…";
                }
                // Progress callbacks can arrive after the runner returns; SetState drops Running
                // updates on a terminal entry, so a late report cannot undo Done.
                var progress = new Progress<(int percent, string phase)>(p => SetState(id, OneCleanJobState.Running, p.percent, p.phase));
                try
                {
                    // The runner runs synchronously on this pool thread while holding the gate.
                    var result = _runner(kind, tier, sessionId, cts.Token, progress);
                    SetResult(id, kind, result);
                }
                catch (OperationCanceledException)
                {
                    SetState(id, OneCleanJobState.Canceled, 0, "已取消");
                }
                catch (Exception ex)
                {
                    AppLog.Error($"一键清理任务 {id} 失败", ex);
                    SetState(id, OneCleanJobState.Failed, 0, $"执行失败：{ex.Message}", ex.Message);
                }
            }
            finally
            {
                _gate.Release();
            }
        });
        return id;
    }

    /// <summary>查询任务快照（不存在返回 null）。供前端 getProgress 轮询。</summary>
    public OneCleanJobSnapshot? Get(Guid id)
    {
        lock (_sync) return _jobs.TryGetValue(id, out var j) ? j.Snapshot() : null;
    }

    /// <summary>取消任务。终态之后 false（不改写已完成状态）。</summary>
    public bool Cancel(Guid id)
    {
        lock (_sync)
        {
            if (!_jobs.TryGetValue(id, out var j)) return false;
            if (j.State is OneCleanJobState.Done or OneCleanJobState.Failed or OneCleanJobState.Canceled) return false;
            j.Cts?.Cancel();
            if (j.State == OneCleanJobState.Pending)
            {
                j.State = OneCleanJobState.Canceled;
                j.Phase = "已取消";
                j.FinishedAt = DateTime.Now;
            }
            // Running 态由执行中抛出的 OperationCanceledException 写回 Canceled
            return true;
        }
    }

    /// <summary>清理已结束的旧任务（内存里的记录不能无限堆积）。</summary>
    public int Cleanup(int olderThanMinutes = 30)
    {
        // For example, with the default 30 at 10:00 the cut is 9:30: a job finished at 9:20 is
        // removed, one finished at 9:40 is kept.
        var cut = DateTime.Now.AddMinutes(-olderThanMinutes);
        lock (_sync)
        {
            // Unfinished jobs have no FinishedAt, so they are never removed here.
            var victims = _jobs.Values.Where(j => j.FinishedAt.HasValue && j.FinishedAt.Value < cut).Select(j => j.Id).ToList();
            foreach (var v in victims) _jobs.Remove(v);
            return victims.Count;
        }
    }

    private void SetState(Guid id, OneCleanJobState state, int percent, string phase, string? error = null)
    {
        lock (_sync)
        {
            if (!_jobs.TryGetValue(id, out var j)) return;
            // The pattern binds to j.State, so only Running updates are blocked on a terminal
            // entry; terminal states still overwrite.
            if (state == OneCleanJobState.Running && j.State is OneCleanJobState.Done or OneCleanJobState.Failed or OneCleanJobState.Canceled) return;
            j.State = state;
            j.Percent = percent;
            j.Phase = phase;
            if (error != null) j.Error = error;
            // The first finish time is kept if a terminal state is written twice.
            if (state is OneCleanJobState.Done or OneCleanJobState.Failed or OneCleanJobState.Canceled)
                j.FinishedAt ??= DateTime.Now;
        }
    }

    private void SetResult(Guid id, OneCleanJobKind kind, object result)
    {
        lock (_sync)
        {
            if (!_jobs.TryGetValue(id, out var j)) return;
            // A result of neither type leaves both fields null but still marks the job Done.
            if (result is OneCleanResult cr) j.Result = cr;
            else if (result is RollbackResult rb) j.Rollback = rb;
            j.State = OneCleanJobState.Done;
            j.Percent = 100;
            j.Phase = "完成";
            j.FinishedAt = DateTime.Now;
        }
    }

    private sealed class JobEntry
    {
        public JobEntry(Guid id, OneCleanJobKind kind, CleanTier tier, Guid? sessionId, DateTime startedAt)
        {
            Id = id;
            Kind = kind;
            Tier = tier;
            SessionId = sessionId;
            StartedAt = startedAt;
        }
        public Guid Id { get; }
        public OneCleanJobKind Kind { get; }
        public CleanTier Tier { get; }
        public Guid? SessionId { get; }
        public OneCleanJobState State { get; set; }
        public int Percent { get; set; }
        public string Phase { get; set; } = "";
        public OneCleanResult? Result { get; set; }
        public RollbackResult? Rollback { get; set; }
        public string? Error { get; set; }
        public DateTime StartedAt { get; }
        public DateTime? FinishedAt { get; set; }
        public CancellationTokenSource? Cts { get; set; }

        /// <summary>
        /// The snapshot copies the current values, so callers read them outside the lock.
        /// </summary>
        public OneCleanJobSnapshot Snapshot() => new(Id, Kind, State, Percent, Phase, Tier, SessionId, Result, Rollback, Error, StartedAt, FinishedAt);
    }
}
