/*
 * Keeps the process-wide license state in static properties and recomputes it from the license
 * file and from stored anchors. Initialize must run first: it seeds the reset guard, resolves the
 * license path, reads the machine id and calls Reload. Reload derives State, quota and trial days
 * under the Gate lock, and Verify parses and RSA-checks license text for both Reload and the
 * import path. For each request, Allow decides from the computed State, Deny supplies the refusal
 * reason, and Consume bumps the machine usage counter and refreshes QuotaUsed between reloads.
 */
using System.Text;
using Agent.Security;

namespace SysOptimizer.Licensing;

/// <summary>
/// 授权运行时：防整体重置守护、系统时间回拨检测、授权文件校验、按路由放行，以及本机全功能用量记账。
/// </summary>
public static class LicenseRuntime
{
    /// <summary>防整体重置守护是否处于生效状态。</summary>
    public static bool GuardActive => ResetGuard.Active;

    public static int QuotaTotal { get; private set; }
    public static int QuotaUsed { get; private set; }
    /// <summary>
    /// A QuotaTotal of 0 means unlimited and yields int.MaxValue, which callers report as -1; a
    /// total of 30 with 32 used gives max(0, -2) = 0.
    /// </summary>
    public static int QuotaLeft => QuotaTotal == 0 ? int.MaxValue : Math.Max(0, QuotaTotal - QuotaUsed);

    private const string BuiltinSerial = "BUILTIN-FREE";
    /// <summary>
    /// Trial length in days; Reload also uses the same value as both total and used quota once a
    /// reset is detected.
    /// </summary>
    private const int TrialTotal = 30;
    private static readonly object Gate = new();
    /// <summary>
    /// Last metered time per request path, guarded by Gate and held only in memory, so the
    /// 30-second dedupe in Consume starts empty in each process.
    /// </summary>
    private static readonly Dictionary<string, DateTime> Recent = new();

    public static string LicenseFilePath { get; private set; } = "";
    /// <summary>已安装的授权文件路径；没有就等于 LicenseFilePath。</summary>
    public static string ExistingLicensePath { get; private set; } = "";
    public static string GuardNotice { get; private set; } = "";
    public static bool ResetDetected { get; private set; }
    public static LicenseInfo? Info { get; private set; }
    public static string MachineId { get; private set; } = "";
    public static Edition EffectiveEdition { get; private set; } = Edition.Enterprise;
    public static int L2TrialDaysLeft { get; private set; }
    public static int TrialDaysLeft => L2TrialDaysLeft;
    public static LicenseState State { get; private set; } = LicenseState.Invalid;
    public static string Message { get; private set; } = "";
    /// <summary>仅清掉本进程的冷却缓存（测试期间切换目录时用）。</summary>
    internal static void ResetMeterCache() { lock (Gate) Recent.Clear(); }
    public static string Serial { get; private set; } = BuiltinSerial;

    /// <summary>可替换的机器码来源，测试时可换成固定值。</summary>
    public static Func<string> MachineIdProvider { get; set; } = () => SysOptimizer.Licensing.MachineId.Get();

    public static void Initialize(string? licenseFilePath = null)
    {
        // Read before Seed so that the first seeding on a machine is not taken for a reset;
        // ResetDetected needs a guard that existed before this run.
        var alreadySeeded = GuardStore.IsSeeded();
        GuardStore.Seed(out _);
        var defaultPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SysOptimizer", "ENTERPRISE", "license", "license.lic");
        LicenseFilePath = licenseFilePath ?? defaultPath;
        var legacySiblingPath = Path.Combine(AppContext.BaseDirectory, "license.lic");
        // Tries the configured path, then license.lic beside the executable, and falls back to the
        // configured path even when neither exists, in which case Reload finds no file text.
        ExistingLicensePath = File.Exists(LicenseFilePath) ? LicenseFilePath
            : File.Exists(legacySiblingPath) ? legacySiblingPath : LicenseFilePath;
        // Must be set before Reload, because the anchors, the usage counter and the machine check
        // in Verify are all keyed by it.
        MachineId = MachineIdProvider();

        ResetDetected = alreadySeeded && ResetGuard.Active && ResetGuard.UserMirrorsCleared();
        GuardNotice = ResetDetected
            ? "检测到本机授权记录被清除：已保留 HKLM 高水位，本次不重新发放免费额度。导入厂商授权或联系厂商解封后可恢复全功能。"
            : "";

        Reload();
    }

