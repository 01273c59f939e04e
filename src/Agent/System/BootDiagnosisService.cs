using Agent.Security;
using Microsoft.Win32;

namespace Agent.System;

/// <summary>
/// 开机诊断：把最近一次开机耗时、各阶段耗时、自启动项、第三方自启动服务与 C 盘空间放在一起，
/// 找出拖慢开机的主因，给出建议、可一键执行的方案与优化清单。只读；RestoreBootTracing 除外。
/// </summary>
public sealed class BootDiagnosisService
{
    // 与 HealthService / DiagnosisService 的阈值一致。
    private const int SlowBootMs = 60_000;
    private const int ManyStartupItems = 12;
    private const double LowCFreePercent = 15;
    private const int ManyThirdPartyServices = 10;
    // 写开机性能事件（事件 100）的服务：诊断策略服务。
    private const string TracingService = "DPS";

    private readonly BoostService _boost;
    private readonly BootDurationService _boot;
    private readonly SystemInfoService _sys;

    public BootDiagnosisService(BoostService boost, BootDurationService boot, SystemInfoService sys)
    {
        _boost = boost;
        _boot = boot;
        _sys = sys;
    }

    public BootDiagnosis Diagnose()
    {
        var last = _boot.GetLastBoot(2);
        var phase = _boot.GetBootPhases(1).FirstOrDefault();
        int? lastSec = last.LastMs.HasValue ? (int)Math.Round(last.LastMs.Value / 1000.0) : null;
        double cFree = CFreePercent();

        var startup = _boost.ListStartupItems();
        var enabled = startup.Where(i => i.IsEnabled).ToList();
        var toDisable = enabled.Where(i => i.SafetyHint == "可禁用").ToList();
        var undecided = enabled.Where(i => i.SafetyHint == "按需").ToList();
        var pending = toDisable.Concat(undecided)
            .Select(i => new PendingStartupInfo(i.Name, i.Command, BoostService.Classify(i.Name, i.Command).Reason)).ToList();

        var services = new ServiceManagerService().ListAutoServices().Where(s => s.StartType == "auto").ToList();
        var third = services.Where(s => s.IsThirdParty).ToList();
        var advice = third.Select(s =>
        {
            var (hint, reason) = BoostService.Classify(s.Name + " " + s.DisplayName, s.ImagePath ?? "");
            return new ServiceAdvice(s.Name, s.DisplayName ?? s.Name,
                hint == "可禁用" ? "可改为手动或禁用" : hint, reason);
        }).ToList();

        var attribution = phase == null ? null : Attribute(phase);
        bool slow = last.LastMs > SlowBootMs;

        var issues = new List<string>();
        var suggestions = new List<string>();
        var solutions = new List<BootSolution>();
        if (!last.LastMs.HasValue)
        {
            issues.Add("暂无开机耗时记录：开机性能日志未开启，或写日志的诊断策略服务被禁用");
            suggestions.Add("恢复开机跟踪后重启一次，即可得到开机耗时与各阶段分解");
            solutions.Add(new BootSolution("恢复开机跟踪", "把诊断策略服务恢复为自动并开启开机性能日志，重启后生效", "/api/boot/restore", ""));
        }
        else if (slow)
            issues.Add($"开机偏慢：最近一次 {last.LastMs.Value / 1000.0:F1} 秒（超过 {SlowBootMs / 1000} 秒）");
        if (enabled.Count > ManyStartupItems)
            issues.Add($"开机自启动项较多（启用 {enabled.Count} 个）");
        if (toDisable.Count > 0)
        {
            suggestions.Add($"禁用 {toDisable.Count} 个可禁用的常驻自启动项（可撤销）");
            solutions.Add(new BootSolution("禁用推荐的自启动项", string.Join("、", toDisable.Select(i => i.Name)),
                "/api/boost/startup/recommended", ""));
        }
        if (undecided.Count > 0)
            suggestions.Add($"确认 {undecided.Count} 个未识别自启动项的用途，不需要的手动禁用");
        if (cFree >= 0 && cFree < LowCFreePercent)
        {
            issues.Add($"C 盘剩余空间不足（{cFree:F1}%）");
            suggestions.Add("清理系统盘，使剩余空间不低于 15%");
            solutions.Add(new BootSolution("清理系统盘", $"C 盘剩余 {cFree:F1}%", "/api/oneclean/start", ""));
        }
        var disableServices = advice.Where(a => a.Advice == "可改为手动或禁用").ToList();
        if (third.Count > ManyThirdPartyServices)
            issues.Add($"第三方自启动服务较多（{third.Count} 个）");
        if (disableServices.Count > 0)
        {
            suggestions.Add($"{disableServices.Count} 个第三方服务可改为手动或禁用");
            solutions.Add(new BootSolution("检查第三方自启动服务", string.Join("、", disableServices.Select(a => a.DisplayName)),
                "/api/services/auto", ""));
        }
        var hardware = HardwarePart(attribution);
        if (slow && hardware != null)
        {
            suggestions.Add($"{hardware.Name}耗时 {hardware.Seconds} 秒，检查驱动更新与外接设备");
            solutions.Add(new BootSolution("查看开机各阶段耗时", hardware.Basis, "/api/boot/phases", ""));
        }

        string cause = PrimaryCause(last.LastMs, slow, hardware, enabled.Count, cFree, third.Count, attribution);

        return new BootDiagnosis(lastSec, cFree, startup.Count, enabled.Count, toDisable.Count, undecided.Count,
            services.Count, third.Count, third.Select(s => s.DisplayName ?? s.Name).ToList(),
            cause, issues, suggestions, advice, pending, solutions, attribution);
    }

