/*
 * Builds a read-only report of what starts around logon. It collects items from auto-start
 * services, logon or boot scheduled tasks, startup folders and RunOnce values, marks each as
 * Windows or third-party, and attaches advice per source through Item. Analyze calls the four
 * readers in turn and sorts the items third-party first, then by the source enum's declared order,
 * then by name. It combines the counts with the newest boot's phase times from BootDurationService
 * to build hints and a summary line. Each reader catches and logs its own failures, so one
 * unreadable source only drops its own items.
 */
using System.Xml.Linq;
using Microsoft.Win32;
using Agent.Security;

namespace Agent.System;

/// <summary>
/// 登录后加载审计：开机后谁在跟桌面抢资源。来源见 <see cref="BootPostLoadSource"/>：
/// 自动 / 延迟启动的服务、登录或开机时触发的计划任务、启动文件夹、RunOnce。
/// Run 键里的启动项归 BoostService 管，这里不列。只读。
/// </summary>
public sealed class BootPostLoadService
{
    /// <summary>
    /// Read under HKLM; each subkey is one service or driver.
    /// </summary>
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
    /// <summary>
    /// Opened under both HKLM and HKCU by ReadRunOnce.
    /// </summary>
    private const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";

    private readonly BootDurationService _boot;

    public BootPostLoadService(BootDurationService boot) => _boot = boot;

    public BootPostLoadReport Analyze()
    {
        // Only the newest boot is needed; null when the log is empty or unreadable, which changes
        // the timing text and the first hint.
        var phase = _boot.GetBootPhases(1).FirstOrDefault();
        var items = new List<BootPostLoadItem>();
        items.AddRange(ReadServices());
        items.AddRange(ReadTasks());
        items.AddRange(ReadStartupFolders());
        items.AddRange(ReadRunOnce());
        // OrderByDescending on a bool puts true (third-party) first; Source holds the enum name
        // written by Item, so Enum.Parse sorts by declared enum order rather than alphabetically.
        items = items.OrderByDescending(i => i.ThirdParty)
            .ThenBy(i => Enum.Parse<BootPostLoadSource>(i.Source))
            .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();

        int third = items.Count(i => i.ThirdParty);
        // Matches on the string name because items store Source as text.
        int Third(BootPostLoadSource s) => items.Count(i => i.ThirdParty && i.Source == s.ToString());

        var hints = new List<string>();
        // Post-boot loading of 30 seconds or more gets a hint; e.g. PostBootMs 42500 prints 42.5
        // seconds.
        if (phase is null)
            hints.Add("开机性能日志暂无记录：开启日志并重启一次后，可看到桌面出现后又加载了多久");
        else if (phase.PostBootMs >= 30_000)
            hints.Add($"桌面出现后系统又忙了 {phase.PostBootMs / 1000.0:F1} 秒才空闲，登录后加载的项目是主要原因");
        // The pattern both checks that the count is positive and binds it for the message; delayed
        // services get no hint of their own.
        if (Third(BootPostLoadSource.AutoService) is > 0 and var autoN)
            hints.Add($"{autoN} 个第三方服务随开机自动启动，不需要开机即用的可改为延迟启动");
        if (Third(BootPostLoadSource.ScheduledTask) is > 0 and var taskN)
            hints.Add($"{taskN} 个第三方计划任务在登录或开机时运行，可禁用或加延迟");
        if (Third(BootPostLoadSource.StartupFolder) is > 0 and var folderN)
            hints.Add($"启动文件夹里有 {folderN} 项，每次登录都会运行");
        // Also added when no items were found at all.
        if (third == 0)
            hints.Add("登录后加载的都是 Windows 自带项目，无需处理");

        string timing = phase is null ? "暂无开机耗时记录"
            : $"开机 {phase.BootMs / 1000.0:F1} 秒：桌面就绪 {phase.MainPathMs / 1000.0:F1} 秒，之后后台加载 {phase.PostBootMs / 1000.0:F1} 秒";
        // Without a boot record the phase times stay null while StartupAppCount falls back to 0.
        return new BootPostLoadReport(
            BootMs: phase?.BootMs,
            MainPathMs: phase?.MainPathMs,
            PostBootMs: phase?.PostBootMs,
            StartupAppCount: phase?.StartupApps ?? 0,
            Total: items.Count,
            ThirdPartyCount: third,
            Items: items,
            Summary: $"{timing}；登录后加载 {items.Count} 项，其中第三方 {third} 项",
            Hints: hints);
    }

