/*
 * Collects the Windows licensing state and turns it into readable status, advice and links. Get
 * reads the OS identity and the KMS server from the registry and the licence rows from WMI. It
 * then maps the raw channel and status code onto a fixed set of channel strings and status texts,
 * and packs everything into one LicenseInfo. GetReinstallAdvice calls Get and derives reinstall
 * tips from its channel. Every read catches its own exceptions, logs a warning and falls back to a
 * default, so a failed query yields an "unknown" result instead of an exception.
 */
using System.Management;
using Agent.Security;
using Microsoft.Win32;

namespace Agent.System;

/// <summary>
/// 激活/授权服务：找回授权和用官方原版镜像重装 Windows 的要点。
/// 取信于 SoftwareLicensingProduct（WMI）与 SPP 注册表。
/// </summary>
public sealed class LicenseService
{
    // Windows 操作系统本身的 ApplicationId；SoftwareLicensingProduct 里还有
    // Office 等产品的记录，需要按这个值过滤，否则会把别的产品当成操作系统的。
    private const string WindowsAppId = "55c92734-d682-4d71-983e-d6ec3f16059f";
    /// <summary>
    /// Read only for KeyManagementServiceName; a non-empty value there overrides the WMI channel in
    /// ClassifyChannel.
    /// </summary>
    private const string SppKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SoftwareProtectionPlatform";
    private const string CurVerKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    /// <summary>
    /// These five values are what ClassifyChannel returns and what ChannelTextOf switches on, apart
    /// from "unknown"; the switch repeats them as literals, so a renamed value must be changed in
    /// both places.
    /// </summary>
    private const string OemChannel = "oem";
    private const string RetailChannel = "retail";
    private const string DigitalChannel = "digital";
    private const string KmsChannel = "volume-kms";
    private const string MakChannel = "volume-mak";

    public LicenseInfo Get()
    {
        var (productName, editionId, version, build) = ReadOsIdentity();
        var productNameEffective = OsMarketingName(productName, build);
        var editionLabel = EditionLabelOf(editionId);
        var kms = ReadKmsServer();
        var wmi = ReadFromWmi();

        var channel = ClassifyChannel(wmi?.ProductKeyChannel, kms);
        // When WMI returned nothing, status -1 falls to the default branch ("状态未知") with GraceDays
        // -1, and grace minutes 0 also give -1 days.
        var (activated, statusText, graceDays) = InterpretStatus(wmi?.LicenseStatus ?? -1, wmi?.GracePeriodRemaining ?? 0);
        var advice = BuildAdvice(channel, activated, graceDays, kms);
        var actions = BuildActions(channel, activated);

        return new LicenseInfo(
            ProductName: productNameEffective,
            EditionId: editionId,
            EditionLabel: editionLabel,
            Version: version,
            Build: build,
            Activated: activated,
            StatusText: statusText,
            GraceDays: graceDays,
            Channel: channel,
            ChannelText: ChannelTextOf(channel),
            KeyTail: MaskKeyTail(wmi?.PartialProductKey),
            KmsServer: kms,
            Advice: advice,
            Actions: actions);
    }