    /// <summary>
    /// 主因：驱动/设备阶段占了大头时它在先（自启动项与之无关）；否则依次看自启动项、C 盘空间、第三方服务，
    /// 最后是耗时最长的阶段。
    /// </summary>
    private static string PrimaryCause(int? lastMs, bool slow, BootAttributionPart? hardware, int enabledStartup,
        double cFree, int thirdParty, BootAttribution? attribution)
    {
        if (!lastMs.HasValue) return "暂无开机记录，无法判断（开机跟踪可能被关闭）";
        if (hardware != null && slow) return $"驱动与设备初始化慢（{hardware.Name} {hardware.Seconds} 秒）";
        if (enabledStartup > ManyStartupItems) return $"自启动项过多（启用 {enabledStartup} 个），登录后争抢磁盘与 CPU";
        if (cFree >= 0 && cFree < LowCFreePercent) return $"C 盘剩余空间不足（{cFree:F1}%），系统读写变慢";
        if (thirdParty > ManyThirdPartyServices) return $"第三方自启动服务过多（{thirdParty} 个）";
        if (!slow) return "开机耗时正常，未发现明显瓶颈";
        var top = attribution?.Parts.FirstOrDefault();
        return top != null ? $"{top.Name}耗时最长（{top.Seconds} 秒）" : "开机偏慢，原因未能归到单一环节";
    }

    /// <summary>内核、驱动或设备初始化是最大分量且占总耗时 40% 以上时返回它。</summary>
    private static BootAttributionPart? HardwarePart(BootAttribution? a)
    {
        var top = a?.Parts.FirstOrDefault();
        if (a == null || top == null || a.TotalSec <= 0) return null;
        bool hw = top.Name is "内核初始化" or "驱动初始化" or "设备初始化";
        return hw && top.Seconds * 100 >= a.TotalSec * 40 ? top : null;
    }

    /// <summary>把最近一次开机的桌面就绪耗时拆到事件 100 给出的各阶段。</summary>
    private static BootAttribution? Attribute(BootPhaseRecord p)
    {
        int totalMs = BootDurationService.DurationOf(p);
        if (totalMs <= 0) return null;
        var raw = new (string Name, int Ms, string Field)[]
        {
            ("内核初始化", p.KernelInitMs, "KernelInitTime"),
            ("驱动初始化", p.DriverInitMs, "DriverInitTime"),
            ("设备初始化", p.DevicesInitMs, "DevicesInitTime"),
            ("会话管理器初始化", p.SmssInitMs, "SmssInitTime"),
            ("关键服务启动", p.CriticalServicesInitMs, "CriticalServicesInitTime"),
            ("用户配置文件加载", p.UserProfileMs, "UserProfileProcessingTime"),
            ("计算机策略处理", p.MachineProfileMs, "MachineProfileProcessingTime"),
            ("桌面（资源管理器）初始化", p.ExplorerInitMs, "ExplorerInitTime"),
        };
        var parts = raw.Where(r => r.Ms > 0).OrderByDescending(r => r.Ms)
            .Select(r => new BootAttributionPart(r.Name, (int)Math.Round(r.Ms / 1000.0), $"事件 100 的 {r.Field} = {r.Ms} ms"))
            .ToList();
        int total = (int)Math.Round(totalMs / 1000.0);
        int explained = Math.Min(total, (int)Math.Round(raw.Sum(r => Math.Max(r.Ms, 0)) / 1000.0));
        double share = total > 0 ? explained * 1.0 / total : 0;
        string headline = parts.Count == 0
            ? $"开机 {total} 秒，事件未给出分阶段耗时"
            : $"开机 {total} 秒，{parts[0].Name}最长（{parts[0].Seconds} 秒）"
              + (p.PostBootMs > 0 ? $"；桌面出现后还有 {p.PostBootMs / 1000.0:F1} 秒加载 {p.StartupApps} 个启动程序" : "");
        return new BootAttribution(total, explained, total - explained, parts, headline,
            share >= 0.8 ? "高" : share >= 0.5 ? "中" : "低",
            $"{p.Time:yyyy-MM-dd HH:mm} 开机的性能事件（事件 100）分阶段耗时，桌面就绪共 {totalMs} ms");
    }