    private static BootPostLoadItem Item(BootPostLoadSource source, string name, string detail, bool thirdParty)
    {
        // Windows items always get the "keep" advice whatever their source; third-party items get
        // advice by source, and RunOnce falls to the default arm.
        var (advice, reason) = !thirdParty ? ("保留", "Windows 自带组件") : source switch
        {
            BootPostLoadSource.AutoService => ("可改为延迟启动", "第三方服务随开机自动启动，与桌面争抢磁盘和 CPU"),
            BootPostLoadSource.DelayedService => ("保留", "已是延迟启动，桌面出现约 2 分钟后才加载"),
            BootPostLoadSource.ScheduledTask => ("可禁用或加延迟", "登录或开机时触发的第三方计划任务，与桌面同时加载"),
            BootPostLoadSource.StartupFolder => ("按需移除", "启动文件夹里的程序每次登录都会运行"),
            _ => ("保留", "只在下次登录时运行一次（多为安装或更新收尾），运行后自动删除"),
        };
        // Source is stored as the enum name; Analyze parses it back for sorting and counting.
        return new BootPostLoadItem(name, source.ToString(), detail, advice, reason, thirdParty);
    }

    /// <summary>命令或映像路径指向 Windows 目录（与 ServiceManagerService 判系统服务的规则相同）。</summary>
    private static bool IsWindowsPath(string path)
        => path.Contains("%SystemRoot%", StringComparison.OrdinalIgnoreCase)
           || path.Contains("%windir%", StringComparison.OrdinalIgnoreCase)
           || path.Contains(@"\SystemRoot", StringComparison.OrdinalIgnoreCase)
           || path.Contains(@"C:\Windows", StringComparison.OrdinalIgnoreCase)
           || path.TrimStart('"').StartsWith("System32", StringComparison.OrdinalIgnoreCase)
           || path.Contains("Windows Defender", StringComparison.OrdinalIgnoreCase);

