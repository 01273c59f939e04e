using Agent.System;
using static StandinRoot;
using Xunit;

public class BoostServicesTests
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Schemes = @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes";
    private const string Balanced = "381b4222-f694-41f0-9685-ff5bb260df2e";

    private const string CU = "HKEY_CURRENT_USER", LM = "HKEY_LOCAL_MACHINE";

    /// <summary>
    /// Registers a power scheme by GUID with only a FriendlyName, which is the name
    /// GetActivePowerPlan is expected to return.
    /// </summary>
    private static void Scheme(string guid, string name) =>
        Set(LM, Schemes + "\\" + guid, "FriendlyName", name);

    [Fact]
    public void Power_plan_that_cannot_be_set_leaves_no_change_to_undo()
    {
        using var root = new StandinRoot();
        Scheme(Balanced, "平衡");                                           // no high-performance scheme on this machine
        Set(LM, Schemes, "ActivePowerScheme", Balanced);
        var boost = new BoostService();

        // With only this one scheme present the switch reports false. The active plan must stay as
        // it was, and ListChanges must hold no entry.
        Assert.False(boost.SetHighPerformancePowerPlan());
        Assert.Equal("平衡", boost.GetActivePowerPlan());
        Assert.Empty(boost.ListChanges());
    }

    [Fact]
    public void Diagnosis_names_startup_items_as_primary_cause_of_a_slow_boot()
    {
        using var root = new StandinRoot();
        // The log file name is the channel name with its slash written as %4.
        var log = Path.Combine(root.Dir("eventlog"), "Microsoft-Windows-Diagnostics-Performance%4Operational.jsonl");
        // The boot ends an hour before now, so the event is recent enough to count as the last
        // boot.
        var end = DateTime.UtcNow.AddHours(-1);
        // The $$$ raw string keeps single braces as literal JSON and interpolates only inside
        // triple braces.
        File.WriteAllText(log, $$$"""
            {"provider":"Microsoft-Windows-Diagnostics-Performance","id":100,"level":2,"time":"{{{end:O}}}","data":{"BootStartTime":"{{{end.AddMinutes(-3):O}}}","BootTime":150000,"MainPathBootTime":95000,"BootPostBootTime":55000,"KernelInitTime":4000,"DriverInitTime":6000,"DevicesInitTime":2000,"SmssInitTime":3000,"CriticalServicesInitTime":5000,"UserProfileProcessingTime":25000,"MachineProfileProcessingTime":1000,"ExplorerInitTime":40000,"NumStartupApps":15}}

            """);
        for (int i = 0; i < 14; i++) Set(CU, Run, "Tool" + i, $@"D:\tools\tool{i}.exe");
        Set(CU, Run, "SteamUpdater", @"C:\Program Files\Steam\steam.exe -silent");
        var boost = new BoostService();
        var diag = new BootDiagnosisService(boost, new BootDurationService(), new SystemInfoService());

        var d = diag.Diagnose();

        // LastBootSeconds comes from MainPathBootTime (95000 ms), not from BootTime (150000 ms).
        Assert.Equal(95, d.LastBootSeconds);
        // Fourteen tool entries plus the updater give 15 enabled. The assertions expect the
        // updater alone as pending disable and the 14 tools as pending.
        Assert.Equal(15, d.StartupEnabled);
        Assert.Equal(1, d.StartupDisablePending);
        Assert.Equal(14, d.StartupPending);
        Assert.StartsWith("自启动项过多（启用 15 个）", d.PrimaryCause);
        Assert.Contains(d.Issues, i => i.StartsWith("开机偏慢：最近一次 95.0 秒"));
        Assert.Equal("/api/boost/startup/recommended", Assert.Single(d.Solutions).Action);
        // The 40 s explorer part is expected as the first attribution part.
        Assert.Equal(("桌面（资源管理器）初始化", 40), (d.Attribution!.Parts[0].Name, d.Attribution.Parts[0].Seconds));
        // The parts add up to 86 s: kernel 4, drivers 6, devices 2, session manager 3, critical
        // services 5, user profile 25, machine profile 1 and explorer 40. That leaves 95 − 86 = 9
        // s unexplained.
        Assert.Equal((95, 86, 9), (d.Attribution.TotalSec, d.Attribution.ExplainedSec, d.Attribution.UnexplainedSec));
        // The checklist's startup entry is expected to name the updater entry by its value name.
        Assert.Contains(diag.GetChecklist(), c => c.Key == "startup" && c.Detail.Contains("SteamUpdater"));
    }
}
