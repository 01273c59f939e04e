/*
 * Turns a device health-check report into an alert decision. The HTML text is cut down to its
 * embedded JSON by ExtractFleetJson, read field by field into a Snapshot by Parse with the private
 * helpers, and compared by Evaluate against an earlier Snapshot to produce a Verdict;
 * BuildAlertJson then serializes that Verdict. TryLoad and LoadPrevious are the only members that
 * touch disk, and both feed Parse. The class holds no mutable state, only threshold constants. A
 * caller loads the current and previous snapshots first, passes them to Evaluate, and only then
 * builds the JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Agent.System
{
    /// <summary>
    /// <para>
    /// 「体检预警」业务类。
    /// </para>
    /// <para>
    /// 每次体检会生成一份 HTML 设备体检报告，报告页里内嵌了一份 JSON（<c>fleet-data</c> 脚本块），
    /// 里面有这次体检的健康分、各盘剩余空间、开机耗时。本类读「这次报告」，拿它和「上一份报告」比一遍，
    /// 判定有没有值得告警的事，并把结论交给调用方。它<b>不自己弹窗</b>。
    /// </para>
    /// <para>
    /// <b>判定什么叫「有问题」</b>：
    /// </para>
    /// <list type="number">
    ///   <item>
    ///     <description>
    ///       <b>C 盘空间告急</b>：系统盘剩余 <c>freeGb &lt; 20 GB</c> 或剩余占比 <c>freePct &lt; 10%</c>。
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///       <b>健康分跌破 70</b>：<c>score &lt; 70</c>。拿得到「上一份报告」时，会附上「上次 N 分」和分差。
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///       <b>开机明显变慢</b>：这次开机耗时超过上一份报告的 1.3 倍（<c>bootSeconds</c>）。
    ///       需要「上一份报告」做对比；缺了就跳过这条，不硬判。
    ///     </description>
    ///   </item>
    /// </list>
    /// <para>
    /// 「匹配报告文本」「解析 JSON」「判定阈值」都是不碰文件系统的纯函数（<see cref="ExtractFleetJson"/> /
    /// <see cref="Parse"/> / <see cref="Evaluate"/>），文件访问只集中在 <see cref="TryLoad"/> 与
    /// <see cref="LoadPrevious"/> 里。
    /// </para>
    /// </summary>
    public static class HealthWatchService
    {
        // ------------------------------------------------------------------
        // 阈值常量
        // ------------------------------------------------------------------

        /// <summary>C 盘剩余占比告警线：低于这个百分比就告警（剩余 &lt; 10%）。</summary>
        public const double DiskFreePctFloor = 10;

        /// <summary>C 盘剩余空间告警线：低于这个绝对值就告警（剩余 &lt; 20 GB）。</summary>
        public const double DiskFreeGbFloor = 20;

        /// <summary>健康分告警线：低于这个分就告警（健康分低于 70 分）。</summary>
        public const int ScoreFloor = 70;

        /// <summary>
        /// 开机变慢的相对倍数：这次开机耗时超过「上一份报告」的这个倍数就判「明显变慢」
        /// （1.3 倍 = 慢了 30% 以上）。
        /// </summary>
        public const double BootRegressionRatio = 1.3d;

        /// <summary>
        /// 默认的平台控制台地址：调用方没有传入控制台地址时，告警 JSON 里填这个默认值。
        /// </summary>
        public const string DefaultConsoleUrl = "http://127.0.0.1:8787";

        // ------------------------------------------------------------------
        // 报告匹配 + 解析（纯函数，可脱离文件系统单元测试）
        // ------------------------------------------------------------------

        /// <summary>
        /// 从体检报告 HTML 里抠出内嵌的 fleet JSON 文本（<c>fleet-data</c> 开头标签与 <c>&lt;/script&gt;</c>
        /// 之间的那一段）。
        /// 匹配不到就返回 <c>null</c>——这一步只做「形状匹配」，不做 JSON 合法性判定（合法性由 <see cref="Parse"/> 做）。
        /// </summary>
        /// <param name="html">完整的体检报告 HTML 文本。</param>
        /// <returns>JSON 文本本体（已 Trim）；匹配不到返回 <c>null</c>。</returns>
        public static string? ExtractFleetJson(string html)
        {
            // 空值保护：传进来的 HTML 为空/空白直接当「匹配不到」，后面的索引运算少走很多分支
            if (string.IsNullOrWhiteSpace(html)) return null;

            // 定位 fleet-data 所在的开头标签
            int fleetIdx = html.IndexOf("fleet-data", StringComparison.OrdinalIgnoreCase);
            // Only the first occurrence of the marker is used, matched case-insensitively, so text
            // such as "FLEET-DATA" also matches.
            if (fleetIdx < 0) return null;
            // The first '>' after the marker is taken as the end of the opening tag, so the JSON
            // is read from the character after it.
            int tagClose = html.IndexOf('>', fleetIdx);
            // A marker with no '>' after it means the tag was cut off, and it is handled the same
            // as finding no report.
            if (tagClose < 0) return null;

            // 再从开头标签往后找 </script>（大小写不敏感）
            int closeIdx = html.IndexOf("</script>", tagClose, StringComparison.OrdinalIgnoreCase);
            // This guards the range used in the slice below; the closing tag is searched for only
            // after the opening tag, so an earlier </script> is never used.
            if (closeIdx <= tagClose) return null;
            // Example: for `<script id="fleet-data">  {"score":80} </script>` the slice is the
            // text between '>' and '</script>', which trims to {"score":80}.
            string json = html[(tagClose + 1)..closeIdx].Trim();

            // 柔性宽容：空 script 块视作「没抠到」
            return json.Length > 0 ? json : null;
        }

        /// <summary>
        /// 判定一个盘符名（如 "C:"、"C"、"系统盘"）是不是<b>系统盘</b>：以 C 打头，或名字里带「系统」。
        /// D/E/F 是客户文件盘，不告警；判定只看盘符本身，不依赖卷标。
        /// </summary>
        /// <param name="name">盘符名（体检报告 JSON 的 <c>drives[].name</c>，如 <c>"C:"</c>）。</param>
        public static bool IsSystemDrive(string? name)
        {
            // Null, empty or whitespace names are never treated as the system drive.
            if (string.IsNullOrWhiteSpace(name)) return false;
            // 盘符 C（裸字母、C: 后缀）或中文「系统」描述都算系统盘
            string t = name!.Trim().TrimEnd('\\', ':').Trim();
            // A name made only of backslashes and colons, such as ":\\", trims down to nothing
            // here.
            if (t.Length == 0) return false;
            // Any trimmed name that begins with C counts. "C:\\" becomes "C" and "c" matches too,
            // and so does any other name whose first letter is C.
            if (t.StartsWith("C", StringComparison.OrdinalIgnoreCase)) return true;
            // Names that do not start with C count only when they contain the Chinese word for
            // "system", for example a label such as "系统盘".
            return t.Contains("系统", StringComparison.Ordinal);
        }

        /// <summary>
        /// 把体检报告 HTML 文本解析成一份「快照」：只拿本服务关心的字段（<c>machine</c>/<c>generatedAt</c>/
        /// <c>version</c>/<c>score</c>/<c>grade</c>/<c>drives</c>/<c>bootSeconds</c>），其它字段一律忽略。
        /// <para>
        /// 字段剥取全部走 <see cref="JsonElement"/> 的逐字段访问（不做整体反序列化）：字段缺失/类型不对
        /// 时取默认（<c>score</c> 取 0、<c>bootSeconds</c> 取 null、<c>drives</c> 不存在或不是数组时剩余空间未知）；
        /// 抠不到 JSON、JSON 不合法或根不是对象时返回 <c>null</c>，不抛。
        /// </para>
        /// </summary>
        public static HealthWatchService.Snapshot? Parse(string html)
        {
            // Null from the extractor covers blank HTML, a missing fleet-data block and an empty
            // script body. All three end here before any JSON parsing.
            string? json = ExtractFleetJson(html);
            if (json is null) return null;

            JsonDocument doc;
            try
            {
                // Only JsonException is caught, so malformed JSON gives null and not an exception
                // to the caller.
                doc = JsonDocument.Parse(json);
            }
            catch (JsonException)
            {
                // 数据可能已损坏、或文本不是合法 JSON——忽略本次体检，下次再来
                return null;
            }

            // The JsonDocument holds pooled buffers, so it is disposed when this block ends. Every
            // value taken from it is copied into the Snapshot before the return.
            using (doc)
            {
                // 根类型必须是对象，否则就不是一份设备体检报告
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
                JsonElement root = doc.RootElement;

                // A missing or non-numeric score becomes 0, which is below ScoreFloor and so
                // raises a score alert later. Math.Round rounds halves to even, so 68.5 becomes 68
                // and 69.5 becomes 70.
                int score = (int)Math.Round(GetNumber(root, "score") ?? 0);

                // Boot time stays null when it is absent. A value of zero or less is turned into
                // null when the record is built below.
                double? bootSec = GetNumber(root, "bootSeconds");

                // drives 数组只取系统盘一行；D/E/F 是客户文件盘，不告警
                double? freePct = null;
                double? freeGb = null;
                // The "drives" lookup ignores case, like every field read in this method.
                JsonElement? drivesProp = GetProperty(root, "drives");
                // The pattern matches only when the property exists and is a JSON array. Otherwise
                // both free-space values stay null, and the disk check in Evaluate cannot fire.
                if (drivesProp is { ValueKind: JsonValueKind.Array } drives)
                {
                    foreach (JsonElement d in drives.EnumerateArray())
                    {
                        // Drives that are not the system drive are skipped, so free space on D/E/F
                        // never affects the verdict.
                        if (!IsSystemDrive(GetString(d, "name"))) continue;
                        double? fg = GetNumber(d, "freeGb");
                        double? tg = GetNumber(d, "totalGb");
                        // A system-drive entry with no usable freeGb is passed over, and the loop
                        // goes on to the next system-drive entry if one exists.
                        if (fg.HasValue)
                        {
                            // Example: freeGb 15 with totalGb 250 gives freePct 6. Without
                            // totalGb, freeGb is 15 and freePct is null.
                            freeGb = fg;
                            // totalGb 不是必填：缺省或不为正就算不出百分比，完全靠 freeGb 判断
                            freePct = (tg is > 0) ? (fg.Value / tg.Value) * 100d : null;
                            // Only the first system-drive entry that has freeGb is used. Later
                            // entries are ignored even if they also start with C.
                            break;
                        }
                    }
                }

                // Missing text fields become empty strings and not null, so the Snapshot's text
                // properties are never null when it comes from Parse.
                string machine = GetString(root, "machine");
                string generatedAt = GetString(root, "generatedAt");
                string version = GetString(root, "version");

                return new HealthWatchService.Snapshot(
                    Machine: machine,
                    GeneratedAt: generatedAt,
                    Version: version,
                    Score: score,
                    Grade: GetString(root, "grade"),
                    SystemFreePct: freePct,
                    SystemFreeGb: freeGb,
                    BootSeconds: bootSec is > 0 ? bootSec : null);  // 开机秒数是正时长，0/负数当无效
            }
        }

        /// <summary>
        /// 按文件路径读出体检报告并解析成快照；文件不存在/被占用/无权限/解析不了都<b>不抛</b>，返回 <c>null</c>。
        /// 解析成功时把来源路径记进 <see cref="Snapshot.SourcePath"/>。
        /// </summary>
        public static HealthWatchService.Snapshot? TryLoad(string path)
        {
            try
            {
                // 空值保护：空路径直接退出，不去碰文件系统
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;

                string html = File.ReadAllText(path);
                // The `with` expression returns a new record that differs only in SourcePath, so
                // Parse stays free of any path.
                return Parse(html) is { } snapshot ? snapshot with { SourcePath = path } : null;
            }
            catch (IOException)
            {
                // 文件被占用/网络盘抖动等——本次放弃，下次再来
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                // Access-denied errors are handled the same as a locked file: no snapshot this
                // time.
                return null;
            }
        }

        /// <summary>
        /// 取「上一份报告」的快照：先尝试直接读取 <paramref name="reportPath"/>；读不出来时，
        /// 在同目录的 <c>*.html</c> 里（排除该文件本身）按最后修改时间倒序取最多 20 个，
        /// 返回首个能解析出体检数据的那一份。都不行返回 <c>null</c>，不抛。
        /// </summary>
        public static Snapshot? LoadPrevious(string reportPath)
        {
            try
            {
                // The given path is tried first and returned as it stands if it parses. The
                // directory scan runs only when that file is missing or is not a report.
                Snapshot? direct = TryLoad(reportPath);
                if (direct is not null) return direct;

                // An empty or invalid path throws ArgumentException here, and the catch at the end
                // of the method turns that into null.
                string full = Path.GetFullPath(reportPath);
                string? dir = Path.GetDirectoryName(full);
                // A path with no directory part, or a folder that no longer exists, ends the
                // search.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;

                // 枚举同目录所有 *.html，排除当前文件本身，按最后修改时间倒序取前 20 个逐个尝试
                IEnumerable<string> candidates = Directory.EnumerateFiles(dir, "*.html")
                    .Where(p => !string.Equals(Path.GetFullPath(p), full, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .Take(20);

                // The query runs lazily. At most the 20 most recently written .html files are
                // opened, newest first, and the given file is excluded by case-insensitive
                // full-path comparison.
                foreach (string p in candidates)
                {
                    Snapshot? s = TryLoad(p);
                    // Files that are not reports, or that fail to read, are skipped, so one bad
                    // file does not stop the search.
                    if (s is not null) return s;  // 首个能解析出体检报告数据的就用它
                }
                // Null here means none of the candidates held a readable fleet-data block.
                return null;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (ArgumentException) { return null; }   // 空或非法路径
        }

        // ------------------------------------------------------------------
        // 判定（纯函数：不碰文件系统）
        // ------------------------------------------------------------------

        /// <summary>
        /// 对比「这次体检的快照」与「上一份快照」，判定要不要给这台电脑提一次醒。
        /// <list type="number">
        ///   <item><description><b>C 盘空间告急</b>：只看这一份报告就能判定。</description></item>
        ///   <item><description><b>健康分跌破 <see cref="ScoreFloor"/></b>：有上一份时附上上次分数与分差。</description></item>
        ///   <item><description><b>开机明显变慢</b>：超过上一份开机耗时的 <see cref="BootRegressionRatio"/> 倍；没有上一份就跳过。</description></item>
        /// </list>
        /// <para>
        /// 任一条命中即需要告警，文案按「；」拼接；含 high 级原因时为 <c>alert</c>，否则为 <c>warn</c>；都没命中为 <c>ok</c>。
        /// </para>
        /// </summary>
        public static Verdict Evaluate(Snapshot current, Snapshot? previous)
        {
            List<Reason> reasons = new();

            // 1) C 盘空间告急（现状不够用就算——不需要有上一份报告才能判）
            double? freePct = current.SystemFreePct;
            double? freeGb = current.SystemFreeGb;
            // Either limit alone is enough. Example: 25 GB free at 8% fires on the percentage, and
            // 15 GB at 30% fires on the size. When both values are null, `is <` is false and no
            // disk reason is added.
            bool diskLow = (freePct is < DiskFreePctFloor) || (freeGb is < DiskFreeGbFloor);
            if (diskLow)
            {
                var parts = new List<string>();
                // The `0.#` format keeps at most one decimal, so 6.04 prints as "6" and 6.25 as
                // "6.3".
                if (freePct is < DiskFreePctFloor) parts.Add($"仅剩 {freePct.Value:0.#}%");
                if (freeGb is < DiskFreeGbFloor) parts.Add($"仅剩 {freeGb.Value:0.#} GB");
                if (parts.Count == 0 && freeGb is not null) parts.Add($"仅剩 {freeGb.Value:0.#} GB");  // 至少把 GB 告诉他
                // The disk reason is "high", so on its own it is enough to make the level "alert".
                reasons.Add(new Reason("disk_low", "C 盘空间告急",
                    $"C 盘可用空间不足（{string.Join("、", parts)}），建议清理系统盘。", "high"));
            }

            // 2) 健康分跌破 70（有上一份就附上上次分数和分差）
            if (current.Score < HealthWatchService.ScoreFloor)
            {
                // `+0;-0` always shows a sign. Example: 65 now and 72 before gives "-7", and an
                // equal score gives "+0".
                string diffTail = (previous is not null) ? $"（上次 {previous.Score} 分，{current.Score - previous.Score:+0;-0}）" : "";
                // The score check uses only the current score. A previous snapshot adds the
                // comparison text but is not needed for the alert.
                reasons.Add(new Reason("score_below_floor", $"健康分跌至 {current.Score}",
                    $"健康分 {current.Score} 已跌破 {HealthWatchService.ScoreFloor} 分{diffTail}，建议做一次体检。",
                    "high"));
            }

            // 3) 开机明显变慢（需要"上一份"做对比；没有上一份就跳过：不硬判也不误判）
            if (previous?.BootSeconds is > 0 && current.BootSeconds is > 0 &&
                current.BootSeconds.Value > previous.BootSeconds.Value * HealthWatchService.BootRegressionRatio)
            {
                // Example: 40 s now against 30 s before passes the check (40 > 39) and gives a
                // slowdown of 33.3%.
                double pct = (current.BootSeconds.Value / previous.BootSeconds.Value - 1) * 100;
                // The slowdown reason is "medium". When it is the only reason, the level is "warn"
                // and not "alert".
                reasons.Add(new Reason("boot_slower", "开机明显变慢",
                    $"最近开机耗时 {current.BootSeconds.Value:0.#} 秒，比上次的 {previous.BootSeconds.Value:0.#} 秒慢了 {pct:0.#}%。",
                    "medium"));
            }

            bool needAlert = reasons.Count > 0;
            // The reason details are joined in a fixed order: disk, then score, then boot. With no
            // reasons, the message shows the score and free percentage, or "未知" when the
            // percentage is unknown.
            string message = needAlert
                ? string.Join("；", reasons.Select(r => r.Detail))
                : $"健康分 {current.Score}，C 盘可用 {(freePct.HasValue ? freePct.Value.ToString("0.#") + "%" : "未知")}，状况良好。";
            // GeneratedAt uses the local clock at evaluation time, not the report's own
            // generatedAt.
            return new Verdict(
                NeedAlert: needAlert,
                Reasons: reasons,
                Current: current,
                Previous: previous,
                Level: needAlert ? (reasons.Any(r => r.Severity == "high") ? "alert" : "warn") : "ok",
                Message: message,
                GeneratedAt: DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// 把判定结论序列化成告警 JSON（缩进格式、中文不转义）。字段包括：generatedAt / machine / agentVersion /
        /// needAlert / level / headline / message / consoleUrl / watchdogDefaults / currentState / previousState /
        /// changes / reasons / note。
        /// <para>
        /// <c>consoleUrl</c> 为空或空白时填 <see cref="DefaultConsoleUrl"/>。
        /// </para>
        /// </summary>
        public static string BuildAlertJson(Verdict v, string? consoleUrl = null)
        {
            // 剩余空间与开机秒数保留 2 位小数
            static double? R2(double? g) => g is { } x ? Math.Round(x, 2) : null;

            // An anonymous object sets both the JSON field names and their order. The `?.` guards
            // mean a null Current gives empty machine and version strings and a null currentState.
            var doc = new
            {
                generatedAt = v.GeneratedAt,
                machine = v.Current?.Machine ?? "",
                agentVersion = v.Current?.Version ?? "",
                needAlert = v.NeedAlert,
                level = v.Level,
                headline = v.Headline,
                message = v.Message,
                consoleUrl = string.IsNullOrWhiteSpace(consoleUrl) ? DefaultConsoleUrl : consoleUrl,

                // 本次判定所用的阈值
                watchdogDefaults = new
                {
                    diskFreePctFloor = DiskFreePctFloor,                   // 10%
                    diskFreeGbFloor = DiskFreeGbFloor,                     // 20 GB
                    scoreFloor = ScoreFloor,                               // 70 分
                    bootRegressionRatio = BootRegressionRatio,             // 1.3
                },

                currentState = v.Current is { } c ? new
                {
                    score = c.Score,
                    grade = c.Grade,
                    freePct = R2(c.SystemFreePct),
                    freeGb = R2(c.SystemFreeGb),
                    bootSeconds = R2(c.BootSeconds),
                } : null,
                previousState = v.Previous is { } p ? new
                {
                    generatedAt = p.GeneratedAt,
                    score = p.Score,
                    freePct = R2(p.SystemFreePct),
                    freeGb = R2(p.SystemFreeGb),
                    bootSeconds = R2(p.BootSeconds),
                } : null,
                changes = new
                {
                    scoreDiff = (v.Previous is not null && v.Current is not null) ? v.Current.Score - v.Previous.Score : (int?)null,
                    freePctDiff = (v.Previous?.SystemFreePct is { } pp && v.Current?.SystemFreePct is { } cp) ? Math.Round(cp - pp, 2) : (double?)null,
                    bootSecondsDiff = (v.Previous?.BootSeconds is > 0 && v.Current?.BootSeconds is > 0)
                        ? Math.Round((v.Current.BootSeconds.Value / v.Previous.BootSeconds.Value - 1) * 100, 1) : (double?)null,
                },

                reasons = v.Reasons.Select(r => new { code = r.Code, title = r.Title, detail = r.Detail, severity = r.Severity }).ToArray(),
                note = "本机生成、本机判定，不含路径/文件名/用户名/IP，不联网、不上报。",
            };

            return JsonSerializer.Serialize(doc, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            });
        }

        // ------------------------------------------------------------------
        // 私有小工具（逐字段柔性取值；任何一步失败都只是「这个字段取不到」，不抛异常）
        // ------------------------------------------------------------------

        /// <summary>返回对象里某个字段的 <see cref="JsonElement"/>（大小写不敏感）；不是对象或字段不存在返回 <c>null</c>。</summary>
        private static JsonElement? GetProperty(JsonElement e, string name)
        {
            if (e.ValueKind != JsonValueKind.Object) return null;
            // The scan is linear and ignores case. If an object has both "score" and "Score", the
            // first one in document order wins.
            foreach (JsonProperty p in e.EnumerateObject())
            {
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p.Value;
            }
            return null;
        }

        /// <summary>取数值字段；字段不存在/不是数字/解析失败都返回 <c>null</c>（柔性，不抛）。</summary>
        private static double? GetNumber(JsonElement e, string name)
        {
            if (GetProperty(e, name) is { } v)
            {
                // GetDouble reads any JSON number, including integers such as 80.
                if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
                // 数字可能被写成带引号的字符串，尝试兜底解析
                if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), out double n)) return n;
            }
            return null;
        }

        /// <summary>取字符串字段；取不到返回空串，非字符串值返回其原始文本。</summary>
        private static string GetString(JsonElement e, string name)
        {
            if (GetProperty(e, name) is { } v)
            {
                // Non-string values come back as raw JSON text. For example, a version given as
                // the number 3 becomes "3", and an object value becomes its JSON.
                return v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : v.ToString();
            }
            // An empty string marks a missing field, so callers of GetString never receive null.
            return "";
        }

        // ------------------------------------------------------------------
        // 数据类型
        // ------------------------------------------------------------------

        /// <summary>一份体检报告里本服务关心的数据快照。</summary>
        public sealed record Snapshot(
            string Machine,
            string GeneratedAt,
            string Version,
            int Score,
            string Grade,
            double? SystemFreePct,
            double? SystemFreeGb,
            double? BootSeconds,
            string? SourcePath = null);

        /// <summary>一条告警原因。</summary>
        public sealed record Reason(string Code, string Title, string Detail, string Severity);

        /// <summary>一次判定的结论。</summary>
        public sealed record Verdict(
            bool NeedAlert,
            IReadOnlyList<Reason> Reasons,
            Snapshot Current,
            Snapshot? Previous,
            string Level,
            string Message,
            string GeneratedAt)
        {
            /// <summary>告警标题：需要告警时为各原因标题的拼接，否则为固定的良好提示。</summary>
            public string Headline =>
                NeedAlert ? string.Join("；", Reasons.Select(r => r.Title)) : "设备状况良好，无需处理";
        }
    }
}
