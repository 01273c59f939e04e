/*
 * Lists every /api route with how licensing treats it, and resolves a request path to its entry.
 * The four helpers fix each flag combination: Always is free in every state, View needs Free,
 * Trend needs Pro without metering, and Paid needs Pro and is the only metered kind. Resolve tries
 * an exact, case-insensitive match on the path without trailing slashes before template matching,
 * and takes the first hit in array order. LicensePolicy only reads that entry: an unlisted path
 * reports Enterprise and is never metered, because a null entry fails the == true test.
 */
namespace SysOptimizer.Licensing;

/// <summary>授权声明表的一项：路由模板、是否任何状态都放行、所需等级、写请求是否计次。</summary>
internal sealed record LicenseManifestEntry(string Route, bool AlwaysFree, LicenseTier Tier, bool Metered);

/// <summary>
/// 授权声明表：每个 /api 接口都必须在这里登记，未登记的一律拒绝。
/// 基础清理、查看与回退永久免费；趋势与持续指标（L2）和其余写操作属高级功能（体验期内可用，写操作计次）。
/// </summary>
internal static class LicenseManifest
{
    /// <summary>
    /// These routes report tier Free and are never metered; AlwaysFree is the only flag that sets
    /// them apart from View entries.
    /// </summary>
    private static LicenseManifestEntry Always(string r) => new(r, true, LicenseTier.Free, false);
    private static LicenseManifestEntry View(string r) => new(r, false, LicenseTier.Free, false);
    private static LicenseManifestEntry Trend(string r) => new(r, false, LicenseTier.Pro, false);
    private static LicenseManifestEntry Paid(string r) => new(r, false, LicenseTier.Pro, true);

    /// <summary>
    /// Resolve scans this array in order, so when two templates of the same length could both match
    /// a path, the earlier entry wins.
    /// </summary>
    private static readonly LicenseManifestEntry[] Entries =
    [
        // 核心、授权、反馈、安全：任何状态都放行
        Always("/api/health"), Always("/api/session"), Always("/api/info"),
        Always("/api/license/status"), Always("/api/license/reinstall-advice"), Always("/api/license/state"),
        Always("/api/license/import"), Always("/api/license/guard"),
        Always("/api/feedback/status"), Always("/api/feedback/report"), Always("/api/feedback/export"),
        Always("/api/feedback/config"), Always("/api/feedback/submit"), Always("/api/feedback/upload"),
        Always("/api/feedback/clear"),
        Always("/api/security/logs"), Always("/api/security/logs/clear"), Always("/api/security/admin"),
        Always("/api/security/autostart"), Always("/api/security/autostart/toggle"),
        // 基础清理永久免费
        Always("/api/cleanup/scan"), Always("/api/cleanup/scan/start"), Always("/api/cleanup/run"),
        Always("/api/cleanup/run/start"), Always("/api/cleanup/job/{id}"),
        Always("/api/oneclean/start"), Always("/api/oneclean/preview/start"), Always("/api/oneclean/rollback/start"),
        Always("/api/oneclean/history"), Always("/api/oneclean/job/{id}"),
        // 任务轮询与取消、回退
        Always("/api/transfer/job/{id}"), Always("/api/space/job/{id}"), Always("/api/reinstall/job/{id}"),
        Always("/api/reinstall/job/{id}/cancel"),
        Always("/api/move/undo"), Always("/api/boost/undo"), Always("/api/boost/changes"),
        Always("/api/space/pagefile/undo"), Always("/api/services/revival/undo"), Always("/api/boot/restore"),
        Always("/api/boot/sampler/disable"),
        // 查看：免费
        View("/api/storage/health"), View("/api/diagnose/errors"), View("/api/diagnose/dumps"), View("/api/diagnose/report"),
        View("/api/boot/last"), View("/api/boot/durations"), View("/api/boot/phases"), View("/api/boot/postload"),
        View("/api/boot/diagnose"), View("/api/boot/sampler"),
        View("/api/boost/startup"), View("/api/boost/power"), View("/api/boost/visual"),
        View("/api/services/auto"), View("/api/services/revival"),
        View("/api/move/apps"), View("/api/move/candidates"), View("/api/move/list"),
        View("/api/backup/sources"), View("/api/cache/scan"), View("/api/packages/scan"),
        View("/api/space/analyze/start"), View("/api/space/analyze/all"), View("/api/space/analyze/progress"),
        View("/api/reinstall/readiness"), View("/api/reinstall/plan"), View("/api/optimize/checklist"),
        View("/api/report/html"), View("/api/report/safety"),
        // 趋势与持续指标（L2）：不计次
        Trend("/api/health/metrics"), Trend("/api/health/history"), Trend("/api/space/compare"),
        Trend("/api/boot/trace"), Trend("/api/report/effect"), Trend("/api/report/evidence"),
        Trend("/api/report/watch"), Trend("/api/fleet/summary"),
        // 高级功能的写操作：计次（快照列表的 GET 不计次）
        Paid("/api/move/run"), Paid("/api/move/run/start"), Paid("/api/backup/run"), Paid("/api/backup/run/start"),
        Paid("/api/boost/startup/toggle"), Paid("/api/boost/startup/recommended"), Paid("/api/boost/power/high"),
        Paid("/api/boost/visual/best"), Paid("/api/services/toggle"), Paid("/api/services/revival/disable"),
        Paid("/api/space/run"), Paid("/api/space/pagefile/move"), Paid("/api/space/snapshot"),
        Paid("/api/space/snapshots"), Paid("/api/space/snapshots/{id}"),
        Paid("/api/cache/clean/start"), Paid("/api/packages/clean/start"), Paid("/api/optimize/run"),
        Paid("/api/reinstall/download/start"), Paid("/api/reinstall/iso/build/start"),
        Paid("/api/reinstall/upgrade/launch"), Paid("/api/reinstall/iso/eject"),
        Paid("/api/boot/enable-log"), Paid("/api/boot/sampler/enable"), Paid("/api/boot/trace/measure"),
        Paid("/api/health/snapshot"), Paid("/api/oneclean/backup/purge/start"),
    ];