    /// <summary>降级到免费层的统一落点：一个唯一的 Serial，已用次数 = 现在总数 − 该 Serial 的基线。</summary>
    private static void UseBuiltinBucket(string message)
    {
        Info = null;
        EffectiveEdition = Edition.Enterprise;
        Serial = BuiltinSerial;
        QuotaTotal = 30;
        var baseline = UsageCounter.EnsureBaseline(Serial, MachineId);
        // The difference is clamped to 0..int.MaxValue before the cast; a counter total of 45
        // against a baseline of 20 gives 25 of the 30 free uses.
        QuotaUsed = (int)Math.Min(int.MaxValue, Math.Max(0, UsageCounter.Total(MachineId) - baseline));
        Message = message;
    }

    /// <summary>按当前磁盘状态重算许可状态并写回。</summary>
    public static void Reload()
    {
        lock (Gate)
        {
            // now is UTC and feeds only the clock anchor, while today is local time and drives the
            // trial count and the expiry comparisons.
            var now = DateTime.UtcNow;
            var today = DateTime.Now;
            var todayDate = DateOnly.FromDateTime(today);

            // 时间锚点：墙钟比上次记录的值回退超过 10 天，判为被回拨
            var clockAnchor = AnchorStore.Read("clock", MachineId);
            if (!clockAnchor.present)
            {
                AnchorStore.Write("clock", now.Ticks, MachineId);
            }
            else if (now.Ticks < clockAnchor.value - TimeSpan.FromDays(10).Ticks)
            {
                // The clock counts as rolled back when it is more than 10 days behind the highest
                // time seen. With the anchor at day 100, a clock at day 95 passes and the anchor
                // stays at 100, while a clock at day 85 ends here. Because of the early return,
                // trial days and the license file are not evaluated on this path.
                State = LicenseState.ClockRolledBack;
                Message = "检测到系统时间被回拨，请恢复正确时间后重新导入授权文件。";
                UseBuiltinQuotaOnly();
                return;
            }
            else
            {
                // The anchor only ever moves forward, so small backward adjustments within the 10
                // days never lower the reference.
                AnchorStore.Write("clock", Math.Max(clockAnchor.value, now.Ticks), MachineId);
            }

            // L2 体验期：按首次运行日期计，改授权文件换不掉。
            var firstRun = AnchorStore.Read("first-run", MachineId);
            if (!firstRun.present)
            {
                // Written only when absent and stored in local-time ticks; after that it is only
                // read.
                AnchorStore.Write("first-run", today.Ticks, MachineId);
                firstRun = (true, today.Ticks);
            }
            var firstRunDate = DateOnly.FromDateTime(new DateTime(firstRun.value));
            // Counts calendar days: a first run on day N and today at N+12 leave 30 − 12 = 18;
            // from N+30 on the result stays 0.
            L2TrialDaysLeft = Math.Max(0, TrialTotal - (todayDate.DayNumber - firstRunDate.DayNumber));

            string? fileText = null;
            // A file that cannot be read is treated the same as a missing one.
            try { fileText = File.Exists(ExistingLicensePath) ? File.ReadAllText(ExistingLicensePath) : null; } catch { }

            if (string.IsNullOrWhiteSpace(fileText))
            {
                // With total and used both at 30, QuotaLeft is 0, so Allow refuses Pro routes as
                // well as any higher tier.
                if (ResetDetected)
                {
                    // 用户侧记录被清掉且 HKLM 高水位存在：不再重新发放免费额度。
                    State = LicenseState.ResetDetected;
                    Info = null;
                    EffectiveEdition = Edition.Enterprise;
                    Serial = BuiltinSerial;
                    QuotaTotal = TrialTotal;
                    QuotaUsed = TrialTotal;
                    Message = "检测到本机授权记录被整体清除：基础清理、查看与回退仍永久免费，但不再重新发放免费全功能额度。请导入厂商授权文件，或联系厂商解封。";
                    return;
                }
                // Trial or TrialExpired is chosen by days alone; the separate usage quota is
                // checked by Allow.
                State = L2TrialDaysLeft > 0 ? LicenseState.Trial : LicenseState.TrialExpired;
                UseBuiltinBucket("免费体验期已结束：基础清理永久免费；高级功能需导入厂商授权文件。");
                // The remaining count is only known once the bucket has read the usage.
                if (State == LicenseState.Trial)
                    Message = TrialMessage();
                return;
            }

            var result = Verify(fileText, todayDate);
            if (!result.ok)
            {
                // An invalid file drops onto the same shared free bucket as having no file, though
                // Deny reports LICENSE_INVALID.
                State = LicenseState.Invalid;
                UseBuiltinBucket("授权文件无效：" + result.reason);
                return;
            }

            // 授权文件的产品版本必须与本安装一致
            if (result.info.Edition != Edition.Enterprise)
            {
                State = LicenseState.EditionMismatch;
                Info = result.info;
                EffectiveEdition = Edition.Enterprise;
                Serial = result.info.Serial;
                QuotaTotal = 0; QuotaUsed = 0;
                Message = $"版本不匹配：这是 {result.info.Edition} 款授权文件，当前安装的是 企业款。请安装对应版本或联系厂商换发。";
                return;
            }

            Info = result.info;
            EffectiveEdition = result.info.Edition;
            Serial = result.info.Serial;
            QuotaTotal = result.info.Quota;
            // Each serial has its own baseline on the one machine-wide counter, so QuotaUsed
            // counts only usage attributed to this serial.
            var licensedBaseline = UsageCounter.EnsureBaseline(Serial, MachineId);
            QuotaUsed = (int)Math.Min(int.MaxValue,
                                      Math.Max(0, UsageCounter.Total(MachineId) - licensedBaseline));

            // An expired license keeps its serial and quota figures; only the State stops Allow
            // from treating it as licensed.
            if (result.info.Expires < todayDate)
            {
                State = LicenseState.Expired;
                Message = $"授权已于 {result.info.Expires:yyyy-MM-dd} 到期，已降回免费层，请向厂商续期。";
                return;
            }

            // Only a positive quota can run out, since a QuotaTotal of 0 means unlimited.
            if (QuotaTotal > 0 && QuotaUsed >= QuotaTotal)
            {
                State = LicenseState.QuotaExhausted;
                Message = $"本授权的全功能 {QuotaTotal} 次已用完，基础清理仍可免费使用；请联系厂商续购次数包。";
                return;
            }

            State = LicenseState.Licensed;
            var quotaText = QuotaTotal == 0 ? "不限次" : $"剩余 {QuotaLeft} 次";
            Message = $"已授权（企业款 / {result.info.Tier}），有效至 {result.info.Expires:yyyy-MM-dd}，{quotaText}。";
        }
    }

