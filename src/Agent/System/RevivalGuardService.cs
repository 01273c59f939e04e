/*
 * Finds and switches off the things that can restart a disabled Windows service. These are enabled
 * scheduled tasks and Run/RunOnce values whose command points at the service's program or vendor
 * folder or starts it by name, other auto-start services that share that program or folder, and
 * restart or run-program entries in the service's own FailureActions. Scan only reads.
 * DisableWithGuard runs Scan again and handles each source in its own try, so one failure does not
 * stop the rest. Each change that succeeds adds one GuardStep to a JSON store. UndoAll replays
 * that store newest-first and then rewrites it with only the steps it could not restore.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Agent.Security;
using Microsoft.Win32;

namespace Agent.System;

/// <summary>
/// 防复活：服务被禁用后，常有计划任务、Run 启动项、同一程序的其它服务或服务自身的失败恢复动作把它重新拉起。
/// Scan 找出这些来源；DisableWithGuard 逐一停用并把原状记入 %LocalAppData%\SysOptimizer\revival-guard.json；
/// UndoAll 按记录全部还原。
/// </summary>
public sealed class RevivalGuardService
{
    /// <summary>
    /// The path is relative to HKLM, and every service key lookup in this class builds ServicesPath
    /// + "\\" + service name.
    /// </summary>
    private const string ServicesPath = @"SYSTEM\CurrentControlSet\Services";

    /// <summary>
    /// The hive names are short prefixes that SplitLocation maps back: "HKCU" goes to CurrentUser
    /// and anything else to LocalMachine.
    /// </summary>
    private static readonly (string Hive, string Path)[] RunKeys =
    {
        ("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Run"),
        ("HKLM", @"Software\Microsoft\Windows\CurrentVersion\Run"),
        ("HKLM", @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"),
        ("HKCU", @"Software\Microsoft\Windows\CurrentVersion\RunOnce"),
        ("HKLM", @"Software\Microsoft\Windows\CurrentVersion\RunOnce"),
    };

    /// <summary>
    /// The lock is static, so all instances in the process share it. It guards DisableWithGuard's
    /// append and UndoAll's read-and-rewrite of the store so that neither loses the other's steps.
    /// </summary>
    private static readonly object StoreLock = new();

    /// <summary>一步已做的防复活动作及还原所需的原值。</summary>
    private sealed record GuardStep(DateTime At, string Service, string Kind, string Name, string Location,
        string? OldValue, string? ValueKind);

    /// <summary>
    /// The path sits under the current user's local app data, so UndoAll only sees steps recorded
    /// under the same profile.
    /// </summary>
    private readonly string _storePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysOptimizer", "revival-guard.json");

    /// <summary>找出可能让服务 name（程序 imagePath）在禁用后复活的来源。只读。</summary>
    public RevivalScanResult Scan(string name, string? imagePath)
    {
        // Null when imagePath is blank. In that case Matcher matches by service name only and
        // FindSiblingServices returns nothing.
        var program = ProgramOf(imagePath);
        var sources = new List<RevivalSource>();
        // The matcher is built once and shared by the task scan and the Run scan so both use the
        // same rules. The sibling scan and the recovery scan do not use it.
        var match = Matcher(name, program);
        sources.AddRange(FindTasks(match));
        sources.AddRange(FindRunValues(match));
        sources.AddRange(FindSiblingServices(name, program));
        sources.AddRange(FindRecovery(name));
        // GroupBy keeps the order in which kinds first appear. For example, two tasks and one Run
        // value give "发现 3 处…：计划任务 2 个、启动项 1 个".
        var summary = sources.Count == 0
            ? $"未发现会让服务 {name} 复活的来源"
            : $"发现 {sources.Count} 处可能让服务 {name} 复活的来源："
              + string.Join("、", sources.GroupBy(s => s.Kind).Select(g => $"{KindName(g.Key)} {g.Count()} 个"));
        return new RevivalScanResult(name, program, sources, summary);
    }

    /// <summary>
    /// 停用 Scan 找到的每个来源（disableService 时先禁用并停止服务本身），原状逐项记下供 UndoAll 还原。
    /// 系统目录下的服务不做处理。
    /// </summary>
    public RevivalGuardResult DisableWithGuard(string name, string? imagePath, bool disableService = false)
    {
        var program = ProgramOf(imagePath);
        // This also refuses when no program can be parsed from imagePath, not only when the
        // program is under a Windows system path.
        if (program == null || IsWindowsPath(program))
            return new RevivalGuardResult($"服务 {name} 为系统服务，已锁定不做防复活处理", Array.Empty<string>(), null);

        var actions = new List<string>();
        var failures = new List<string>();
        var steps = new List<GuardStep>();

        if (disableService)
        {
            // Start 4 means disabled. ReadStart returns null when the key or the DWORD is missing,
            // and Restore's int.TryParse then leaves the start type untouched on undo.
            var old = ReadStart(name);
            if (old == 4) actions.Add($"服务 {name} 已是禁用状态");
            else
            {
                try
                {
                    var (ok, err) = ServiceControl.SetStartType(name, false);
                    if (!ok) throw new InvalidOperationException(err);
                    ServiceControl.Stop(name);
                    // The "self" step is recorded only after both SetStartType and Stop return
                    // without throwing.
                    steps.Add(Step(name, "self", name, "服务", old?.ToString(), null));
                    actions.Add($"禁用服务 {name}（原启动类型 {old?.ToString() ?? "未知"}）");
                }
                catch (Exception ex) { failures.Add($"禁用服务 {name} 失败：{ex.Message}"); }
            }
        }

        // Sources are rescanned here rather than taken from the caller, so the changes act on what
        // the registry and task list hold at this moment.
        foreach (var src in Scan(name, imagePath).Sources)
        {
            try
            {
                switch (src.Kind)
                {
                    case "task":
                        // A nonzero schtasks exit code counts as a failure, with its output as the
                        // message. No old value is saved because /enable is the whole undo.
                        if (SystemToolRunner.Run("schtasks.exe", new[] { "/change", "/tn", src.Name, "/disable" }, out var output) != 0)
                            throw new InvalidOperationException(output.Trim());
                        steps.Add(Step(name, src.Kind, src.Name, src.Location, null, null));
                        actions.Add($"停用计划任务 {src.Name}");
                        break;
                    case "run":
                    {
                        var (hive, path) = SplitLocation(src.Location);
                        // The key is opened writable. A missing key fails only this source.
                        using var key = hive.OpenSubKey(path, true) ?? throw new InvalidOperationException("无法打开 " + src.Location);
                        var old = key.GetValue(src.Name)?.ToString();
                        // GetValueKind runs before the delete. If the value has vanished, this
                        // throws and no step is recorded; otherwise the kind is saved so Restore
                        // writes back the same registry type.
                        var kind = key.GetValueKind(src.Name);
                        key.DeleteValue(src.Name, throwOnMissingValue: false);
                        steps.Add(Step(name, src.Kind, src.Name, src.Location, old, kind.ToString()));
                        actions.Add($"移除启动项 {src.Name}（{src.Location}）");
                        break;
                    }
                    case "service":
                    {
                        var old = ReadStart(src.Name);
                        var (ok, err) = ServiceControl.SetStartType(src.Name, false);
                        if (!ok) throw new InvalidOperationException(err);
                        ServiceControl.Stop(src.Name);
                        steps.Add(Step(name, src.Kind, src.Name, src.Location, old?.ToString(), null));
                        actions.Add($"禁用同程序服务 {src.Name}");
                        break;
                    }
                    case "recovery":
                    {
                        using var key = Registry.LocalMachine.OpenSubKey(ServicesPath + "\\" + src.Name, true)
                            ?? throw new InvalidOperationException("无法打开服务键 " + src.Name);
                        // If FailureActions is gone or is not binary, this breaks with no step and
                        // no action recorded.
                        if (key.GetValue("FailureActions") is not byte[] old) break;
                        key.SetValue("FailureActions", WithoutRevivingActions(old), RegistryValueKind.Binary);
                        // The original bytes are stored as hex because GuardStep fields are
                        // strings. Restore decodes them with FromHexString.
                        steps.Add(Step(name, src.Kind, src.Name, src.Location, Convert.ToHexString(old), null));
                        actions.Add($"清除服务 {src.Name} 的失败恢复动作（重启后生效）");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                failures.Add($"{KindName(src.Kind)} {src.Name} 处理失败：{ex.Message}");
            }
        }

        // steps.Count counts only successful changes, including the self step. The store and the
        // operation log are written only when something actually changed.
        if (steps.Count > 0)
        {
            try
            {
                lock (StoreLock)
                {
                    // This is a read, append and rewrite under the lock. ReadStore yields an empty
                    // list for an unreadable file, so that file is then replaced by just these
                    // steps.
                    var all = ReadStore();
                    all.AddRange(steps);
                    AtomicFile.WriteAllText(_storePath, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("防复活记录写入失败", ex);
                // The registry, task and service changes stay in effect; only the undo record is
                // lost.
                failures.Add("防复活记录写入失败，以上改动无法一键撤销：" + ex.Message);
            }
            OperationLogService.Log("服务", $"防复活 {name}：" + string.Join("；", actions));
        }

        var message = steps.Count > 0
            ? $"已为服务 {name} 设置防复活（{steps.Count} 项）"
            : $"未发现会让服务 {name} 复活的来源";
        return new RevivalGuardResult(message, actions, failures.Count > 0 ? string.Join("；", failures) : null);
    }

    /// <summary>按记录从最新往回还原全部防复活动作；还原失败的留在记录里。</summary>
    public (bool Ok, string Message) UndoAll()
    {
        // The whole undo runs under the lock so a concurrent DisableWithGuard cannot append
        // between the read and the rewrite.
        lock (StoreLock)
        {
            var all = ReadStore();
            if (all.Count == 0) return (true, "没有需要撤销的防复活记录");
            var failed = new List<GuardStep>();
            var errors = new List<string>();
            // 记录按做的先后追加，倒序还原。
            foreach (var step in Enumerable.Reverse(all).ToList())
            {
                try { Restore(step); }
                catch (Exception ex)
                {
                    failed.Add(step);
                    errors.Add($"{KindName(step.Kind)} {step.Name}：{ex.Message}");
                }
            }
            // Failures were collected newest-first. Reversing them puts the store back in append
            // order for the next UndoAll.
            failed.Reverse();
            try
            {
                // The store is written even when empty, which clears it. If this write fails, the
                // restored steps remain in the store and a later UndoAll repeats them.
                AtomicFile.WriteAllText(_storePath, JsonSerializer.Serialize(failed, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) { AppLog.Error("防复活记录写入失败", ex); }
            // For example, 5 records with 2 failures give restored = 3 and the message "已撤销 3 项，2
            // 项失败：…".
            int restored = all.Count - failed.Count;
            OperationLogService.Log("服务", $"撤销防复活 {restored} 项" + (failed.Count > 0 ? $"，{failed.Count} 项失败" : ""));
            return failed.Count == 0
                ? (true, $"已撤销防复活 {restored} 项")
                : (false, $"已撤销 {restored} 项，{failed.Count} 项失败：" + string.Join("；", errors));
        }
    }

    private static void Restore(GuardStep step)
    {
        // A kind not listed here falls through without throwing, so it counts as restored and is
        // dropped from the store.
        switch (step.Kind)
        {
            case "task":
                if (SystemToolRunner.Run("schtasks.exe", new[] { "/change", "/tn", step.Name, "/enable" }, out var output) != 0)
                    throw new InvalidOperationException(output.Trim());
                break;
            case "run":
            {
                var (hive, path) = SplitLocation(step.Location);
                // CreateSubKey recreates a Run key that has disappeared since. A null OldValue
                // writes an empty string, and an unparseable ValueKind falls back to String.
                using var key = hive.CreateSubKey(path, true) ?? throw new InvalidOperationException("无法打开 " + step.Location);
                key.SetValue(step.Name, step.OldValue ?? "",
                    Enum.TryParse<RegistryValueKind>(step.ValueKind, out var kind) ? kind : RegistryValueKind.String);
                break;
            }
            case "self":
            case "service":
                // Automatic start ("2") goes back through ServiceControl and the service is
                // started again. Other numbers are written straight to Start. A null or
                // non-numeric OldValue leaves the service as it is without error.
                if (step.OldValue == "2")
                {
                    var (ok, err) = ServiceControl.SetStartType(step.Name, true);
                    if (!ok) throw new InvalidOperationException(err);
                    ServiceControl.Start(step.Name);
                }
                else if (int.TryParse(step.OldValue, out var start))
                {
                    // 手动(3)等 SCM 接口不改的启动类型，直接写回服务键。
                    using var key = Registry.LocalMachine.OpenSubKey(ServicesPath + "\\" + step.Name, true)
                        ?? throw new InvalidOperationException("无法打开服务键 " + step.Name);
                    key.SetValue("Start", start, RegistryValueKind.DWord);
                }
                break;
            case "recovery":
            {
                using var key = Registry.LocalMachine.OpenSubKey(ServicesPath + "\\" + step.Name, true)
                    ?? throw new InvalidOperationException("无法打开服务键 " + step.Name);
                // This writes back the exact original bytes; a null OldValue yields an empty
                // binary value.
                key.SetValue("FailureActions", Convert.FromHexString(step.OldValue ?? ""), RegistryValueKind.Binary);
                break;
            }
        }
    }

    // ───────── 查找来源 ─────────

    /// <summary>
    /// 命令是否会拉起该服务：含服务程序路径、含服务程序所在的厂商目录，或用 sc / net / PowerShell 按名启动或改回启动类型。
    /// 系统目录下的程序（如 svchost）只按名匹配。
    /// </summary>
    private static Func<string, bool> Matcher(string name, string? program)
    {
        // System-path programs are dropped so that a shared host such as svchost does not match
        // every command that mentions it.
        var own = program != null && !IsWindowsPath(program) ? program : null;
        var folder = VendorFolder(own);
        // This matches sc/sc.exe start|config (optionally with a \\server argument), net start,
        // Start-Service or Set-Service, an optional -Name, an optional quote, then exactly the
        // name followed by a quote, whitespace or the end. With name Foo, "sc.exe config Foo
        // start= auto" matches but "net start FooBar" does not.
        var byName = new Regex(
            @"\b(?:sc(?:\.exe)?\s+(?:\\\\\S+\s+)?(?:start|config)|net(?:\.exe)?\s+start|Start-Service|Set-Service)\s+(?:-Name\s+)?[""']?"
            + Regex.Escape(name) + @"[""']?(?:\s|$)", RegexOptions.IgnoreCase);
        // The trailing backslash stops prefix hits on sibling folders. C:\Program Files\Vendor
        // matches "C:\Program Files\Vendor\x.exe" but not "C:\Program Files\VendorX\x.exe".
        return cmd => (own != null && cmd.Contains(own, StringComparison.OrdinalIgnoreCase))
            || (folder != null && cmd.Contains(folder + "\\", StringComparison.OrdinalIgnoreCase))
            || byName.IsMatch(cmd);
    }

    /// <summary>启用中的计划任务里，执行命令会拉起该服务的（schtasks /query /xml ONE）。</summary>
    private static IEnumerable<RevivalSource> FindTasks(Func<string, bool> match)
    {
        var list = new List<RevivalSource>();
        foreach (var (path, task) in SystemToolRunner.EnabledTasks())
        {
            // Only Exec actions are checked. Comparing LocalName ignores the task XML namespace.
            foreach (var exec in SystemToolRunner.Child(task, "Actions")?.Elements().Where(e => e.Name.LocalName == "Exec") ?? Enumerable.Empty<XElement>())
            {
                var cmd = ((SystemToolRunner.Child(exec, "Command")?.Value.Trim() ?? "") + " " + (SystemToolRunner.Child(exec, "Arguments")?.Value.Trim() ?? "")).Trim();
                // The command is expanded before matching because task commands may hold variables
                // such as %ProgramFiles%, while ProgramOf has already expanded the service path.
                if (!match(Environment.ExpandEnvironmentVariables(cmd))) continue;
                list.Add(new RevivalSource("task", path, "计划任务", cmd));
                // Only one source is recorded per task, even if several of its actions match.
                break;
            }
        }
        return list;
    }

    private static IEnumerable<RevivalSource> FindRunValues(Func<string, bool> match)
    {
        var list = new List<RevivalSource>();
        foreach (var (hiveName, path) in RunKeys)
        {
            try
            {
                // The same string is stored as the step's Location and parsed back by
                // SplitLocation on undo.
                var location = hiveName + "\\" + path;
                using var key = SplitLocation(location).hive.OpenSubKey(path);
                if (key == null) continue;
                foreach (var v in key.GetValueNames())
                {
                    var cmd = key.GetValue(v)?.ToString() ?? "";
                    // An empty value name is the key's default value, which is skipped.
                    if (!string.IsNullOrEmpty(v) && match(cmd)) list.Add(new RevivalSource("run", v, location, cmd));
                }
            }
            catch (Exception ex) { AppLog.Warn($"读取 {hiveName}\\{path} 失败：" + ex.Message); }
        }
        return list;
    }

    /// <summary>自动启动、程序与该服务相同或同在厂商目录下的其它服务。</summary>
    private static IEnumerable<RevivalSource> FindSiblingServices(string name, string? program)
    {
        var list = new List<RevivalSource>();
        // This uses the same gate as DisableWithGuard, so a system-hosted service gets no sibling
        // matches.
        if (program == null || IsWindowsPath(program)) return list;
        var folder = VendorFolder(program);
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(ServicesPath);
            if (root == null) return list;
            foreach (var other in root.GetSubKeyNames())
            {
                if (other.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
                using var key = root.OpenSubKey(other);
                // Only services whose Start DWORD is 2 (automatic) count.
                if (key?.GetValue("Start") is not int start || start != 2) continue;
                var otherProgram = ProgramOf(key.GetValue("ImagePath")?.ToString());
                if (otherProgram == null) continue;
                // The Location "服务" is display text only; Restore does not read it for service
                // steps.
                if (otherProgram.Equals(program, StringComparison.OrdinalIgnoreCase)
                    || (folder != null && otherProgram.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase)))
                    list.Add(new RevivalSource("service", other, "服务", otherProgram));
            }
        }
        catch (Exception ex) { AppLog.Warn("读取服务列表失败：" + ex.Message); }
        return list;
    }

    /// <summary>服务的失败恢复动作里有「重新启动服务」或「运行程序」的。</summary>
    private static IEnumerable<RevivalSource> FindRecovery(string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(ServicesPath + "\\" + name);
            if (key?.GetValue("FailureActions") is not byte[] b) return Array.Empty<RevivalSource>();
            // Distinct collapses repeated action types, giving at most two labels. FailureCommand
            // is read only to build the run-program label.
            var kinds = RevivingActions(b).Distinct().Select(t => t == 1
                ? "失败后重新启动服务"
                : "失败后运行程序 " + (key.GetValue("FailureCommand")?.ToString() ?? "")).ToList();
            // This yields at most one recovery source per service, and it covers all of that
            // service's reviving actions.
            return kinds.Count == 0 ? Array.Empty<RevivalSource>()
                : new[] { new RevivalSource("recovery", name, "失败恢复动作", string.Join("；", kinds)) };
        }
        catch (Exception ex)
        {
            AppLog.Warn("读取服务恢复动作失败：" + ex.Message);
            return Array.Empty<RevivalSource>();
        }
    }

    /// <summary>
    /// FailureActions 为 SERVICE_FAILURE_ACTIONS 的注册表形式：5 个 DWORD（重置周期、两个占位、动作数、占位），
    /// 其后每个动作 2 个 DWORD（类型、延迟）。类型 1 = 重启服务，3 = 运行程序。
    /// </summary>
    private static IEnumerable<int> RevivingActions(byte[] b) => RevivingActionOffsets(b).Select(o => BitConverter.ToInt32(b, o));

    /// <summary>类型为 1 或 3 的动作，其类型 DWORD 的偏移。</summary>
    private static IEnumerable<int> RevivingActionOffsets(byte[] b)
    {
        // The action count is the DWORD at offset 12, and buffers under 20 bytes yield nothing.
        // The loop also stops when a type DWORD would run past the buffer. A 36-byte buffer with
        // count 2 reads types at offsets 20 and 28.
        int n = b.Length >= 20 ? BitConverter.ToInt32(b, 12) : 0;
        for (int i = 0; i < n && 20 + i * 8 + 4 <= b.Length; i++)
            if (BitConverter.ToInt32(b, 20 + i * 8) is 1 or 3) yield return 20 + i * 8;
    }

    /// <summary>把重启服务与运行程序两类动作改为「无操作」（0），其余字节不变。</summary>
    private static byte[] WithoutRevivingActions(byte[] old)
    {
        // The buffer is cloned so the caller's original bytes stay intact for the hex record.
        var b = (byte[])old.Clone();
        // Only each action's type DWORD becomes 0; the delays and the header are kept.
        foreach (var o in RevivingActionOffsets(old)) BitConverter.GetBytes(0).CopyTo(b, o);
        return b;
    }

    // ───────── 小工具 ─────────

    /// <summary>ImagePath 中的程序路径：带引号取引号内，否则取到 .exe 为止（展开环境变量）。</summary>
    private static string? ProgramOf(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath)) return null;
        // Expanding first turns %SystemRoot% into a real path, which IsWindowsPath then recognises
        // through \Windows\.
        var s = Environment.ExpandEnvironmentVariables(imagePath.Trim());
        if (s.StartsWith('"'))
        {
            int end = s.IndexOf('"', 1);
            // "\"C:\\Program Files\\Vendor\\svc.exe\" -k x" gives C:\Program Files\Vendor\svc.exe.
            // An unclosed or empty quote returns the string stripped of outer quotes.
            return end > 1 ? s[1..end] : s.Trim('"');
        }
        int exe = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // "C:\\Vendor\\svc.exe /run" gives C:\Vendor\svc.exe. Without ".exe" the first
        // space-separated token is taken, such as a driver's .sys path.
        return exe > 0 ? s[..(exe + 4)] : s.Split(' ')[0];
    }

    /// <summary>程序所在的厂商目录（至少两级，如 C:\Program Files\Vendor）；公共目录不算。</summary>
    private static string? VendorFolder(string? program)
    {
        if (program == null) return null;
        int cut = program.LastIndexOf('\\');
        if (cut <= 0) return null;
        var folder = program[..cut];
        // C:\Program Files\Vendor\svc.exe gives C:\Program Files\Vendor, which has two backslashes
        // and is kept. C:\Vendor\svc.exe gives C:\Vendor, which has one and is rejected. A folder
        // ending in \Common Files is also rejected.
        if (folder.Count(ch => ch == '\\') < 2 || folder.EndsWith(@"\Common Files", StringComparison.OrdinalIgnoreCase)) return null;
        return folder;
    }

    /// <summary>
    /// This is a case-insensitive substring test. It covers expanded \Windows\ paths, unexpanded
    /// %SystemRoot%, the \SystemRoot prefix drivers use, and relative System32 paths.
    /// </summary>
    private static bool IsWindowsPath(string path) =>
        path.Contains(@"\Windows\", StringComparison.OrdinalIgnoreCase)
        || path.Contains("%SystemRoot%", StringComparison.OrdinalIgnoreCase)
        || path.Contains(@"\SystemRoot", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("System32", StringComparison.OrdinalIgnoreCase);

    private static int? ReadStart(string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(ServicesPath + "\\" + name);
            // The result is null when the key is missing or Start is not a DWORD.
            return key?.GetValue("Start") as int?;
        }
        catch { return null; }
    }

    private static (RegistryKey hive, string path) SplitLocation(string location)
    {
        // Every location passed here is built with a backslash after the hive prefix.
        int cut = location.IndexOf('\\');
        // Only "HKCU" maps to CurrentUser; every other prefix goes to LocalMachine.
        var hive = location[..cut] == "HKCU" ? Registry.CurrentUser : Registry.LocalMachine;
        return (hive, location[(cut + 1)..]);
    }

    /// <summary>
    /// Timestamps are recorded in local time.
    /// </summary>
    private static GuardStep Step(string service, string kind, string name, string location, string? old, string? valueKind) =>
        new(DateTime.Now, service, kind, name, location, old, valueKind);

    /// <summary>
    /// The fallback covers the "self" kind.
    /// </summary>
    private static string KindName(string kind) => kind switch
    {
        "task" => "计划任务",
        "run" => "启动项",
        "service" => "服务",
        "recovery" => "恢复动作",
        _ => "服务本身",
    };

    /// <summary>
    /// A missing file or unreadable JSON both yield an empty list; only the second logs a warning.
    /// </summary>
    private List<GuardStep> ReadStore()
    {
        try
        {
            if (!File.Exists(_storePath)) return new List<GuardStep>();
            return JsonSerializer.Deserialize<List<GuardStep>>(File.ReadAllText(_storePath)) ?? new List<GuardStep>();
        }
        catch (Exception ex)
        {
            AppLog.Warn("读取防复活记录失败：" + ex.Message);
            return new List<GuardStep>();
        }
    }
}
