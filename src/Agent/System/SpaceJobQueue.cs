/*
 * Runs disk space analyses in the background, one at a time, and keeps a record for each job that
 * callers can poll by id. Enqueue stores the entry and then starts a task that waits on a one-slot
 * semaphore before it calls the runner delegate with a cancellation token and a progress sink.
 * Every change to an entry happens under the _sync lock, and Get copies the entry's fields into a
 * snapshot under that same lock. Once a job reaches Done, Failed or Canceled, later Running
 * reports cannot change it. The job stays in memory until Cleanup removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Agent.Security;

namespace Agent.System;

/// <summary>
/// 磁盘空间分析任务队列（单串行通道）。
/// 添加任务 → 后台执行 → 进度推送 → 也能立即拿到快照。
/// </summary>
public sealed class SpaceJobQueue
{
    /// <summary>
    /// This is the mutable record for one job. The outer class reads and writes its settable
    /// properties only inside _sync locks.
    /// </summary>
    private sealed class JobEntry
    {
        public JobEntry(Guid id, bool all, string drive, DateTime startedAt)
        {
            Id = id;
            All = all;
            Drive = drive;
            StartedAt = startedAt;
        }

        public Guid Id { get; }
        public bool All { get; }
        public string Drive { get; }
        public DateTime StartedAt { get; }

        public SpaceJobState State { get; set; }
        public int Percent { get; set; }
        public string Phase { get; set; } = "";
        public IReadOnlyList<SpaceAnalyzeResult>? Result { get; set; }
        public string? Error { get; set; }
        public DateTime? FinishedAt { get; set; }
        public CancellationTokenSource? Cts { get; set; }

        public SpaceJobSnapshot Snapshot() => new(Id, State, Percent, Phase, All, Drive, Result, Error, StartedAt, FinishedAt);
    }

    /// <summary>
    /// The runner is called as (all, drive, token, progress) and returns the analysis results.
    /// Passing null to the constructor selects DefaultRunner.
    /// </summary>
    private readonly Func<bool, string, CancellationToken, IProgress<(int percent, string phase)>, IReadOnlyList<SpaceAnalyzeResult>> _runner;
    /// <summary>
    /// Because the semaphore has a single slot, only one runner call is in progress at any moment,
    /// across all jobs.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<Guid, JobEntry> _jobs = new();
    private readonly object _sync = new();

    public SpaceJobQueue(Func<bool, string, CancellationToken, IProgress<(int percent, string phase)>, IReadOnlyList<SpaceAnalyzeResult>>? runner = null)
    {
        _runner = runner ?? DefaultRunner;
    }

    private static IReadOnlyList<SpaceAnalyzeResult> DefaultRunner(bool all, string drive, CancellationToken ct, IProgress<(int, string)> progress)
    {
        // When all is false, the single result from Analyze is wrapped in a one-element array, so
        // both branches return a list.
        var analyzer = new DiskSpaceService();
        // 说明：串行单次（一个盘或全部盘），把 (percent,phase) 转发进度即可实时展示。
        return all ? analyzer.AnalyzeAll(ct, progress) : new[] { analyzer.Analyze(drive, ct, progress) };
    }

    public Guid Enqueue(bool all, string drive)
    {
        var id = Guid.NewGuid();
        lock (_sync)
        {
            // StartedAt records when the job was enqueued, not when it acquired the gate.
            _jobs[id] = new JobEntry(id, all, drive, DateTime.Now);
        }
        // The task is not awaited, so the id is returned before the job has started.
        _ = Task.Run(async () =>
        {
            await _gate.WaitAsync();
            CancellationTokenSource? cts;
            try
            {
                lock (_sync)
                {
                    // A job canceled while it waited for the gate is skipped. The return still
                    // runs the finally block, so the gate is released for the next job.
                    if (!_jobs.TryGetValue(id, out var e) || e.State is SpaceJobState.Done or SpaceJobState.Failed or SpaceJobState.Canceled)
                    {
                        return;
                    }

                    // The token source is created only once the job runs. Until then Cancel finds
                    // Cts null and marks the job Canceled directly.
                    cts = new CancellationTokenSource();
                    e.Cts = cts;
                    e.State = SpaceJobState.Running;
                    e.Percent = 0;
                    e.Phase = "准备扫描…";
                }

                // Progress reports may arrive after SetResult has run. SetState's terminal check
                // discards those late Running updates.
                var progress = new Progress<(int percent, string phase)>(p =>
                    SetState(id, SpaceJobState.Running, p.percent, p.phase));
                var res = _runner(all, drive, cts.Token, progress);
                SetResult(id, res);
            }
            catch (OperationCanceledException)
            {
                // This is reached only if the runner throws on the token. A running job that
                // Cancel has signalled stays Running until then.
                SetState(id, SpaceJobState.Canceled, 0, "已取消");
            }
            catch (Exception ex)
            {
                AppLog.Error($"磁盘分析任务 {id} 失败", ex);
                // The message is stored both in the Phase text and in Error.
                SetState(id, SpaceJobState.Failed, 0, $"分析失败：{ex.Message}", ex.Message);
            }
            finally
            {
                _gate.Release();
            }
        });
        return id;
    }

    public SpaceJobSnapshot? Get(Guid id)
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
                // Entries in Pending or Running state count as active. Finished entries are not
                // counted, even before Cleanup removes them.
                return _jobs.Values.Count(j => j.State is SpaceJobState.Pending or SpaceJobState.Running);
            }
        }
    }

    public bool Cancel(Guid id)
    {
        lock (_sync)
        {
            if (!_jobs.TryGetValue(id, out var e) || e.State is SpaceJobState.Done or SpaceJobState.Failed or SpaceJobState.Canceled)
            {
                return false;
            }
            // For a running job this only signals the token. Its state changes later, when the
            // runner's outcome is handled in Enqueue's task.
            e.Cts?.Cancel();
            if (e.State == SpaceJobState.Pending)
            {
                e.State = SpaceJobState.Canceled;
                e.FinishedAt = DateTime.Now;
            }
            return true;
        }
    }

    /// <summary>清理已结束且早于指定时间的任务，防止内存泄漏。</summary>
    public int Cleanup(int olderThanMinutes = 30)
    {
        // For example, with the default of 30 at 12:00 the cut is 11:30, so a job that finished at
        // 11:29 is removed. Jobs with no FinishedAt are kept.
        var cut = DateTime.Now.AddMinutes(-olderThanMinutes);
        lock (_sync)
        {
            var expired = _jobs.Values.Where(j => j.FinishedAt is not null && j.FinishedAt.Value < cut)
                                      .Select(j => j.Id).ToList();
            foreach (var id in expired)
            {
                _jobs.Remove(id);
            }
            return expired.Count;
        }
    }

    private void SetState(Guid id, SpaceJobState state, int percent, string phase, string? error = null)
    {
        lock (_sync)
        {
            if (!_jobs.TryGetValue(id, out var e))
            {
                return;
            }
            // 终态后不再降级。
            if (state == SpaceJobState.Running && e.State is SpaceJobState.Done or SpaceJobState.Failed or SpaceJobState.Canceled)
            {
                return;
            }
            e.State = state;
            e.Percent = percent;
            e.Phase = phase;
            if (error is not null)
            {
                e.Error = error;
            }
            if (state is SpaceJobState.Done or SpaceJobState.Failed or SpaceJobState.Canceled)
            {
                // The ??= operator keeps the first finish time that was recorded.
                e.FinishedAt ??= DateTime.Now;
            }
        }
    }

    private void SetResult(Guid id, IReadOnlyList<SpaceAnalyzeResult> result)
    {
        lock (_sync)
        {
            if (!_jobs.TryGetValue(id, out var e))
            {
                return;
            }
            // This sets Done without checking the current state, so a job that returns normally
            // after being signalled still ends as Done.
            e.Result = result;
            e.State = SpaceJobState.Done;
            e.Percent = 100;
            e.Phase = "完成";
            e.FinishedAt = DateTime.Now;
        }
    }
}
