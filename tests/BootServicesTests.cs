using System.Text.Json;
using Agent.System;
using Xunit;
using static StandinRoot;

public class BootServicesTests
{
    private const string CU = "HKEY_CURRENT_USER", LM = "HKEY_LOCAL_MACHINE";
    private const string Services = @"SYSTEM\CurrentControlSet\Services";

    /// <summary>
    /// This uses the null-forgiving operator. If the variable is unset, Path.Combine receives null
    /// and throws.
    /// </summary>
    private static string Root => Environment.GetEnvironmentVariable("SYSOPT_STANDIN_ROOT")!;

    /// <summary>Event-100 entries of the boot-performance log, oldest first: (start, data).</summary>
    private static void BootEvents(params (string? start, string logged, object data)[] boots)
    {
        // CreateDirectory also returns a folder that already exists, so repeated calls are
        // harmless.
        var dir = Directory.CreateDirectory(Path.Combine(Root, "eventlog")).FullName;
        var lines = boots.Select(b =>
        {
            // The anonymous data object becomes a mutable JSON object so BootStartTime can be
            // added to it.
            var data = JsonSerializer.SerializeToNode(b.data)!.AsObject();
            // A given start is written as a typed filetime object. A null start leaves
            // BootStartTime out of the event.
            if (b.start != null) data["BootStartTime"] = JsonSerializer.SerializeToNode(new { type = "filetime", value = b.start });
            return JsonSerializer.Serialize(new { provider = "Microsoft-Windows-Diagnostics-Performance", id = 100, level = 2, time = b.logged, data });
        }).Prepend(JsonSerializer.Serialize(new { provider = "Microsoft-Windows-Diagnostics-Performance", id = 101, level = 3, time = "2026-12-10T08:02:00Z", data = new { Name = "slow.exe", TotalTime = 9000 } }));
        // WriteAllLines replaces the file, so each call defines the entire log.
        File.WriteAllLines(Path.Combine(dir, "Microsoft-Windows-Diagnostics-Performance%4Operational.jsonl"), lines);
    }

    private static void LastBootUp(string cim)
    {
        var dir = Directory.CreateDirectory(Path.Combine(Root, "wmi", "root", "cimv2")).FullName;
        // LastBootUpTime is a CIM datetime string: date and time digits, microseconds, then the
        // UTC offset in minutes.
        File.WriteAllText(Path.Combine(dir, "Win32_OperatingSystem.json"), JsonSerializer.Serialize(new[] { new { LastBootUpTime = cim } }));
    }

    /// <summary>
    /// Builds a UTC instant and converts it to local time. The expected BootSummary time then holds
    /// in any time zone, as long as the service reports local time.
    /// </summary>
    private static DateTime Utc(int day, int h, int m, int s = 0) => new DateTime(2026, 12, day, h, m, s, DateTimeKind.Utc).ToLocalTime();

    [Fact]
    public void Last_boot_change_and_staleness()
    {
        using var root = new StandinRoot();
        var boot = new BootDurationService();
        // With no event log at all, the summary has no last value and is not stale.
        var none = boot.GetLastBoot();
        Assert.Null(none.LastMs);
        Assert.False(none.IsStale);

        BootEvents(
            ("2026-12-08T08:00:00Z", "2026-12-08T08:02:00Z", new { BootTime = 90000, MainPathBootTime = 40000 }),
            ("2026-12-09T08:00:00Z", "2026-12-09T08:02:00Z", new { BootTime = 90000, MainPathBootTime = 20000 }),
            ("2026-12-10T08:00:00Z", "2026-12-10T08:02:00Z", new { BootTime = 90000, MainPathBootTime = 33000 }));
        // The last boot-up time equals the third boot's start, so that event belongs to the
        // current boot.
        LastBootUp("20261210080000.000000+000");

        // With n = 3, the third boot (33000 ms) is set against (40000 + 20000) / 2 = 30000. That
        // gives a 3000 ms delta, 10.0 percent, and a ready time of its start plus 33 s.
        var last = boot.GetLastBoot(3);
        // Against the mean of the two boots before; not stale: this boot's own record.
        Assert.Equal(new BootSummary(33000, 30000, 3000, 10.0, Utc(10, 8, 0, 33), false, ""), last with { Message = "" });
        Assert.Contains("慢 3.0 秒", last.Message);
        // 33000 − 20000 = 13000, because the default window compares against 20000 ms only.
        Assert.Equal(13000, boot.GetLastBoot().DeltaMs);     // n = 2: the boot before only

        // The machine booted again (07:00 at UTC+1) and that boot has no event yet.
        LastBootUp("20261211070000.000000+060");
        // The +060 offset puts the new boot at 06:00 UTC, later than the newest event's start. The
        // summary is therefore stale but still reports the last recorded 33000 ms.
        var stale = boot.GetLastBoot();
        Assert.True(stale.IsStale);
        Assert.Equal(33000, stale.LastMs);
        Assert.Contains("尚未生成记录", stale.Message);
    }

