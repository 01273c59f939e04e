/*
 * Collects anonymous usage, metric, error and rating events as JSON lines in a local log, and
 * turns them into a report, insights and an export package. Every recording call goes through
 * Record, which checks the enabled switch in feedback.json, cleans the message text and appends
 * one line under the Sync lock, rotating the file at 2 MiB. BuildReport reads the newest lines
 * back, groups them into feature, metric and error statistics, and passes those to BuildInsights.
 * BuildPackage wraps the report with the full install ID and environment data, and UploadAsync
 * posts it only when collection is enabled and an endpoint is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Agent.System
{
    /// <summary>
    /// 体验反馈采集（离线优先）。只采「行为 / 性能 / 效果」，绝不碰隐私内容。
    /// 目的：让反馈基于真实数据而非凭空想象——哪些功能被用、哪里卡 / 报错、
    /// 开机优化是否真的生效、清理是否真的有效。若日后实现，只需把 Endpoint 指向自建
    /// 接收端；目前默认离线，由用户自行导出诊断包，避免未经同意的上传。
    /// </summary>
    public static class FeedbackService
    {
        // 采集总开关由 GetConfig() 读取（feedback.json 的 Enabled 字段）：默认开启，
        // 用户可在「设置 → 体验反馈」里关闭。

        public static readonly IReadOnlyList<string> Categories = new[]
        {
            "误删/误清", "误判/建议不准", "卡顿/慢", "无效/没效果", "功能建议", "其他"
        };

        /// <summary>
        /// Shared root for the event log, install ID and config; the three path properties below
        /// start from it but can be reassigned independently.
        /// </summary>
        private static readonly string BaseDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysOptimizer");

        /// <summary>事件日志目录 / 文件名可被测试覆盖；追加与轮转均走 Sync 锁。</summary>
        public static string FilePath { get; set; } =
            Path.Combine(BaseDir, "feedback.jsonl");

        /// <summary>
        /// Holds the anonymous install ID as plain text; InstallId creates it on first use.
        /// </summary>
        public static string IdPath { get; set; } =
            Path.Combine(BaseDir, "install-id");

        /// <summary>
        /// JSON form of FeedbackConfig; when the file is missing or unreadable, GetConfig falls
        /// back to enabled with no endpoint.
        /// </summary>
        public static string ConfigPath { get; set; } =
            Path.Combine(BaseDir, "feedback.json");

        /// <summary>
        /// Serialises rotation, append, full-file read and delete on the event log, so a rotation
        /// cannot interleave with another thread's append or read.
        /// </summary>
        private static readonly object Sync = new();
        /// <summary>
        /// 2 × 1024 × 1024 = 2,097,152 bytes; once the log reaches this size, the next append first
        /// moves it to the .old copy.
        /// </summary>
        private const long MaxBytes = 2L * 1024 * 1024;
        /// <summary>
        /// Default cap for Read, so BuildReport looks at most at the newest 5000 lines.
        /// </summary>
        private const int MaxRead = 5000;
        /// <summary>
        /// Case-insensitive property matching on read; null properties such as Value, Unit, Ok or
        /// Message are left out of each written line.
        /// </summary>
        private static readonly JsonSerializerOptions Opts = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        // ——— 关键行为常量（埋点 / 指标 / 效果校验须用同一字符串，写一套真值）———
        /// <summary>功能使用（usage 事件的 Name）。「session」不在此列——它是上报元数据，不是用户功能。</summary>
        public static class FeatureNames
        {
            /// <summary>
            /// Session is declared here, but IsTrackablePath rejects the /api/session path, so this
            /// name is not recorded through the path filter.
            /// </summary>
            public const string Session = "session";
            public const string CleanupRun = "/api/cleanup/run";
            public const string CacheClean = "/api/cache/clean";
            public const string PackageClean = "/api/packages/clean";
            public const string MoveRun = "/api/move/run";
            public const string BackupRun = "/api/backup/run";
            public const string StartupToggle = "/api/boost/startup/toggle";
            public const string OneCleanRun = "/api/oneclean/start";
            public const string OneCleanRollback = "/api/oneclean/rollback/start";
        }

        /// <summary>metric 事件名。洞察按 name 过滤，名字对不上就永远查不到也不报错。</summary>
        public static class MetricNames
        {
            public const string FreedBytes = "freed.bytes";
            /// <summary>
            /// BuildInsights divides this metric's values by 1000 to show seconds, so callers
            /// record it in milliseconds.
            /// </summary>
            public const string BootUsableMs = "boot.usable";
            public const string BootKernelMs = "boot.kernel";
            public const string CleanupScanMs = "cleanup.scan.ms";
            public const string CleanupRunMs = "cleanup.run.ms";
            public const string OneCleanRunMs = "oneclean.run.ms";
            public const string OneCleanRollbackMs = "oneclean.rollback.ms";
            public const string OneCleanRollbackCount = "oneclean.rollback.count";
            public const string HealthScore = "health.score";
        }

        // 只统计 /api 下的引擎功能；反馈自身、会话上报与探活请求排除在外。
        public static bool IsTrackablePath(string path)
        {
            // Example: "/api/cache/clean" passes every check and returns true, while
            // "/api/feedback/export", "/API/HEALTH" and "/status" return false; the comparisons
            // ignore case.
            if (string.IsNullOrWhiteSpace(path)) return false;
            if (!path.StartsWith("/api", StringComparison.OrdinalIgnoreCase)) return false;
            if (path.StartsWith("/api/feedback", StringComparison.OrdinalIgnoreCase)) return false;
            if (path.Equals("/api/session", StringComparison.OrdinalIgnoreCase)) return false;
            if (path.Equals("/api/health", StringComparison.OrdinalIgnoreCase)) return false;   // 轮询探活
            return true;
        }

        /// <summary>旧版清理扫描 / 执行接口，不参与性能排名。</summary>
        public static bool IsDeprecatedPath(string path) =>
            path == "/api/cleanup/scan" || path == "/api/cleanup/run";

        // ——— 采集入口（均静默失败，绝不因为采不到而影响主功能）———

        /// <summary>记录一次功能使用（含耗时）。</summary>
        public static void Track(string feature, bool ok = true, long? ms = null) =>
            Record("usage", feature, ms, ms.HasValue ? "ms" : null, ok);

        /// <summary>记录一个可量化的效果指标（如释放字节、可用时刻、评分）。</summary>
        public static void Metric(string name, double value, string unit) =>
            Record("metric", name, value, unit, null);

        /// <summary>记录一次异常（只记名字与摘要消息，已脱敏）。</summary>
        public static void Error(string feature, string message) =>
            Record("error", feature, null, null, null, message);

        /// <summary>体验评分 / 文本反馈（每星单独记一条，Name=类别，可排序）。</summary>
        public static void Feedback(string category, int rating, string text) =>
            Record("feedback", Categories.Contains(category) ? category : "其他", rating, "星", null, text);

        /// <summary>
        /// Common sink for Track, Metric, Error and Feedback; the try/catch swallows every failure,
        /// including config reads and disk errors, so callers never see an exception.
        /// </summary>
        public static void Record(string kind, string name, double? value = null, string? unit = null,
                                  bool? ok = null, string? message = null)
        {
            try
            {
                // GetConfig reads feedback.json again on every event, so a change made through
                // SetConfig applies to the next event without a restart.
                if (!GetConfig().Enabled) return;  // 用户在「设置」里关闭了体验反馈采集
                // Timestamps use local time; Read, BuildReport and the insight ordering compare
                // these values directly.
                Append(new FeedbackEvent(DateTime.Now, kind, name, value, unit, ok, Sanitize(message)));
            }
            catch { }
        }

        /// <summary>
        /// Directory creation and serialisation happen outside the lock; only rotation and the
        /// write itself are held under Sync.
        /// </summary>
        private static void Append(FeedbackEvent ev)
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            string line = JsonSerializer.Serialize(ev, Opts) + Environment.NewLine;
            lock (Sync)
            {
                // Rotating inside the same lock as the append ensures the size check and the write
                // see the same file.
                RotateIfNeeded();
                File.AppendAllText(FilePath, line, global::System.Text.Encoding.UTF8);
            }
        }

        /// <summary>超过上限就把当前文件挪成 .old 备份并清空重建；足够简单且不丢最近样本太多。</summary>
        private static void RotateIfNeeded()
        {
            try
            {
                var fi = new FileInfo(FilePath);
                if (!fi.Exists || fi.Length < MaxBytes) return;
                var dir = Path.GetDirectoryName(FilePath) ?? ".";
                // For "feedback.jsonl" this builds "feedback.old.jsonl" in the same folder,
                // overwriting any earlier backup, so at most one older generation is kept.
                var backup = Path.Combine(dir, Path.GetFileNameWithoutExtension(FilePath) + ".old" + Path.GetExtension(FilePath));
                File.Copy(FilePath, backup, overwrite: true);
                // The file is truncated instead of deleted, so FilePath always exists after a
                // rotation.
                File.WriteAllText(FilePath, string.Empty);
            }
            catch { /* 轮转失败只是日志变大一点，不影响主流程 */ }
        }

        /// <summary>读取最近的事件（最多 max 条，按写入顺序即时间升序）。</summary>
        public static IReadOnlyList<FeedbackEvent> Read(int max = MaxRead)
        {
            var list = new List<FeedbackEvent>();
            try
            {
                if (!File.Exists(FilePath)) return list;
                string[] lines;
                // Only the file read is locked; parsing happens afterwards on the local copy of
                // the lines.
                lock (Sync) lines = File.ReadAllLines(FilePath);
                int start = Math.Max(0, lines.Length - max);
                for (int i = start; i < lines.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(lines[i])) continue;
                    try
                    {
                        // A line that fails to parse is skipped, so the result can hold fewer than
                        // max events.
                        var ev = JsonSerializer.Deserialize<FeedbackEvent>(lines[i], Opts);
                        if (ev != null) list.Add(ev);
                    }
                    catch { /* 单行坏记录跳过 */ }
                }
            }
            catch { }
            // Any outer failure, such as an I/O error, returns whatever was parsed so far,
            // possibly an empty list.
            return list;
        }

        // ——— 隐私脱敏：上传与落盘之前统一处理 ———

        /// <summary>把反馈文本中的绝对路径 / UNC / 邮箱 / IP 替换掉，只保留「类型不带真实值」的占位符。</summary>
        public static string? Sanitize(string? s)
        {
            // Empty or whitespace-only input returns null, and because Opts skips nulls, no
            // Message property is written for such events.
            if (string.IsNullOrWhiteSpace(s)) return null;
            var t = s!;
            t = EmailRe.Replace(t, "<邮箱>");
            t = IpRe.Replace(t, "<IP>");
            t = UncRe.Replace(t, "<路径>");
            // EnvPathRe runs before PathRe; otherwise PathRe would replace only the "\..." part of
            // "%TEMP%\x.log" and leave the variable name in front of the placeholder.
            t = EnvPathRe.Replace(t, "<路径>");
            t = PathRe.Replace(t, "<路径>");
            t = Regex.Replace(t, @"\s{2,}", " ").Trim();   // 占位符替换会留下双空格，收一下
            // The result is capped at 400 characters plus an ellipsis, counted after the
            // replacements, so placeholders count toward the limit.
            return t.Length > 400 ? t[..400] + "…" : t;
        }

        // 注意：路径正则不能用 \w —— .NET 默认是 Unicode 模式，\w 会匹配中文，
        // 致使含中文的 Windows 路径无法被正确匹配而漏脱敏。
        // 这里只取 ASCII 路径允许的字符类。
        private static readonly Regex EnvPathRe = new(@"%[A-Za-z_][A-Za-z0-9_]*%[\\/][^\s""'|;]*", RegexOptions.Compiled);
        /// <summary>
        /// An optional drive letter, a slash or backslash, and at least two characters that are not
        /// whitespace, quotes, pipes or semicolons. "C:\Users\张三\a.txt" becomes "&lt;路径&gt;", and
        /// URL fragments such as "/api/x" are replaced as well.
        /// </summary>
        private static readonly Regex PathRe = new(@"(?:[A-Za-z]:)?(?:\\|/)[^\s""'|;]{2,}", RegexOptions.Compiled);
        private static readonly Regex UncRe = new(@"\\\\[^\s""'|;]+", RegexOptions.Compiled);
        private static readonly Regex EmailRe = new(@"[\w.+-]+@[\w-]+\.[\w.-]+", RegexOptions.Compiled);
        private static readonly Regex IpRe = new(@"\b\d{1,3}(?:\.\d{1,3}){3}\b", RegexOptions.Compiled);

        /// <summary>超过 max 时保留头部并加省略号；空串返回空串。</summary>
        private static string Truncate(string s, int max) =>
            string.IsNullOrEmpty(s) ? "" : (s.Length > max ? s[..max] + "…" : s);

        // ——— 安装 ID（匿名，不可反解真实身份）———

        /// <summary>每台机器一个随机 ID，用来把事件聚合到同一安装上，非真实身份。</summary>
        public static string InstallId()
        {
            try
            {
                var dir = Path.GetDirectoryName(IdPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                string id;
                if (File.Exists(IdPath))
                {
                    id = File.ReadAllText(IdPath).Trim();
                    // An existing ID shorter than eight characters after trimming is discarded,
                    // and a fresh one overwrites the file.
                    if (id.Length >= 8) return id;
                }
                // The "N" format gives 32 hex digits without hyphens.
                id = Guid.NewGuid().ToString("N");
                File.WriteAllText(IdPath, id);
                return id;
            }
            catch { return "unknown"; }
        }

        /// <summary>界面用的短 ID（前 8 位），完整值只在导出/上报的数据里。</summary>
        public static string InstallIdShort()
        {
            var id = InstallId();
            // Takes the first eight characters of the full ID; "unknown" is seven characters and
            // is returned unchanged.
            return id.Length > 8 ? id[..8] : id;
        }

        // ——— 配置（feedback.json：默认开启，可在「设置」里关闭）———

        public static FeedbackConfig GetConfig()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    var t = File.ReadAllText(ConfigPath);
                    var c = JsonSerializer.Deserialize<FeedbackConfig>(t, Opts);
                    // A file whose content deserialises to null, such as the literal "null", falls
                    // through to the default.
                    if (c != null) return c;
                }
            }
            catch { }
            return new FeedbackConfig(Enabled: true, Endpoint: "");   // 默认开启采集
        }

        /// <summary>
        /// Returns the requested config whether or not the write succeeded, and a null endpoint is
        /// stored as an empty string.
        /// </summary>
        public static FeedbackConfig SetConfig(bool enabled, string endpoint)
        {
            // 只持久化开关与上报地址。
            var config = new FeedbackConfig(enabled, (endpoint ?? "").Trim());
            try
            {
                var dir = Path.GetDirectoryName(ConfigPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config, Opts));
            }
            catch { }
            return config;
        }

        // ——— 聚合与洞察 ———

        private static string VersionString()
        {
            try
            {
                var v = Assembly.GetEntryAssembly()?.GetName().Version;
                return v == null ? "unknown" : v.ToString();
            }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Each category is filtered from one Read snapshot, so all statistics in the report come
        /// from the same set of lines.
        /// </summary>
        public static FeedbackReport BuildReport()
        {
            var all = Read();
            var usage = all.Where(e => e.Kind == "usage").ToList();
            var errors = all.Where(e => e.Kind == "error").ToList();
            var metrics = all.Where(e => e.Kind == "metric" && e.Value.HasValue).ToList();
            // Only the 50 newest ratings are kept, and BuildInsights counts its safety and
            // low-star items from these 50 alone.
            var feedbacks = all.Where(e => e.Kind == "feedback")
                               .OrderByDescending(e => e.At).Take(50).ToList();

            var features = usage.GroupBy(e => e.Name).Select(g =>
            {
                // Uses counts every usage event, but the averages only cover events that carried a
                // duration; the recent average uses the last 20 of those in time order.
                var rec = g.OrderBy(x => x.At).Where(x => x.Value.HasValue).Select(x => x.Value!.Value).ToList();
                var recent = rec.Count > 20 ? rec.Skip(rec.Count - 20).ToList() : rec;
                return new FeatureStat(g.Key, g.Count(),
                    errors.Count(x => x.Name == g.Key), g.Max(x => x.At),
                    rec.Count > 0 ? rec.Average() : 0,
                    recent.Count > 0 ? recent.Average() : 0);
            }).ToList();
            // Names that only ever appear as errors still get a row, with zero uses and zero
            // averages, so failing features are not hidden.
            foreach (var g in errors.GroupBy(e => e.Name))
                if (!features.Any(f => f.Name == g.Key))
                    features.Add(new FeatureStat(g.Key, 0, g.Count(), g.Max(x => x.At), 0, 0));
            features = features.OrderByDescending(f => f.Uses).ThenByDescending(f => f.Errors).ToList();

            var trends = metrics.GroupBy(e => e.Name).Select(g =>
            {
                var rows = g.OrderBy(e => e.At).ToList();
                var vals = rows.Select(e => e.Value!.Value).ToList();   // Where 已保证非空，用 .Value! 避免 CS8629
                var last = vals[^1];
                double? prev = vals.Count >= 2 ? vals[^2] : null;
                // Unit is taken from the newest row. Delta is newest minus previous and stays null
                // when there is only one sample.
                return new MetricTrend(g.Key, rows[^1].Unit ?? "", last, prev,
                    prev.HasValue ? last - prev.Value : null,
                    vals.Min(), vals.Max(), vals.Average(), vals.Sum(), vals.Count);
            }).OrderBy(t => t.Name).ToList();

            // Errors are grouped by name plus the first 120 characters of the message; the 20
            // largest groups are kept.
            var errorStats = errors.GroupBy(e => new { e.Name, Msg = Truncate(e.Message ?? "", 120) })
                .Select(g => new ErrorStat(g.Key.Name, g.Key.Msg, g.Count(), g.Max(x => x.At)))
                .OrderByDescending(x => x.Count).Take(20).ToList();

            var insights = BuildInsights(all, features, trends, feedbacks);

            return new FeedbackReport(
                VersionString(), InstallIdShort(), DateTime.Now,
                all.Count > 0 ? all.Min(e => e.At) : null,
                all.Count, features, trends, errorStats, feedbacks, insights);
        }

        public static IReadOnlyList<string> BuildInsights(
            IReadOnlyList<FeedbackEvent> all, IReadOnlyList<FeatureStat> features,
            IReadOnlyList<MetricTrend> trends, IReadOnlyList<FeedbackEvent> feedbacks)
        {
            var insights = new List<string>();

            // 安全类反馈最优先：误删 / 误判是最严重的信任问题，不能被「功能建议」淹没。
            int scary = feedbacks.Count(f => f.Name is "误删/误清" or "误判/建议不准");
            if (scary > 0)
                insights.Add($"【最高优先】收到 {scary} 条误删/误判反馈：这类问题会直接破坏用户数据或误导决策，应优先于任何新功能，立即复核清理规则与判定算法。");

            foreach (var f in features)
            {
                if (f.Uses >= 3 && f.Errors > 0)
                {
                    // The rate is taken over uses plus errors. Example: 4 uses and 1 error gives 1
                    // × 100 / 5 = 20%, which meets the threshold; features with fewer than 3 uses
                    // are never flagged.
                    var rate = f.Errors * 100.0 / (f.Uses + f.Errors);
                    if (rate >= 20) insights.Add($"【高优先】{f.Name} 使用 {f.Uses} 次中 {f.Errors} 次异常（约 {rate:0}%），属于高频故障，建议优先排查。");
                }
            }
            // 旧版清理扫描 / 执行接口（/api/cleanup/scan、/api/cleanup/run）不参与
            // 「这个按钮为什么这么慢」的优先级统计。
            foreach (var f in features.Where(f => !IsDeprecatedPath(f.Name) && f.RecentAvgMs >= 5000).OrderByDescending(f => f.RecentAvgMs).Take(3))
                insights.Add($"【性能】{f.Name} 最近平均耗时 {f.RecentAvgMs / 1000.0:0.0} 秒（{f.Uses} 次调用），点下去会明显卡顿，" +
                             "建议改为后台任务 + 进度提示，或收窄扫描范围。");

            // 目标导向：当前最重要的两个数。这是整个反馈闭环的起点——
            // 没有「开机可用时间」和「可释放空间」，开机优化 / 深度清理就都是想象。
            var boot = trends.FirstOrDefault(t => t.Name == MetricNames.BootUsableMs);
            // Example: a latest value of 18000 and a previous value of 21000 give d = -3000,
            // reported as "缩短 3.0 秒". With a single sample, no line is added.
            if (boot == null)
                insights.Add("【待补基线】尚未采集到「可用时刻」：请开启开机自启采样器并重启一次，否则开机优化的效果无法被验证。");
            else if (boot.Samples >= 2 && boot.Delta.HasValue)
            {
                var d = boot.Delta.Value;
                var tip = d < 0 ? $"缩短 {Math.Abs(d / 1000):0.0} 秒" : d > 0 ? $"反而变长 {d / 1000:0.0} 秒" : "持平";
                insights.Add($"【效果验证】可用时刻最近一次 {boot.Latest / 1000:0.0} 秒，较上一次{tip}（共 {boot.Samples} 次采样）。");
            }
            var freed = trends.FirstOrDefault(t => t.Name == MetricNames.FreedBytes);
            // Sum is shown in GiB and Max in MiB; for example, a sum of 3,221,225,472 bytes prints
            // as 3.00 GB.
            if (freed != null)
                insights.Add($"【累计效果】已记录 {freed.Samples} 次清理，累计释放约 {freed.Sum / 1024.0 / 1024.0 / 1024.0:0.00} GB（单次最大 {freed.Max / 1024.0 / 1024.0:0} MB）。");

            // The relational pattern does not match null, so ratings without a Value are not
            // counted, while zero or negative ratings are.
            int sad = feedbacks.Count(f => f.Value is <= 2);  // 2 星及以下判为不满意
            if (sad > 0)
                insights.Add($"【满意度】有 {sad} 条 2 星及以下的反馈，详见下方反馈列表，逐条对应到具体功能。");

            if (all.Count < 10) insights.Add("【样本不足】当前事件少于 10 条，结论仅供参考；持续使用几天后再导出，排序会更可靠。");
            // This fallback is only reached when no other line was added, which also requires at
            // least 10 events and a boot.usable trend that gives no effect line.
            if (insights.Count == 0) insights.Add("暂无显著问题：未发现高频异常或安全类反馈，可继续扩大样本或聚焦于提升使用率低的功能。");
            return insights;
        }

        // ——— 离线诊断包（默认可用：把反馈交给开发者分析）———

        public static object BuildPackage()
        {
            // The report carries the eight-character install ID, while the package adds the full
            // ID alongside it.
            var report = BuildReport();
            return new
            {
                schema = "sysoptimizer-feedback/1",
                exportedAt = DateTime.Now,
                installId = InstallId(),
                version = report.Version,
                os = Environment.OSVersion.VersionString,
                culture = CultureInfo.CurrentUICulture.Name,
                report = report,
            };
        }

        /// <summary>上报。无地址（离线模式）或采集已关闭时不上报。</summary>
        public static async Task<object> UploadAsync()
        {
            var config = GetConfig();
            // A disabled switch takes priority over the endpoint check, so nothing is sent even
            // when an endpoint is set.
            if (!config.Enabled) return new { ok = false, message = "采集已关闭，未上报。" };
            if (string.IsNullOrWhiteSpace(config.Endpoint))
                return new { ok = false, message = "未配置上报地址（当前为离线模式），请改用「导出诊断包」。" };
            var payload = BuildPackage();
            try
            {
                // A new client is created per upload with a 15-second timeout; a timeout surfaces
                // as an exception and is returned through the catch below.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                using var content = new StringContent(JsonSerializer.Serialize(payload, Opts), global::System.Text.Encoding.UTF8, "application/json");
                var resp = await http.PostAsync(config.Endpoint, content);
                // Any HTTP response, including an error status, returns normally with ok set from
                // the status code, not through the catch.
                return new { ok = resp.IsSuccessStatusCode, status = (int)resp.StatusCode };
            }
            catch (Exception ex) { return new { ok = false, message = "上报失败：" + Sanitize(ex.Message) }; }
        }

        /// <summary>清空本机积累的反馈（用户主动清理，也是保护隐私的出口）。返回是否成功清空。</summary>
        public static bool Clear()
        {
            // Only FilePath is deleted, under the same lock as appends; the .old copy made by
            // RotateIfNeeded is left in place. Returns true when the file was already absent.
            try { lock (Sync) { if (File.Exists(FilePath)) File.Delete(FilePath); } return true; }
            catch { return false; }
        }
    }
}