    /// <summary>保留当前提示，落到免费层。</summary>
    private static void UseBuiltinQuotaOnly() => UseBuiltinBucket(Message);

    private static string TrialMessage() =>
        $"企业款免费体验中：全功能剩余 {QuotaLeft} 次 / L2 体验 {L2TrialDaysLeft} 天，基础清理永久免费。";

    /// <summary>安装面板选了别的授权文件后，下一次 Reload 看这个路径。</summary>
    public static void SetExistingLicensePath(string path) { ExistingLicensePath = path; }

    // ---------------- 校验 ----------------

    /// <summary>解析并校验授权文件文本。</summary>
    public static (bool ok, LicenseInfo? info, string reason) Verify(string licenseText, DateOnly today)
    {
        string payload = "", sig = "";
        // Lines are split on '\n' and then trimmed, so CRLF files parse the same way; a repeated
        // key keeps its last value, and 8 and 4 are the lengths of the payload= and sig= prefixes.
        foreach (var raw in licenseText.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("payload=")) payload = line[8..].Trim();
            if (line.StartsWith("sig=")) sig = line[4..].Trim();
        }
        if (payload.Length == 0 || sig.Length == 0)
            return (false, null, "授权文件缺少 payload 或 sig。");

        byte[] signatureBytes;
        try { signatureBytes = Base64Url.Decode(sig); }
        catch { return (false, null, "授权文件签名格式损坏。"); }

