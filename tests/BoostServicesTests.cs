using Agent.System;
using Xunit;

public class BoostServicesTests
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string Schemes = @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes";
    private const string Balanced = "381b4222-f694-41f0-9685-ff5bb260df2e";

    private const string CU = "HKEY_CURRENT_USER", LM = "HKEY_LOCAL_MACHINE";

    /// <summary>A value in the stand-in registry store: a file &lt;name&gt;.&lt;kind&gt; in the key's folder.</summary>
    private static void Set(string hive, string path, string name, string text, string kind = "sz")
    {
        var dir = Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("SYSOPT_STANDIN_ROOT")!,
            "registry", hive, path.Replace('\\', '/'))).FullName;
        File.WriteAllText(Path.Combine(dir, name + "." + kind), text);
    }

    private static string? Get(string hive, string path, string name)
    {
        var dir = Path.Combine(Environment.GetEnvironmentVariable("SYSOPT_STANDIN_ROOT")!, "registry", hive, path.Replace('\\', '/'));
        var file = Directory.Exists(dir) ? Directory.GetFiles(dir, name + ".*").FirstOrDefault() : null;
        return file == null ? null : File.ReadAllText(file).Trim();
    }

    [Fact]
    public void Startup_item_disabled_and_undone()
    {
        using var root = new StandinRoot();
        Set(CU, Run, "Steam", @"""C:\Program Files\Steam\steam.exe"" -silent");
        var boost = new BoostService();

        Assert.True(boost.SetStartupItem("steam", "HKCU Run", false));

        var item = Assert.Single(boost.ListStartupItems());
        Assert.False(item.IsEnabled);
        Assert.Equal("可禁用", item.SafetyHint);
        Assert.StartsWith("03", Get(CU, Approved, "Steam"));
        Assert.NotNull(Get(CU, Run, "Steam"));           // the command is kept
        Assert.Equal("startup", Assert.Single(boost.ListChanges()).Kind);

        Assert.Equal(0, boost.Undo("power"));
        Assert.Equal(1, new BoostService().Undo("startup"));               // the record outlives the instance
        Assert.Null(Get(CU, Approved, "Steam"));
        Assert.True(Assert.Single(boost.ListStartupItems()).IsEnabled);
        Assert.Empty(boost.ListChanges());
    }

    [Fact]
    public void Recommended_set_disables_only_enabled_items_marked_to_disable()
    {
        using var root = new StandinRoot();
        Set(CU, Run, "Steam", @"C:\Program Files\Steam\steam.exe -silent");
        Set(LM, Run, "GoogleUpdate", @"C:\Program Files\Google\Update\GoogleUpdate.exe /c");
        Set(LM, Run, "SecurityHealth", @"%windir%\system32\SecurityHealthSystray.exe");
        Set(CU, Run, "MyTool", @"D:\tools\mytool.exe");
        Set(CU, Run, "Discord", @"C:\Users\u\AppData\Local\Discord\Update.exe");
        const string disabledBefore = "030000000102030405060708";
        Set(CU, Approved, "Discord", disabledBefore, "binary");
        var folder = root.Dir("startup");
        File.WriteAllText(Path.Combine(folder, "Notes.lnk"), "");
        Set(CU, @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders", "Startup", folder);
        var boost = new BoostService();

        var (disabled, errors) = boost.ApplyRecommended();

        Assert.Equal(2, disabled);
        Assert.Empty(errors);
        var items = boost.ListStartupItems().ToDictionary(i => i.Name);
        Assert.Equal(6, items.Count);
        Assert.False(items["Steam"].IsEnabled);
        Assert.False(items["GoogleUpdate"].IsEnabled);
        Assert.True(items["SecurityHealth"].IsEnabled);
        Assert.True(items["MyTool"].IsEnabled);
        Assert.True(items["Notes.lnk"].IsEnabled);
        Assert.Equal("按需", items["Notes.lnk"].SafetyHint);
        Assert.Equal(disabledBefore, Get(CU, Approved, "Discord"));   // already off: untouched
        Assert.Equal(2, boost.ListChanges().Count);
        Assert.Equal(0, boost.ApplyRecommended().disabled);
    }

    private static void Scheme(string guid, string name) =>
        Set(LM, Schemes + "\\" + guid, "FriendlyName", name);

    [Fact]
    public void Power_plan_and_visual_setting_changed_and_undone()
    {
        using var root = new StandinRoot();
        Scheme(Balanced, @"@%SystemRoot%\system32\powrprof.dll,-13,平衡");
        Scheme("8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c", "高性能");
        Set(LM, Schemes, "ActivePowerScheme", Balanced);
        var boost = new BoostService();
        Assert.Equal("平衡", boost.GetActivePowerPlan());
        Assert.Equal("让 Windows 选择（默认）", boost.GetVisualEffectsSetting());

        Assert.True(boost.SetHighPerformancePowerPlan());
        Assert.True(boost.SetBestPerformanceVisual());
        Assert.True(boost.SetBestPerformanceVisual());                      // already best: nothing new recorded

        Assert.Equal("高性能", boost.GetActivePowerPlan());
        Assert.Equal("最佳性能", boost.GetVisualEffectsSetting());
        Assert.Equal(new[] { "visual", "power" }, boost.ListChanges().Select(c => c.Kind));
        Assert.Equal(2, boost.Undo(null));
        Assert.Equal("平衡", boost.GetActivePowerPlan());
        Assert.Null(Get(CU, @"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects", "VisualFXSetting"));
    }

    [Fact]
    public void Power_plan_that_cannot_be_set_leaves_no_change_to_undo()
    {
        using var root = new StandinRoot();
        Scheme(Balanced, "平衡");                                           // no high-performance scheme on this machine
        Set(LM, Schemes, "ActivePowerScheme", Balanced);
        var boost = new BoostService();

        Assert.False(boost.SetHighPerformancePowerPlan());
        Assert.Equal("平衡", boost.GetActivePowerPlan());
        Assert.Empty(boost.ListChanges());
    }

    [Fact]
    public void Diagnosis_names_startup_items_as_primary_cause_of_a_slow_boot()
    {
        using var root = new StandinRoot();
        var log = Path.Combine(root.Dir("eventlog"), "Microsoft-Windows-Diagnostics-Performance%4Operational.jsonl");
        var end = DateTime.UtcNow.AddHours(-1);
        File.WriteAllText(log, $$$"""
            {"provider":"Microsoft-Windows-Diagnostics-Performance","id":100,"level":2,"time":"{{{end:O}}}","data":{"BootStartTime":"{{{end.AddMinutes(-3):O}}}","BootTime":150000,"MainPathBootTime":95000,"BootPostBootTime":55000,"KernelInitTime":4000,"DriverInitTime":6000,"DevicesInitTime":2000,"SmssInitTime":3000,"CriticalServicesInitTime":5000,"UserProfileProcessingTime":25000,"MachineProfileProcessingTime":1000,"ExplorerInitTime":40000,"NumStartupApps":15}}

            """);
        for (int i = 0; i < 14; i++) Set(CU, Run, "Tool" + i, $@"D:\tools\tool{i}.exe");
        Set(CU, Run, "SteamUpdater", @"C:\Program Files\Steam\steam.exe -silent");
        var boost = new BoostService();
        var diag = new BootDiagnosisService(boost, new BootDurationService(), new SystemInfoService());

        var d = diag.Diagnose();

        Assert.Equal(95, d.LastBootSeconds);
        Assert.Equal(15, d.StartupEnabled);
        Assert.Equal(1, d.StartupDisablePending);
        Assert.Equal(14, d.StartupPending);
        Assert.StartsWith("自启动项过多（启用 15 个）", d.PrimaryCause);
        Assert.Contains(d.Issues, i => i.StartsWith("开机偏慢：最近一次 95.0 秒"));
        Assert.Equal("/api/boost/startup/recommended", Assert.Single(d.Solutions).Action);
        Assert.Equal(("桌面（资源管理器）初始化", 40), (d.Attribution!.Parts[0].Name, d.Attribution.Parts[0].Seconds));
        Assert.Equal((95, 86, 9), (d.Attribution.TotalSec, d.Attribution.ExplainedSec, d.Attribution.UnexplainedSec));
        Assert.Contains(diag.GetChecklist(), c => c.Key == "startup" && c.Detail.Contains("SteamUpdater"));
    }

    private const string Services = @"SYSTEM\CurrentControlSet\Services\";

    private static string Task(string command, string args) => $"""
        <?xml version="1.0" encoding="UTF-16"?>
        <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
          <Triggers><LogonTrigger><Enabled>true</Enabled></LogonTrigger></Triggers>
          <Settings><Enabled>true</Enabled></Settings>
          <Actions Context="Author"><Exec><Command>{command}</Command><Arguments>{args}</Arguments></Exec></Actions>
        </Task>
        """;

    [Fact]
    public void Guard_disables_what_revives_a_service_and_undoes_it()
    {
        using var root = new StandinRoot();
        const string image = @"""C:\Program Files\Foo\FooSvc.exe"" -service";
        Set(LM, Services + "FooSvc", "ImagePath", image);
        Set(LM, Services + "FooSvc", "Start", "4", "dword");
        // Reset period 86400 s, two actions: restart after 60 s, then none.
        const string failure = "80510100000000000000000002000000000000000100000060EA00000000000000000000";
        Set(LM, Services + "FooSvc", "FailureActions", failure, "binary");
        Set(CU, Run, "FooHelper", @"C:\Program Files\Foo\FooHelper.exe /tray");
        Set(CU, Run, "Other", @"C:\Other\other.exe");
        var tasks = root.Dir("tasks/Foo");
        File.WriteAllText(Path.Combine(tasks, "Revive"), Task("sc.exe", "config FooSvc start= auto"));
        File.WriteAllText(Path.Combine(root.Dir("tasks"), "Other"), Task(@"C:\Other\other.exe", ""));
        var guard = new RevivalGuardService();

        var scan = guard.Scan("FooSvc", image);
        Assert.Equal(new[] { "task", "run", "recovery" }, scan.Sources.Select(s => s.Kind));
        Assert.Equal(@"C:\Program Files\Foo\FooSvc.exe", scan.Program);

        var g = guard.DisableWithGuard("FooSvc", image);
        Assert.Equal(3, g.Actions.Count);
        Assert.Null(g.Warning);
        Assert.Null(Get(CU, Run, "FooHelper"));
        Assert.NotNull(Get(CU, Run, "Other"));
        Assert.Contains("<Enabled>false</Enabled></Settings>", File.ReadAllText(Path.Combine(tasks, "Revive")));
        Assert.Contains("<Enabled>true</Enabled></Settings>", File.ReadAllText(Path.Combine(root.Path, "tasks", "Other")));
        Assert.Equal(failure.Replace("0100000060EA", "0000000060EA"), Get(LM, Services + "FooSvc", "FailureActions"));
        Assert.Empty(guard.Scan("FooSvc", image).Sources);

        var (ok, message) = new RevivalGuardService().UndoAll();
        Assert.True(ok, message);
        Assert.Equal(@"C:\Program Files\Foo\FooHelper.exe /tray", Get(CU, Run, "FooHelper"));
        Assert.Contains("<Enabled>true</Enabled></Settings>", File.ReadAllText(Path.Combine(tasks, "Revive")));
        Assert.Equal(failure, Get(LM, Services + "FooSvc", "FailureActions"));
        Assert.Equal(3, guard.Scan("FooSvc", image).Sources.Count);
    }
}
