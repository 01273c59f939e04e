/*
 * Reports how well the ledger would survive a user clearing their own copies. It checks whether
 * HKLM is seeded with a key, whether the HKLM copies exist, and how many user-side copies remain.
 * Status gathers these into an anonymous object and reads the clock and first-run anchors from
 * HKLM only.
 */
using System.Linq;

namespace SysOptimizer.Licensing;

/// <summary>
/// 重置防护状态（供自检使用）：台账是否启用、HKLM 是否可写、
/// 各副本是否存在，以及用户态副本清空后能否从 HKLM 恢复。
/// </summary>
internal static class ResetGuard
{
    private static readonly string[] Names = { "clock", "first-run", "usage" };

    /// <summary>HKLM 已初始化且机器密钥已落盘。</summary>
    public static bool Active => GuardStore.IsSeeded() && GuardStore.SealKey != null;

    /// <summary>用户态副本是否已全部清空（只剩 HKLM）。</summary>
    public static bool UserMirrorsCleared()
    {
        // Returns false as soon as any of the three names still has a user-side copy.
        foreach (var n in Names) if (MirrorStore.ReadUser(n).Length > 0) return false;
        return true;
    }

    /// <summary>
    /// HKLM 上是否同时存在 clock 与 usage 副本。
    /// </summary>
    public static bool RecoverableAfterClear()
        => GuardStore.ReadAll("clock").Length > 0 && GuardStore.ReadAll("usage").Length > 0;

    public static object Status()
    {
        var mid = LicenseRuntime.MachineId;
        // Only HKLM copies are read here, so these values show what would remain without the user
        // mirrors. An anchor that fails to verify is reported as 0 below.
        var clock = AnchorStore.ReadFrom(GuardStore.ReadAll("clock"), mid);
        var first = AnchorStore.ReadFrom(GuardStore.ReadAll("first-run"), mid);
        return new
        {
            active = Active,
            hklmAvailable = GuardStore.CanWrite,
            keyPath = GuardStore.KeyPath,
            installedAt = GuardStore.Installed(),
            machineKeyPresent = GuardStore.SealKey != null,
            clockMirrored = GuardStore.ReadAll("clock").Length > 0,
            firstRunMirrored = GuardStore.ReadAll("first-run").Length > 0,
            usageMirrored = GuardStore.ReadAll("usage").Length > 0,
            userMirrors = Names.Sum(n => MirrorStore.ReadUser(n).Length),
            userMirrorsCleared = UserMirrorsCleared(),
            recoverableAfterClear = RecoverableAfterClear(),
            lastTickTicks = clock.ok ? clock.ticks : 0L,
            firstTickTicks = first.ok ? first.ticks : 0L,
            sealedSerials = UsageCounter.TotalProtected(mid)
        };
    }
}