        try
        {
            // The signature is RSA PKCS#1 v1.5 over SHA-256 of the payload's UTF-8 bytes; any
            // exception inside this block is reported as a key problem rather than as a bad
            // signature.
            using var rsa = System.Security.Cryptography.RSA.Create();
            rsa.ImportParameters(new System.Security.Cryptography.RSAParameters
            {
                Modulus = Base64Url.Decode(PublicKey.EffectiveModulus),
                Exponent = Base64Url.Decode(PublicKey.EffectiveExponent),
            });
            var ok = rsa.VerifyData(Encoding.UTF8.GetBytes(payload), signatureBytes,
                                    System.Security.Cryptography.HashAlgorithmName.SHA256,
                                    System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            if (!ok) return (false, null, "授权文件签名无效，可能被改动或不是本厂商签发。");
        }
        catch (Exception ex)
        {
            return (false, null, "公钥未配置或已损坏：" + ex.Message);
        }

        // 字段：旧格式 V1 共 7 段，没有版本段；V2 共 9 段，多版本段和 quota 段
        var f = payload.Split('|');
        string machine, issuedRaw, expiresRaw, tierRaw, editionRaw, idRaw;
        int quota;
        int schemaVer;
        // V1 layout is marker, machine, issued, expires, tier and id; quota is fixed at 0, which
        // reads as unlimited.
        if (f.Length == 7 && f[0] == "SYSO1")
        {
            machine = f[1]; issuedRaw = f[2]; expiresRaw = f[3];
            tierRaw = f[4]; idRaw = f[5];
            quota = 0;
            schemaVer = 1;
            // V1 无版本位：ENTERPRISE 等级即企业款，其余按个人款
            editionRaw = tierRaw.Equals("ENTERPRISE", StringComparison.OrdinalIgnoreCase) ? "ENTERPRISE" : "PERSONAL";
        }
        else if (f.Length == 9 && f[0] == "SYSO2")
        {
            // V2 puts the edition at index 5 and the quota at index 6, which moves the id to index
            // 7; a non-numeric or negative quota rejects the whole file.
            machine = f[1]; issuedRaw = f[2]; expiresRaw = f[3];
            tierRaw = f[4]; editionRaw = f[5]; idRaw = f[7];
            schemaVer = 2;
            if (!int.TryParse(f[6], out quota) || quota < 0)
                return (false, null, "授权文件中的次数配额无效。");
        }
        else return (false, null, "授权文件版本或格式不正确。");

        // Compared case-insensitively with the MachineId that Initialize set.
        if (!string.Equals(machine, MachineId, StringComparison.OrdinalIgnoreCase))
            return (false, null, "机器码不匹配：本授权绑定 " + machine + "。");

        // Both dates must be exactly yyyyMMdd; the expiry is parsed here, but comparing it is left
        // to the callers.
        if (!DateOnly.TryParseExact(issuedRaw, "yyyyMMdd", out var issued) ||
            !DateOnly.TryParseExact(expiresRaw, "yyyyMMdd", out var expires))
            return (false, null, "授权文件中的日期无效。");

        if (!Enum.TryParse<LicenseTier>(tierRaw, true, out var tier))
            return (false, null, "未知的授权等级。");

        if (!Enum.TryParse<Edition>(editionRaw, true, out var edition))
            return (false, null, "未知的产品版本。");

        // Enterprise tier and Enterprise edition must appear together or not at all.
        if ((tier == LicenseTier.Enterprise) != (edition == Edition.Enterprise))
            return (false, null, "授权等级与产品版本不一致（企业款必须用 ENTERPRISE 等级）。");

        // 签发日比当前晚超过 1 天：按"系统时间被调早"处理
        if (today.DayNumber < issued.DayNumber - 1)
            return (false, null, "授权尚未生效，请检查系统时间。");

        // Any file that gets here has an issue date at most one day ahead: issued on day N, it
        // passes on day N−1 and fails on N−2.
        return (true, new LicenseInfo(machine, issued, expires, tier, edition, quota, idRaw, schemaVer), "OK");
    }

    // ---------------- 按路由放行 + 用量记账 ----------------

    /// <summary>
    /// 该请求当前是否放行。
    /// 未登记的接口一律拒绝。
    /// </summary>
    public static bool Allow(string path, string method)
    {
        // The manifest entry decides both whether a route is known at all and which tier it needs.
        var entry = LicenseManifest.Resolve(path);
        if (entry is null) return false;              // 未登记一律拒绝
        if (entry.AlwaysFree) return true;            // 任何状态都不拦的入口

        var required = entry.Tier;

        // Licensed needs State Licensed and an enterprise Info; every other state, including
        // Expired and QuotaExhausted, falls to the free and trial rules below.
        var licensed = State == LicenseState.Licensed && Info is not null && Info.Edition == Edition.Enterprise;
        if (licensed)
        {
            if (QuotaTotal > 0 && QuotaUsed >= QuotaTotal) return false;
            // Tiers compare by numeric enum value, and any tier whose value is at least the
            // required one passes.
            return (int)Info!.Tier >= (int)required;
        }

        // 未授权：体验期内且仍有额度时放行 Pro 级接口
        var trialHasQuota = L2TrialDaysLeft > 0 && QuotaLeft > 0;
        if (required == LicenseTier.Free) return true;
        if (required == LicenseTier.Pro) return trialHasQuota;
        return false;
    }

