/*
 * Blocks the calling thread, polling a set of activity counters until their sum is zero or the
 * deadline passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Agent.System;

/// <summary>
/// 后台作业的排空屏障：退出前等待各作业的活动计数归零。
/// </summary>
public static class JobDrain
{
    /// <summary>
    /// 按给定间隔轮询各活动计数，直到全部归零或超时。
    /// true = 在超时内所有计数都已归零；false = 超时仍有作业未结束。
    /// </summary>
    public static bool WaitForIdle(IEnumerable<Func<int>> activeCounts, TimeSpan timeout,
        TimeSpan? poll = null)
    {
        if (activeCounts == null) return true;
        // The sequence is materialised once so it is not re-enumerated on every poll.
        IReadOnlyList<Func<int>> counts = activeCounts as IReadOnlyList<Func<int>> ?? activeCounts.ToList();
        if (counts.Count == 0) return true;

        var step = poll ?? TimeSpan.FromMilliseconds(200);
        if (step <= TimeSpan.Zero) step = TimeSpan.FromMilliseconds(50);

        // A negative or zero timeout puts the deadline at now, so the counters are still checked
        // once.
        var deadline = DateTime.UtcNow + (timeout > TimeSpan.Zero ? timeout : TimeSpan.Zero);
        while (true)
        {
            int busy = 0;
            foreach (var count in counts)
            {
                try { busy += count(); }
                catch { /* 统计出错时忽略该项 */ }
            }
            // The check is on the sum, so a negative count can offset a positive one.
            if (busy <= 0) return true;

            var remain = deadline - DateTime.UtcNow;
            if (remain <= TimeSpan.Zero) return false;
            // The sleep never overshoots the deadline. With 120 ms left and a 200 ms step, it
            // sleeps 120 ms.
            Thread.Sleep(remain < step ? remain : step);
        }
    }
}