    /// <summary>优化清单：当前仍值得做的项（已做到的不列）。</summary>
    public IReadOnlyList<ChecklistItem> GetChecklist()
    {
        var list = new List<ChecklistItem>();
        var toDisable = _boost.ListStartupItems().Where(i => i.IsEnabled && i.SafetyHint == "可禁用").ToList();
        if (toDisable.Count > 0)
            list.Add(new ChecklistItem("startup", "禁用常驻自启动项",
                $"{toDisable.Count} 个可禁用：{string.Join("、", toDisable.Select(i => i.Name))}（可撤销）", "一键禁用"));

        var plan = BoostService.ActiveScheme();
        if (plan != null && plan.Value.guid != BoostService.HighPerformanceScheme)
            list.Add(new ChecklistItem("power", "切换到高性能电源计划",
                $"当前电源计划：{(string.IsNullOrEmpty(plan.Value.name) ? plan.Value.guid : plan.Value.name)}（可撤销）", "切换"));

        var visual = _boost.GetVisualEffectsSetting();
        if (visual != BoostService.VisualName(2))
            list.Add(new ChecklistItem("visual", "视觉效果调为最佳性能", $"当前：{visual}（可撤销）", "调整"));

        double cFree = CFreePercent();
        if (cFree >= 0 && cFree < LowCFreePercent)
            list.Add(new ChecklistItem("disk", "清理系统盘", $"C 盘剩余 {cFree:F1}%，低于 15% 会明显变慢", "去清理"));

        if (_boot.GetBootPhases(1).Count == 0)
            list.Add(new ChecklistItem("bootlog", "恢复开机跟踪", "暂无开机耗时记录，恢复后重启一次即可诊断开机", "恢复"));

        var services = new ServiceManagerService().ListAutoServices()
            .Where(s => s.StartType == "auto" && s.IsThirdParty
                && BoostService.Classify(s.Name + " " + s.DisplayName, s.ImagePath ?? "").Hint == "可禁用")
            .ToList();
        if (services.Count > 0)
            list.Add(new ChecklistItem("services", "检查第三方自启动服务",
                $"{services.Count} 个可改为手动或禁用：{string.Join("、", services.Select(s => s.DisplayName ?? s.Name))}", "查看"));
        return list;
    }

    /// <summary>
    /// 恢复开机跟踪：把写开机性能事件的诊断策略服务（DPS）恢复为自动并启动，再开启开机性能日志。
    /// 报告服务原来的启动类型。
    /// </summary>
    public BootRestoreResult RestoreBootTracing()
    {
        int? start;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + TracingService);
            if (key == null)
                return new BootRestoreResult(false, false, "未找到诊断策略服务（DPS），无法恢复开机跟踪", "unknown");
            start = key.GetValue("Start") as int?;
        }
        catch (Exception ex)
        {
            return new BootRestoreResult(false, false, "读取诊断策略服务失败：" + ex.Message, "unknown");
        }
        string original = start switch
        {
            0 => "boot", 1 => "system", 2 => "auto", 3 => "manual", 4 => "disabled", _ => "unknown",
        };

        bool changed = false;
        string? serviceError = null;
        if (start != 2)
        {
            try
            {
                var (ok, err) = ServiceControl.SetStartType(TracingService, true);
                if (ok) { changed = true; ServiceControl.Start(TracingService); }
                else serviceError = err;
            }
            catch (Exception ex) { serviceError = ex.Message; }
        }
        bool logOn = _boot.EnsureLogEnabled();
        bool success = serviceError == null && logOn;
        bool needReboot = changed || _boot.GetBootPhases(1).Count == 0;

        var parts = new List<string>();
        parts.Add(serviceError != null ? $"诊断策略服务恢复失败（{serviceError}）"
            : changed ? $"诊断策略服务已由 {original} 恢复为自动" : "诊断策略服务已是自动");
        parts.Add(logOn ? "开机性能日志已开启" : "开机性能日志开启失败（需管理员）");
        if (success && needReboot) parts.Add("重启一次后即可看到开机耗时");
        var message = string.Join("；", parts);

        if (changed || !success) OperationLogService.Log("开机测量", "恢复开机跟踪：" + message, 0L);
        AppLog.Info("恢复开机跟踪：" + message);
        return new BootRestoreResult(success, needReboot, message, original);
    }

    /// <summary>C 盘剩余百分比，一位小数；读不到为 -1。</summary>
    private double CFreePercent()
    {
        var c = _sys.Get().Disks.FirstOrDefault(d => d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase));
        return c != null && c.UsedGb + c.FreeGb > 0 ? Math.Round(c.FreeGb / (c.UsedGb + c.FreeGb) * 100, 1) : -1;
    }
}