    /// <summary>按路由模板匹配（忽略大小写，<c>{x}</c> 段匹配任意非空段）；未登记返回 null。</summary>
    public static LicenseManifestEntry? Resolve(string path)
    {
        // The path is split on '/' after trailing slashes are trimmed, so its leading empty
        // segment lines up with the template's; for example, /api/space/snapshots/42/ gives five
        // segments, the same count as /api/space/snapshots/{id}.
        var segs = path.TrimEnd('/').Split('/');
        // An exact route is checked first, so a literal entry beats a same-length template
        // wherever either sits in the array.
        return Entries.FirstOrDefault(e => e.Route.Equals(path.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            ?? Entries.FirstOrDefault(e => Matches(e.Route.Split('/'), segs));
    }

    /// <summary>
    /// Segment counts must be equal, so a {x} segment stands for exactly one non-empty segment:
    /// /api/reinstall/job/7/cancel matches /api/reinstall/job/{id}/cancel but not
    /// /api/reinstall/job/{id}.
    /// </summary>
    private static bool Matches(string[] template, string[] segs)
        => template.Length == segs.Length && template.Zip(segs).All(p =>
            p.First.StartsWith('{') ? p.Second.Length > 0 : p.First.Equals(p.Second, StringComparison.OrdinalIgnoreCase));
}

/// <summary>授权策略：接口所需等级与是否计次，都以声明表为准。</summary>
internal static class LicensePolicy
{
    /// <summary>未登记的接口按最高等级报告（它总会被拒绝）。</summary>
    public static LicenseTier RequiredTier(string path) => LicenseManifest.Resolve(path)?.Tier ?? LicenseTier.Enterprise;

    /// <summary>只有计次接口的写请求（非 GET/HEAD）才记一次用量。</summary>
    public static bool IsMetered(string path, string method)
        => LicenseManifest.Resolve(path)?.Metered == true && !HttpMethods.IsGet(method) && !HttpMethods.IsHead(method);
}