    /// <summary>
    /// 判断"重装系统"后授权还能不能自动回来。
    /// OEM 预装机：密钥在主板里，用原版镜像重装同版本即可自动激活；
    /// 零售/数字许可：绑定微软账户，重装同版本后登录账户会自动恢复；
    /// 如果换了版本或重装前没联网登录过账户，才需要手工处理。
    /// </summary>
    public ReinstallLicenseAdvice GetReinstallAdvice()
    {
        // Each call runs Get again, so the registry and WMI are read afresh every time.
        var info = Get();
        // Blank parts are dropped, so "Windows 11", "", "专业版" joins to "Windows 11 专业版" with no
        // double space.
        var label = string.Join(" ", new[] { info.ProductName, info.Version, info.EditionLabel }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        var notes = new List<string>();

        if (info.Channel == OemChannel)
            notes.Add($"这台机器的密钥写在主板（OEM 通道），用官方原版镜像装「{label}」后联网即自动激活，无需任何额外操作。");
        else if (info.Channel is RetailChannel or DigitalChannel)
            notes.Add($"当前是{info.ChannelText}：重装必须选「{label}」同一版本，装成家庭版/企业版则数字许可不会自动恢复，需要重新输入你自己的密钥。");
        else if (info.Channel == KmsChannel)
            notes.Add("当前走 KMS 通道：重装后需重新接入企业自有的 KMS 或改用正式授权。第三方公共 KMS 既不合规范，服务器一断就会掉回未激活。");
        else if (info.Channel == MakChannel)
            notes.Add("当前是批量 MAK 激活：重装后需重新输入企业分配的 MAK 密钥，请提前向单位 IT 索取。");
        else
            notes.Add("未能确认授权通道，重装前请先在「设置 → 激活」里确认激活状态并记好密钥。");

        notes.Add("重装前建议把当前版本与授权通道截图留档；装完先联网再检查激活状态。");

        // Only the OEM, retail and digital channels come back by themselves, and only on the same edition.
        return new ReinstallLicenseAdvice(
            EditionId: info.EditionId,
            EditionLabel: info.EditionLabel,
            Channel: info.Channel,
            ChannelText: info.ChannelText,
            MustMatchEdition: info.Channel is OemChannel or RetailChannel or DigitalChannel,
            TargetEditionHint: label,
            Tips: notes);
    }

    // —— 读取 ——

    private static (string ProductName, string EditionId, string Version, string Build) ReadOsIdentity()
    {
        var productName = "Windows";
        var editionId = "";
        var version = "";
        var build = "";
        try
        {
            // OpenSubKey returns null when the key is missing; the defaults then stand, with
            // ProductName "Windows" and the rest empty.
            using var key = Registry.LocalMachine.OpenSubKey(CurVerKey);
            if (key is not null)
            {
                productName = key.GetValue("ProductName") as string ?? productName;
                editionId = key.GetValue("EditionID") as string ?? "";
                version = key.GetValue("DisplayVersion") as string ?? "";
                // CurrentBuild is used only when CurrentBuildNumber is absent or not a string.
                build = key.GetValue("CurrentBuildNumber") as string
                        ?? key.GetValue("CurrentBuild") as string ?? "";
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("读取系统版本信息失败：" + ex.Message);
        }
        return (productName, editionId, version, build);
    }

    private static string? ReadKmsServer()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(SppKey);
            var v = key?.GetValue("KeyManagementServiceName") as string;
            // Whitespace-only values count as "no KMS server", which keeps ClassifyChannel and
            // BuildAdvice from treating them as configured.
            return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        }
        catch (Exception ex)
        {
            AppLog.Warn("读取 KMS 配置失败：" + ex.Message);
            return null;
        }
    }

    private sealed record WmiLicense(int LicenseStatus, int GracePeriodRemaining,
        string? PartialProductKey, string? ProductKeyChannel);