    private static void Task(string path, string triggers, string exec, bool enabled = true)
    {
        // Task files sit under tasks in the same folder layout as the task path, with backslashes
        // turned into path separators.
        var file = Path.Combine(Root, "tasks", path.Replace('\\', '/'));
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Only the triggers, the Enabled flag and the actions differ between the tasks written
        // here.
        File.WriteAllText(file, $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <Triggers>{triggers}</Triggers>
              <Settings><Enabled>{(enabled ? "true" : "false")}</Enabled></Settings>
              <Actions Context="Author">{exec}</Actions>
            </Task>
            """);
    }

    [Fact]
    public void Post_load_items_classified_by_source_and_third_party()
    {
        using var root = new StandinRoot();
        // Writes one service key. Start 2 is automatic and 3 is demand start. Type 16 and 32 are
        // own-process and shared-process services, and Type 1 is a kernel driver, following the
        // Windows service values.
        void Svc(string name, int start, int type, string image, bool delayed = false)
        {
            Set(LM, Services + "\\" + name, "Start", start.ToString(), "dword");
            Set(LM, Services + "\\" + name, "Type", type.ToString(), "dword");
            Set(LM, Services + "\\" + name, "ImagePath", image, "expand_sz");
            if (delayed) Set(LM, Services + "\\" + name, "DelayedAutostart", "1", "dword");
        }
        // The quoted vendor path is expected to count as third party; the svchost service under
        // %SystemRoot% is not.
        Svc("VendorSvc", 2, 16, @"""C:\Program Files\Vendor\svc.exe""");
        Svc("Dhcp", 2, 32, @"%SystemRoot%\system32\svchost.exe -k LocalServiceNetworkRestricted");
        Svc("VendorUpdate", 2, 16, @"C:\Program Files\Vendor\upd.exe", delayed: true);
        Svc("vdrv", 2, 1, @"System32\drivers\vdrv.sys");                                  // a driver
        Svc("ManualSvc", 3, 16, @"C:\Program Files\Vendor\manual.exe");                  // demand start
        // Of the four tasks, only the enabled logon-triggered and boot-triggered ones are expected
        // in the report.
        Task(@"Vendor\LogonTray", "<LogonTrigger><Enabled>true</Enabled></LogonTrigger>", @"<Exec><Command>C:\Program Files\Vendor\tray.exe</Command></Exec>");
        Task(@"Microsoft\Windows\Sys\AtBoot", "<BootTrigger/>", "<ComHandler><ClassId>{0}</ClassId></ComHandler>");
        Task(@"Vendor\Daily", "<CalendarTrigger/>", @"<Exec><Command>C:\v\daily.exe</Command></Exec>");
        Task(@"Vendor\Off", "<LogonTrigger/>", @"<Exec><Command>C:\v\off.exe</Command></Exec>", enabled: false);
        // The startup folder is found through the User Shell Folders value set below. Only Notes
        // is expected from it: desktop.ini is skipped and Old.lnk is excluded.
        var startup = root.Dir("startup");
        File.WriteAllText(Path.Combine(startup, "Notes.lnk"), "");
        File.WriteAllText(Path.Combine(startup, "desktop.ini"), "");
        File.WriteAllText(Path.Combine(startup, "Old.lnk"), "");                          // disabled in StartupApproved
        Set(CU, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder", "Old.lnk", "030000000000000000000000", "binary");
        Set(CU, @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders", "Startup", startup, "expand_sz");
        // A RunOnce entry is listed under its own source.
        Set(CU, @"Software\Microsoft\Windows\CurrentVersion\RunOnce", "FinishSetup", @"C:\Users\u\AppData\Local\Temp\setup.exe /finish");
        // BootTime, BootPostBootTime and NumStartupApps feed BootMs, PostBootMs and
        // StartupAppCount.
        BootEvents(("2026-12-10T08:00:00Z", "2026-12-10T08:02:00Z", new { BootTime = 95000, MainPathBootTime = 35000, BootPostBootTime = 60000, NumStartupApps = 4 }));

        var report = new BootPostLoadService(new BootDurationService()).Analyze();

        // Seven items remain. The driver, the demand-start service, the calendar and disabled
        // tasks, desktop.ini and Old.lnk are left out. Task names gain a leading backslash, and
        // the shortcut loses its .lnk extension.
        Assert.Equal(new Dictionary<string, (string, bool)>
        {
            ["VendorSvc"] = ("AutoService", true),
            ["Dhcp"] = ("AutoService", false),
            ["VendorUpdate"] = ("DelayedService", true),
            [@"\Vendor\LogonTray"] = ("ScheduledTask", true),
            [@"\Microsoft\Windows\Sys\AtBoot"] = ("ScheduledTask", false),
            ["Notes"] = ("StartupFolder", true),
            ["FinishSetup"] = ("RunOnce", true),
        }, report.Items.ToDictionary(i => i.Name, i => (i.Source, i.ThirdParty)));
        // Five of the seven are third party; only Dhcp and the task under Microsoft\Windows are
        // not.
        Assert.Equal((7, 5, (long?)95000, (long?)60000, 4), (report.Total, report.ThirdPartyCount, report.BootMs, report.PostBootMs, report.StartupAppCount));
        // Items are ordered third party first, so the first five are exactly the third-party ones.
        Assert.True(report.Items.Take(5).All(i => i.ThirdParty));                       // third-party first
        // The automatic, non-delayed vendor service gets the advice to switch to delayed start.
        Assert.Equal("可改为延迟启动", report.Items.Single(i => i.Name == "VendorSvc").Advice);
        // The hint gives the post-boot time in seconds: 60000 ms becomes 60.0.
        Assert.Contains(report.Hints, h => h.Contains("60.0 秒"));
    }
}