    /// <summary>Start=2 的 Win32 服务（Type 含 0x10/0x20，驱动不算）；DelayedAutostart=1 为延迟启动。</summary>
    private static IEnumerable<BootPostLoadItem> ReadServices()
    {
        var list = new List<BootPostLoadItem>();
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(ServicesKey);
            // A missing Services key yields an empty list.
            if (root is null) return list;
            foreach (var name in root.GetSubKeyNames())
            {
                // A subkey that cannot be read is skipped silently so the remaining services still
                // load.
                try
                {
                    using var key = root.OpenSubKey(name);
                    // Start must be a DWORD equal to 2; a missing or non-integer value skips the
                    // service.
                    if (key?.GetValue("Start") is not int start || start != 2) continue;
                    // Masking with 0x30 keeps entries that have either Win32 service bit; entries
                    // with neither bit are skipped.
                    if (key.GetValue("Type") is not int type || (type & 0x30) == 0) continue;
                    // An absent DelayedAutostart counts as not delayed.
                    bool delayed = key.GetValue("DelayedAutostart") is int d && d == 1;
                    var image = key.GetValue("ImagePath")?.ToString() ?? "";
                    var display = key.GetValue("DisplayName")?.ToString();
                    // Display names like "@%SystemRoot%\...dll,-100" are resource references; show the path alone.
                    string detail = string.IsNullOrWhiteSpace(display) || display.StartsWith('@') ? image : $"{display}：{image}";
                    // Third-party needs a non-empty ImagePath outside the Windows directories, so
                    // a service without ImagePath is treated as Windows.
                    list.Add(Item(delayed ? BootPostLoadSource.DelayedService : BootPostLoadSource.AutoService,
                        name, detail, image.Length > 0 && !IsWindowsPath(image)));
                }
                catch { }
            }
        }
        catch (Exception ex) { AppLog.Warn("读取自动启动服务失败：" + ex.Message); }
        return list;
    }

    /// <summary>登录 / 开机时触发、且任务与触发器都未停用的计划任务（schtasks /query /xml ONE）。</summary>
    private static IEnumerable<BootPostLoadItem> ReadTasks()
    {
        var list = new List<BootPostLoadItem>();
        foreach (var (path, task) in SystemToolRunner.EnabledTasks())
        {
            // Keeps logon and boot triggers whose Enabled element is absent or anything other than
            // false; Distinct collapses several triggers of one kind into a single label.
            var triggers = Child(task, "Triggers")?.Elements()
                .Where(t => t.Name.LocalName is "LogonTrigger" or "BootTrigger" && Child(t, "Enabled")?.Value.Trim() != "false")
                .Select(t => t.Name.LocalName == "LogonTrigger" ? "登录时" : "开机时").Distinct().ToList();
            // Tasks without a Triggers element (null) or without such triggers are not listed.
            if (triggers is null || triggers.Count == 0) continue;
            // Child accepts null, so a missing Actions element gives a null exec and an empty
            // command.
            var exec = Child(Child(task, "Actions"), "Exec");
            var command = exec is null ? "" : ((Child(exec, "Command")?.Value.Trim() ?? "") + " " + (Child(exec, "Arguments")?.Value.Trim() ?? "")).Trim();
            // A task counts as Windows if it sits under the \Microsoft\Windows\ folder or its
            // command points into the Windows directory; an empty command in another folder counts
            // as third-party.
            bool windows = path.StartsWith(@"\Microsoft\Windows\", StringComparison.OrdinalIgnoreCase) || (command.Length > 0 && IsWindowsPath(command));
            list.Add(Item(BootPostLoadSource.ScheduledTask, path,
                $"{string.Join("/", triggers)}触发：{(command.Length > 0 ? command : "COM 处理程序")}", !windows));
        }
        return list;

        static XElement? Child(XElement? e, string name) => SystemToolRunner.Child(e, name);
    }

    /// <summary>当前用户与所有用户的启动文件夹（位置取自 User Shell Folders）。</summary>
    private static IEnumerable<BootPostLoadItem> ReadStartupFolders()
    {
        var list = new List<BootPostLoadItem>();
        // StartupApproved 里停用的文件登录时不运行：与 /api/boost/startup 同一份判读。
        var disabled = new BoostService(null).ListStartupItems().Where(i => !i.IsEnabled).Select(i => i.Command).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Per-user folder from the HKCU value Startup, all-users folder from the HKLM value Common
        // Startup.
        foreach (var (hive, value) in new[] { (Registry.CurrentUser, "Startup"), (Registry.LocalMachine, "Common Startup") })
        {
            try
            {
                var dir = BoostService.StartupFolder(hive, value);
                // A missing value or folder skips that hive without a warning.
                if (dir is null || !Directory.Exists(dir)) continue;
                foreach (var f in Directory.EnumerateFiles(dir))
                {
                    // desktop.ini holds folder metadata and is not a launch item.
                    if (Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) || disabled.Contains(f)) continue;
                    // Every startup-folder file counts as third-party, whatever it points to.
                    list.Add(Item(BootPostLoadSource.StartupFolder, Path.GetFileNameWithoutExtension(f), f, true));
                }
            }
            catch (Exception ex) { AppLog.Warn("读取启动文件夹失败：" + ex.Message); }
        }
        return list;
    }

    /// <summary>HKLM 与 HKCU 的 RunOnce 值（下次登录运行一次）。</summary>
    private static IEnumerable<BootPostLoadItem> ReadRunOnce()
    {
        var list = new List<BootPostLoadItem>();
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            try
            {
                using var key = hive.OpenSubKey(RunOnceKey);
                if (key is null) continue;
                // The unnamed default value is skipped.
                foreach (var name in key.GetValueNames().Where(n => n.Length > 0))
                {
                    var cmd = key.GetValue(name)?.ToString() ?? "";
                    // Each hive is read separately; a failure in one is logged and the other is
                    // still read.
                    list.Add(Item(BootPostLoadSource.RunOnce, name, cmd, !IsWindowsPath(cmd)));
                }
            }
            catch (Exception ex) { AppLog.Warn("读取 RunOnce 失败：" + ex.Message); }
        }
        return list;
    }
}