    private static WmiLicense? ReadFromWmi()
    {
        var candidates = new List<WmiLicense>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT ApplicationId, LicenseIsAddon, LicenseStatus, GracePeriodRemaining, PartialProductKey, ProductKeyChannel FROM SoftwareLicensingProduct");
            using var rows = searcher.Get();
            // The catch sits outside the loop, so an exception on one row ends the scan but keeps
            // the rows already added to candidates.
            foreach (ManagementObject row in rows)
            {
                try
                {
                    var appId = row["ApplicationId"]?.ToString();
                    if (!string.Equals(appId, WindowsAppId, StringComparison.OrdinalIgnoreCase)) continue;
                    // Only a boxed bool true skips the row; a null or non-bool value is kept.
                    if (row["LicenseIsAddon"] is bool addon && addon) continue;     // 去掉插件产品

                    // Missing LicenseStatus becomes -1 (unknown) and missing grace time 0,
                    // matching the defaults Get uses when WMI returns nothing.
                    candidates.Add(new WmiLicense(
                        Convert.ToInt32(row["LicenseStatus"] ?? -1),
                        Convert.ToInt32(row["GracePeriodRemaining"] ?? 0),
                        row["PartialProductKey"]?.ToString(),
                        row["ProductKeyChannel"]?.ToString()));
                }
                finally
                {
                    // Each row is disposed as soon as it has been read, including on the continue
                    // paths.
                    row.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("读取授权信息（WMI）失败：" + ex.Message);
        }

        // Null tells Get that no Windows licence row was found, which leads to status "unknown"
        // and a channel taken from the KMS setting alone.
        if (candidates.Count == 0) return null;

        // 同一产品可能同时出现「零售密钥」与「KMS 自动」两条记录：
        // 优先挑一条真正能说明问题的（已激活 → 带部分密钥 → 有通道信息）。
        return candidates
            .OrderByDescending(x => x.LicenseStatus == 1 ? 3
                : string.IsNullOrWhiteSpace(x.PartialProductKey) ? 1 : 2)
            .ThenByDescending(x => x.LicenseStatus)
            .First();
    }

    /// <summary>把 ProductKeyChannel 归到几个对用户有意义的类别。</summary>
    public static string ClassifyChannel(string? productKeyChannel, string? kmsServer)
    {
        // 注册表里写了 KMS 服务器地址，就算通道显示 Retail 也按 KMS 处理
        if (!string.IsNullOrWhiteSpace(kmsServer)) return KmsChannel;

        var raw = (productKeyChannel ?? "").Trim().ToLowerInvariant();
        if (raw.StartsWith("oem")) return OemChannel;
        if (raw.StartsWith("retail")) return RetailChannel;
        // The "mak" test comes before the "volume" test, so a value such as "Volume:MAK" becomes
        // volume-mak and does not fall through to KMS.
        if (raw.Contains("mak")) return MakChannel;
        if (raw.Contains("gvlk") || raw.Contains("volume")) return KmsChannel;
        return "unknown";
    }

    public static string ChannelTextOf(string channel) => channel switch
    {
        "oem" => "OEM 预装（密钥在主板）",
        "retail" => "零售授权 / 数字许可",
        "digital" => "数字许可",
        "volume-kms" => "批量授权 KMS 续期",
        "volume-mak" => "批量授权 MAK",
        _ => "未能确认",
    };

    /// <summary>SoftwareLicensingProduct.LicenseStatus 的含义。</summary>
    public static (bool Activated, string StatusText, int GraceDaysLeft) InterpretStatus(int licenseStatus, int graceMinutes)
    {
        // Minutes are rounded up to whole days: 1441 minutes gives 2 days and 1440 gives 1. Zero
        // or negative minutes give -1, which means "no day count".
        int days = graceMinutes > 0 ? (int)Math.Ceiling(graceMinutes / 1440.0) : -1;
        return licenseStatus switch
        {
            1 => (true, "已永久激活", -1),
            2 => (false, days > 0 ? $"宽限期内，还剩 {days} 天" : "宽限期内", days),
            3 => (false, "已过宽限期，处于通知模式", 0),
            4 => (false, "未通过正版验证", 0),
            5 => (false, days > 0 ? $"初始宽限期，还剩 {days} 天" : "初始宽限期", days),
            6 => (false, days > 0 ? $"延长宽限期，还剩 {days} 天" : "延长宽限期", days),
            0 => (false, "未激活", -1),
            _ => (false, "状态未知（可能未安装授权产品或权限不足）", -1),
        };
    }

    /// <summary>25 位密钥只留尾段，避免把密钥整串喂给 UI / AI / 日志。</summary>
    public static string MaskKeyTail(string? partialKey)
    {
        if (string.IsNullOrWhiteSpace(partialKey)) return "";
        var key = partialKey.Trim();
        // Only the last five characters are kept. A five-character partial key "ABCDE" stays whole
        // and gives "*****-ABCDE".
        if (key.Length > 5) key = key[^5..];
        return "*****-" + key;
    }

    // —— 纯逻辑：建议 ——

    private static List<string> BuildAdvice(string channel, bool activated, int graceDays, string? kms)
    {
        var advice = new List<string>();

        // The pattern binds as channel is (OemChannel or RetailChannel), so activation is required
        // for both channels.
        if (activated && channel is OemChannel or RetailChannel)
            advice.Add("已激活且走官方通道，重装同版本后联网会自动恢复，不用做任何额外操作。");

        // Statuses 3 and 4 return 0 grace days, so they also land here, with "还剩 0 天".
        if (!activated && graceDays >= 0)
            advice.Add($"当前未激活，宽限期还剩 {graceDays} 天，到期后会出现水印并限制个性化设置。");
        if (!activated && graceDays < 0)
            advice.Add("当前未激活，建议尽快通过官方渠道获取授权。");

        if (!string.IsNullOrWhiteSpace(kms))
            advice.Add($"检测到配置了 KMS 服务器：{kms}。"
                       + "若是单位自建的批量授权服务器属正常；若是网上找的公共 KMS，属于未授权激活，随时可能失效，建议改用正式授权。");

        // With a KMS server configured, this note comes in addition to the server warning above,
        // because ClassifyChannel has already returned KmsChannel.
        if (channel == KmsChannel)
            advice.Add("KMS 激活每 180 天需续期一次，服务器不可达就会掉回未激活。");

        return advice;
    }

    // —— 纯逻辑：外链 ——

    private static List<LicenseAction> BuildActions(string channel, bool activated)
    {
        // Each action is a label, a URI and a kind tag; these three are present in every result.
        var actions = new List<LicenseAction>
        {
            new("打开「设置 → 激活」", "ms-settings:activation", "settings"),
            new("微软账户 · 我的设备（找回数字许可）", "https://account.microsoft.com/devices", "web"),
            new("微软官方 Windows 11 获取页", "https://www.microsoft.com/zh-cn/windows/get-windows-11", "web"),
        };

        // The inserted entry shifts the two web links down by one.
        if (!activated)
        {
            // Only a machine that is not activated gets the troubleshooter that recovers the
            // licence. Index 1 places it right after the settings link. Both use the same
            // URI and differ only in their kind tag.
            actions.Insert(1, new("激活疑难解答（换主板/重装后找回许可）", "ms-settings:activation", "troubleshoot"));
        }

        return actions;
    }

    // —— 版本友好名（纯逻辑，便于测试）——

    public static bool EditionMatches(string? current, string? target) =>
        !string.IsNullOrWhiteSpace(current) && !string.IsNullOrWhiteSpace(target)
        && string.Equals(current.Trim(), target.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// CurrentBuildNumber 从 22000 起是 Windows 11，但 ProductName 仍写 "Windows 10"，这里重写市场名。
    /// </summary>
    public static string OsMarketingName(string productName, string build)
    {
        // Build 22000 or higher is read as Windows 11. A build that does not parse as an integer
        // leaves the name unchanged.
        if (int.TryParse(build, out var n) && n >= 22000 && productName.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase))
            return "Windows 11" + productName[10..];
        return productName;
    }

    /// <summary>把 EditionID 转成中文展示名。</summary>
    public static string EditionLabelOf(string? editionId)
    {
        // Matching is trimmed and case-insensitive. An unrecognised ID is returned as given,
        // without trimming, and a blank one gives "未识别版本".
        return (editionId ?? "").Trim().ToLowerInvariant() switch
        {
            "professional" => "专业版",
            "core" => "家庭版",
            "coren" => "家庭版（中国版）",
            "enterpriseg" or "enterprise" => "企业版",
            "education" => "教育版",
            "professionaleducation" => "专业教育版",
            "serverstandard" => "Server 标准版",
            _ => string.IsNullOrWhiteSpace(editionId) ? "未识别版本" : editionId!,
        };
    }
}