    /// <summary>返回拒绝时给前端看的原因码和一句人话。</summary>
    public static (string code, string message) Deny(string path)
    {
        var entry = LicenseManifest.Resolve(path);
        if (entry is null)
            return ("POLICY_UNDECLARED", "这个接口没有在授权声明表中登记，已按安全默认拒绝。请更新到包含该功能的最新版本，或联系厂商。");
        var required = LicensePolicy.RequiredTier(path);

        // The first matching check wins, so a state-specific reason comes before the generic trial
        // messages.
        if (State == LicenseState.EditionMismatch) return ("EDITION_MISMATCH", Message);
        if (State == LicenseState.ClockRolledBack) return ("CLOCK_ROLLED_BACK", Message);
        if (State == LicenseState.ResetDetected) return ("RESET_DETECTED", Message);
        if (State == LicenseState.QuotaExhausted ||
            (State == LicenseState.Licensed && QuotaTotal > 0 && QuotaUsed >= QuotaTotal))
            return ("QUOTA_EXHAUSTED", "本机的全功能使用次数已用完。基础清理、查看与回退仍然免费；请联系厂商续购次数包或年授权。");
        if (State == LicenseState.Invalid)
            return ("LICENSE_INVALID", Message);
        // Trial, TrialExpired, Expired and a Licensed state that lacks the tier all reach this
        // point, and trial days alone pick which of the last two messages is returned.
        if (L2TrialDaysLeft <= 0)
            return ("TRIAL_EXPIRED", "L2 持续服务体验期已结束。基础清理永久免费；导入厂商授权后可继续使用趋势与持续指标。");
        return ("LICENSE_REQUIRED", $"企业款免费体验额度已用完（{TrialTotal} 次），基础清理仍可免费使用；导入厂商授权可继续使用高级功能。");
    }

    /// <summary>放行后记一次用量。只记计量接口，同一路径 30 秒内不重复记。</summary>
    public static void Consume(string path, string method)
    {
        // Unmetered routes leave both the counter and the dedupe map untouched.
        if (!LicensePolicy.IsMetered(path, method)) return;

        lock (Gate)
        {
            var now = DateTime.UtcNow;
            // Dedupe is keyed by path only, whatever the method; calls at 0 s and 20 s count once,
            // and a call at 35 s counts again because a skipped call does not move the stored
            // time.
            if (Recent.TryGetValue(path, out var last) && now - last < TimeSpan.FromSeconds(30))
                return;                                  // 重试/双击不重复计
            Recent[path] = now;

            // The machine-wide counter rises in every state, but QuotaUsed is refreshed only in
            // the states listed below; the other states pick it up at the next Reload.
            UsageCounter.Increment(MachineId);
            if (State == LicenseState.Licensed || State == LicenseState.QuotaExhausted ||
                State == LicenseState.Trial || State == LicenseState.Expired)
            {
                var licensedBaseline = UsageCounter.EnsureBaseline(Serial, MachineId);
                QuotaUsed = (int)Math.Min(int.MaxValue,
                                          Math.Max(0, UsageCounter.Total(MachineId) - licensedBaseline));
                if (State == LicenseState.Trial) Message = TrialMessage();
                if (State == LicenseState.Licensed && QuotaTotal > 0 && QuotaUsed >= QuotaTotal)
                {
                    // The switch happens right away, so the next Allow already refuses routes that
                    // need the license; with a quota of 50, this runs as soon as the computed
                    // usage reaches 50.
                    State = LicenseState.QuotaExhausted;
                    Message = $"本授权的全功能 {QuotaTotal} 次已用完，基础清理仍可免费使用；请联系厂商续购次数包。";
                }
            }
        }
    }

    /// <summary>当前状态快照，供 license_status 端点返回。</summary>
    public static LicenseSnapshot Snapshot() => new(
        "ENTERPRISE",
        "企业款",
        State.ToString(),
        Message,
        MachineId,
        Serial,
        Info?.Tier.ToString() ?? "FREE",
        QuotaTotal,
        QuotaUsed,
        QuotaLeft == int.MaxValue ? -1 : QuotaLeft,
        TrialTotal,
        L2TrialDaysLeft,
        Info?.Issued.ToString("yyyy-MM-dd") ?? "",
        Info?.Expires.ToString("yyyy-MM-dd") ?? "",
        PolicyMode.Degraded.ToString(),
        State == LicenseState.Licensed,
        ResetGuard.Active,
        GuardNotice);
}
