/*
 * Runs disk-cleanup scans and cleans as background jobs keyed by a Guid, one job at a time.
 * Enqueue records an entry under _sync and starts a thread-pool task that waits on the single-slot
 * _gate. That task re-checks the entry, marks it Running and calls the runner. Progress, result,
 * cancellation and failure are written back through SetState and SetResult under the same lock.
 * Callers poll Get for detached snapshots. Cancel either ends a not-yet-started job at once or
 * signals a running job's token, and Cleanup drops entries that finished long enough ago.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Agent.Security;

namespace Agent.System;

/// <summary>
/// 瘦身异步任务队列。
/// 清理可能很久，放到后台任务里执行，支持进度与取消。
/// 任意时刻只允许一个任务运行（简单串行 = 避免资源争抢）。
/// </summary>
public sealed class CleanupJobQueue
{
    /// <summary>
    /// The runner receives kind, includeRecycleBin, recycleToBin, token and progress, and returns
    /// an object that SetResult sorts by type; a result of any other type still marks the job Done,
    /// with neither Scan nor Clean set.
    /// </summary>
    private readonly Func<CleanupJobKind, bool, bool, CancellationToken, IProgress<(int percent, string phase)>, object> _runner;
    /// <summary>
    /// Guarded by _sync: every read and write of this dictionary or of a JobEntry's fields happens
    /// inside lock (_sync).
    /// </summary>
    private readonly Dictionary<Guid, JobEntry> _jobs = new();
    private readonly object _sync = new();
    /// <summary>
    /// Count 1 with max 1, so a job enqueued behind a long clean stays waiting here, not Running,
    /// until the previous job's finally releases it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1); // 串行执行（保证同一时刻只有一个清理在跑）

    /// <param name="runner">实际执行任务：返回 CleanupScanResult 或 CleanupResult。可注入（便于测试）。</param>
    public CleanupJobQueue(Func<CleanupJobKind, bool, bool, CancellationToken, IProgress<(int, string)>, object>? runner = null)
    {
        // With no injected runner, each job builds a fresh CleanupService, so the target list is
        // rebuilt per job.
        _runner = runner ?? DefaultRunner;
    }

    private static object DefaultRunner(CleanupJobKind kind, bool includeRecycleBin, bool recycleToBin,
        CancellationToken ct, IProgress<(int, string)> progress)
    {
        var svc = new CleanupService();
        return kind == CleanupJobKind.Scan
            ? svc.Scan(progress, ct)
            : svc.Clean(includeRecycleBin, recycleToBin, progress, ct);
    }

    /// <summary>入队一个任务（扫描或清理），后台异步执行。返回任务 Id。</summary>
    public Guid Enqueue(CleanupJobKind kind, bool includeRecycleBin = false, bool recycleToBin = true)
    {
        var id = Guid.NewGuid();
        lock (_sync)
        {
            // The entry is stored before the task starts, so Get and Cancel already see the
            // returned id. Its State is left at the enum's default value.
            _jobs[id] = new JobEntry(id, kind, includeRecycleBin, recycleToBin, DateTime.Now);
        }

        // Fire-and-forget: the id returns immediately, and runner exceptions are caught inside the
        // task and turned into Failed or Canceled states.
        _ = Task.Run(async () =>
        {
            await _gate.WaitAsync().ConfigureAwait(false); // 串行执行
            try
            {
                CancellationTokenSource cts;
                lock (_sync)
                {
                    // Re-checked after the gate because, while waiting, Cancel may have marked the
                    // job Canceled or Cleanup may have removed it; the early return still runs the
                    // finally that releases the gate.
                    if (!_jobs.TryGetValue(id, out var entry) || entry.State is CleanupJobState.Canceled or CleanupJobState.Failed or CleanupJobState.Done)
                    {
                        return; // 已被取消/失败/完成
                    }

                    // The token source exists only from this point, so Cancel on a job still
                    // waiting has no token to signal and instead sets Canceled directly.
                    cts = new CancellationTokenSource();
                    entry.Cts = cts;
                    entry.State = CleanupJobState.Running;
                    entry.Percent = 0;
                    entry.Phase = "准备中…";
                }

                // Progress<T> invokes its handler through the captured synchronization context or
                // the thread pool, so a report can arrive after the job has ended; SetState drops
                // Running updates for finished entries for that reason.
                var progress = new Progress<(int percent, string phase)>(p =>
                {
                    SetState(id, CleanupJobState.Running, p.percent, p.phase);
                });

                try
                {
                    // The runner executes synchronously on this pool thread while the gate is
                    // held.
                    var result = _runner(kind, includeRecycleBin, recycleToBin, cts.Token, progress);
                    SetResult(id, kind, result);
                }
                catch (OperationCanceledException)
                {
                    SetState(id, CleanupJobState.Canceled, 0, "已取消");
                }
                catch (Exception ex)
                {
                    AppLog.Error($"瘦身任务 {id} 失败", ex);
                    SetState(id, CleanupJobState.Failed, 0, $"执行失败：{ex.Message}", ex.Message);
                }
            }
            finally
            {
                _gate.Release();
            }
        });

        return id;
    }

    /// <summary>获取某任务的快照（未找到返回 null）。</summary>
    public CleanupJobSnapshot? Get(Guid id)
    {
        lock (_sync)
        {
            // A new snapshot record is built under the lock, so the caller gets one consistent set
            // of fields that later updates do not touch.
            return _jobs.TryGetValue(id, out var e) ? e.Snapshot() : null;
        }
    }

    /// <summary>活跃任务数量（Running/Pending）。</summary>
    public int ActiveCount
    {
        get
        {
            lock (_sync)
            {
                return _jobs.Values.Count(j => j.State is CleanupJobState.Running or CleanupJobState.Pending);
            }
        }
    }

    /// <summary>请求取消某任务（已结束则忽略）。</summary>
    public bool Cancel(Guid id)
    {
        lock (_sync)
        {
            // Only terminal states return false; any other state, including a job still waiting
            // for the gate, returns true.
            if (!_jobs.TryGetValue(id, out var entry) || entry.State is CleanupJobState.Done or CleanupJobState.Failed or CleanupJobState.Canceled)
            {
                return false;
            }

            // For a running job the state is not changed here. It becomes Canceled only if the
            // runner throws OperationCanceledException; a runner that finishes anyway ends as
            // Done.
            entry.Cts?.Cancel();
            if (entry.State == CleanupJobState.Pending)
            {
                entry.State = CleanupJobState.Canceled;
                entry.Phase = "已取消";
                entry.FinishedAt = DateTime.Now;
            }

            return true;
        }
    }

    /// <summary>清理一段时间前结束的任务记录（默认 30 分钟），避免长跑泄漏。</summary>
    public int Cleanup(int olderThanMinutes = 30)
    {
        // Example: called at 10:40 with the default 30 gives a cut of 10:10, so jobs that finished
        // before 10:10 are removed. Jobs with no FinishedAt (not yet ended) are never removed.
        var cut = DateTime.Now.AddMinutes(-olderThanMinutes);
        lock (_sync)
        {
            var stale = _jobs.Values.Where(j => j.FinishedAt is DateTime t && t < cut)
                .Select(j => j.Id).ToList();
            foreach (var id in stale)
            {
                _jobs.Remove(id);
            }

            return stale.Count;
        }
    }

    private void SetState(Guid id, CleanupJobState state, int percent, string phase, string? error = null)
    {
        lock (_sync)
        {
            if (!_jobs.TryGetValue(id, out var entry))
            {
                return;
            }

            // Only Running updates are blocked after a terminal state; a terminal state passed in
            // still overwrites the entry.
            if (state == CleanupJobState.Running && entry.State is CleanupJobState.Done or CleanupJobState.Canceled or CleanupJobState.Failed)
            {
                return; // 已结束，不再更新
            }

            entry.State = state;
            entry.Percent = percent;
            entry.Phase = phase;
            if (error != null)
            {
                entry.Error = error;
            }

            if (state is CleanupJobState.Done or CleanupJobState.Failed or CleanupJobState.Canceled)
            {
                // ??= keeps the first finish time if a terminal state is written more than once.
                entry.FinishedAt ??= DateTime.Now;
            }
        }
    }

    private void SetResult(Guid id, CleanupJobKind kind, object result)
    {
        lock (_sync)
        {
            if (!_jobs.TryGetValue(id, out var entry))
            {
                return;
            }

            // Dispatch by runtime type: a scan fills Scan, a clean fills Clean.
            if (result is CleanupScanResult s)
            {
                entry.Scan = s;
            }
            else if (result is CleanupResult c)
            {
                entry.Clean = c;
            }

            // SetResult does not check the current state, so a result arriving after a cancel
            // request marks the job Done.
            entry.State = CleanupJobState.Done;
            entry.Percent = 100;
            entry.Phase = "完成";
            entry.FinishedAt = DateTime.Now;
        }
    }

    /// <summary>
    /// The mutable per-job record owned by the queue; outside code only ever sees it through
    /// Snapshot.
    /// </summary>
    private sealed class JobEntry
    {
        public JobEntry(Guid id, CleanupJobKind kind, bool includeRecycleBin, bool recycleToBin, DateTime startedAt)
        {
            Id = id;
            Kind = kind;
            IncludeRecycleBin = includeRecycleBin;
            RecycleToBin = recycleToBin;
            StartedAt = startedAt;
        }

        public Guid Id { get; }
        public CleanupJobKind Kind { get; }
        public bool IncludeRecycleBin { get; }
        public bool RecycleToBin { get; }
        public DateTime StartedAt { get; }
        public CleanupJobState State { get; set; }
        public int Percent { get; set; }
        public string Phase { get; set; } = "";
        public CleanupScanResult? Scan { get; set; }
        public CleanupResult? Clean { get; set; }
        public string? Error { get; set; }
        public DateTime? FinishedAt { get; set; }
        public CancellationTokenSource? Cts { get; set; }

        /// <summary>
        /// The snapshot leaves out the input flags and the token source.
        /// </summary>
        public CleanupJobSnapshot Snapshot()
            => new(Id, Kind, State, Percent, Phase, Scan, Clean, Error, StartedAt, FinishedAt);
    }
}

/// <summary>瘦身后台任务的状态快照。</summary>
public sealed record CleanupJobSnapshot(
    Guid Id,
    CleanupJobKind Kind,
    CleanupJobState State,
    int Percent,
    string Phase,
    CleanupScanResult? Scan,
    CleanupResult? Clean,
    string? Error,
    DateTime StartedAt,
    DateTime? FinishedAt
);
