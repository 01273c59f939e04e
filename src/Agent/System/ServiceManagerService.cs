/*
 * Lists services whose registry Start value is automatic or disabled, marks each as system or
 * third-party from its ImagePath, and lets a caller flip one through ServiceControl.
 * SetServiceEnabled rescans that list to confirm the name and its CanToggle flag, records the
 * original Start value, and changes the start type through the SCM. It then starts or stops the
 * service, logs the change, and on a guarded disable attaches RevivalGuardService's summary.
 * Registry errors are swallowed, so listing may return a partial or empty list.
 */
using Microsoft.Win32;

namespace Agent.System;

/// <summary>服务项（注册表 Services 下 Start=2 自动启动或 Start=4 已禁用）。</summary>
public sealed record ServiceItem(string Name, string? DisplayName, string? ImagePath,
    /// <summary>非 Windows 自带（ImagePath 不指向系统目录）。</summary>
    bool IsThirdParty,
    /// <summary>当前启动类型：auto/disabled。</summary>
    string StartType, bool CanToggle);

/// <summary>服务 toggle 的结果（带防复活摘要方便展示）。</summary>
public sealed record ServiceToggleResult(bool Success, string Message, string? GuardSummary = null);

/// <summary>
/// 服务管理（自启动项面板）：枚举 / 启用 / 禁用 / 一键禁止复发。
/// 启用禁用经由 SCM 修改启动类型并启动/停止服务；禁用时可选落防复活规则。
/// </summary>
public sealed class ServiceManagerService
{
    /// <summary>列出自动启动（Start=2）与已禁用（Start=4）的服务，已禁用的系统服务除外。</summary>
    public IReadOnlyList<ServiceItem> ListAutoServices()
    {
        var list = new List<ServiceItem>();
        try
        {
            // Each subkey is one service; if the key cannot be opened the empty list is returned.
            using var root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
            if (root is null) return list;
            foreach (var name in root.GetSubKeyNames())
            {
                try
                {
                    using var key = root.OpenSubKey(name);
                    var start = key?.GetValue("Start");
                    // A REG_DWORD arrives as a boxed int; a missing or differently typed Start
                    // skips the service.
                    if (start is not int sv) continue;
                    bool isAuto = sv == 2, isDisabled = sv == 4;
                    // Only 2 and 4 pass; other start values such as 3 are skipped.
                    if (!isAuto && !isDisabled) continue;
                    // A missing ImagePath becomes "" and then counts as system-protected; e.g.
                    // "C:\Program Files\X\svc.exe" matches no test and stays toggleable, while
                    // "%SystemRoot%\System32\svchost.exe" is locked.
                    var imagePath = key?.GetValue("ImagePath")?.ToString() ?? "";
                    // ImagePath 为空或指向系统目录的视为系统服务：锁定不可切换；已禁用的系统服务不列入
                    bool systemProtected = string.IsNullOrEmpty(imagePath)
                        || imagePath.Contains("%SystemRoot%", StringComparison.OrdinalIgnoreCase)
                        || imagePath.Contains(@"\SystemRoot", StringComparison.OrdinalIgnoreCase)
                        || imagePath.Contains(@"C:\Windows", StringComparison.OrdinalIgnoreCase)
                        || imagePath.StartsWith("System32", StringComparison.OrdinalIgnoreCase)
                        || imagePath.Contains("Windows Defender", StringComparison.OrdinalIgnoreCase);
                    // Automatic system services stay listed with CanToggle false; only disabled
                    // ones are dropped.
                    if (isDisabled && systemProtected) continue;
                    var displayName = key?.GetValue("DisplayName")?.ToString();
                    // Empty display names and image paths are stored as null.
                    list.Add(new ServiceItem(
                        name,
                        string.IsNullOrWhiteSpace(displayName) ? null : displayName,
                        string.IsNullOrEmpty(imagePath) ? null : imagePath,
                        IsThirdParty: !systemProtected,
                        StartType: isAuto ? "auto" : "disabled",
                        CanToggle: !systemProtected));
                }
                catch { }
            }
        }
        catch { }
        // The per-key catch skips one unreadable service without losing the rest; the result is
        // sorted by name ignoring case.
        return list.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>仅列出第三方服务——默认面板只展示这些。</summary>
    public IReadOnlyList<ServiceItem> ListThirdPartyAutoServices() =>
        ListAutoServices().Where(s => s.IsThirdParty).ToList();

    /// <summary>
    /// 启用/禁用单个服务。
    /// 禁用（启动类型=Disabled + 停止）时可选启用 <b>防复活规则</b>（禁止后屏蔽复发）。
    /// 经由 SCM 修改启动类型。
    /// </summary>
    public ServiceToggleResult SetServiceEnabled(string name, bool enable, bool withGuard = false)
    {
        if (string.IsNullOrWhiteSpace(name))
            return new ServiceToggleResult(false, "服务名无效");

        // 确认服务在白名单（自启动服务）
        var svc = ListAutoServices().FirstOrDefault(s =>
            s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Every call rescans the whole registry; names outside the listed set, such as
        // demand-start services, are rejected.
        if (svc is null)
            return new ServiceToggleResult(false, "未找到自启动服务：" + name);

        // 第三方自启动服务也允许启用/禁用（仅系统核心服务 CanToggle=false 锁定）
        if (!svc.CanToggle)
            return new ServiceToggleResult(false,
                $"服务 {name} 为系统服务，已锁定不可操作");

        // Kept for the log and messages; e.g. an automatic service records "2", and a failed read
        // leaves "unknown".
        string origStart = "unknown";
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
            origStart = key?.GetValue("Start")?.ToString() ?? "unknown";
        }
        catch { }

        // enable=true sets automatic start and false sets disabled.
        var (success, message) = ServiceControl.SetStartType(name, enable);
        if (!success)
        {
            // The hint depends on whether the process already runs elevated.
            var hint = Environment.IsPrivilegedProcess
                ? "当前已是管理员，可能是安全软件或系统策略拦截了该项操作，请检查杀毒软件的拦截提示后重试"
                : "请以管理员身份运行后重试";
            return new ServiceToggleResult(false, $"操作失败（{message}）。{hint}。");
        }

        // Start/Stop results are ignored; success is reported once the start type changed, even if
        // the service did not start or stop.
        if (enable) ServiceControl.Start(name);
        else ServiceControl.Stop(name);

        OperationLogService.Log("服务",
            $"{(enable ? "启用" : "禁用")} 服务 {name}（原值 {origStart}）");

        // with-guard 且禁用时：落防复活规则
        if (!enable && withGuard)
        {
            try
            {
                // svc.ImagePath can be null when the registry had no image path.
                var g = new RevivalGuardService().DisableWithGuard(name, svc.ImagePath);
                var summary = g.Message
                    + (g.Actions.Count > 0 ? "：" + string.Join("；", g.Actions) : "");
                // The warning is appended after a warning sign followed by U+FE0F, the emoji
                // presentation selector.
                if (g.Warning != null)
                    summary = summary + "。⚠\uFE0F " + g.Warning;
                return new ServiceToggleResult(true, $"已禁用服务 {name}（原值 {origStart}，可回滚）。", summary);
            }
            catch (Exception exception)
            {
                // Success stays true because the disable already took effect; only the guard
                // summary reports the failure.
                Agent.Security.AppLog.Error("防复活处理失败：" + name, exception);
                return new ServiceToggleResult(true, $"已禁用服务 {name}（原值 {origStart}，可回滚）。",
                    "防复发禁处理失败：" + exception.Message);
            }
        }

        // Reached for every enable and for disables without the guard.
        return new ServiceToggleResult(true, $"已{(enable ? "启用" : "禁用")}服务 {name}（原值 {origStart}，可回滚）。");
    }
}
