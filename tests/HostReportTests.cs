/*
 * Runs host endpoints and the report mode of Agent.App.Program.Main on machine data written by
 * Machine: a C: disk with the given free space, an operating-system record and boot-performance
 * events. The tests cover reinstall readiness, a local ISO download with a dry-run launch, space
 * snapshots with an orphan cleanup, and the HTML report with its watch, effect and evidence views.
 * They also cover report runs that read the previous report, write alert JSON and CSV history, or
 * are refused once the trial count is used up. Machine rewrites the event log on each call, so a
 * later call replaces the boots of an earlier one.
 */
using System.Text.Json;
using Xunit;

/// <summary>Issue 8: one host test a job: reinstall, space and snapshots, reports, and the report mode's files.</summary>
public class HostReportTests
{
    /// <summary>The C: disk and the memory that WMI reports, and boot-performance events of the given desktop-ready times (oldest first).</summary>
    internal static void Machine(StandinRoot root, double freeGb, params int[] bootMs)
    {
        // The OS record gives 16777216 KB of total memory, 8388608 KB (half of it) free.
        ReinstallServiceTests.Disk(root, freeGb);
        File.WriteAllText(Path.Combine(root.Dir("wmi/root/cimv2"), "Win32_OperatingSystem.json"),
            "[{\"Caption\":\"Microsoft Windows 11 Pro\",\"Version\":\"10.0.22631\",\"TotalVisibleMemorySize\":16777216,\"FreePhysicalMemory\":8388608}]");
        // Boots are placed one day apart from a fixed UTC start, in argument order, so the last
        // argument is the newest boot.
        var end = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
        File.WriteAllLines(Path.Combine(root.Dir("eventlog"), "Microsoft-Windows-Diagnostics-Performance%4Operational.jsonl"),
            bootMs.Select((ms, i) => JsonSerializer.Serialize(new { provider = "Microsoft-Windows-Diagnostics-Performance", id = 100, level = 2,
                time = end.AddDays(i).ToString("O"), data = new { BootTime = ms + 5000, MainPathBootTime = ms } })));
    }

    private static double Num(JsonElement e, string name) => e.GetProperty(name).GetDouble();

    [Fact]
    public async Task Reinstall_readiness_plan_download_from_a_local_source_and_dry_run_launch()
    {
        using var h = new AgentHost();
        Machine(h.Root, 100);
        // With this TPM record the assertions below expect the TPM check to fail.
        File.WriteAllText(Path.Combine(h.Root.Dir("wmi/root/CIMV2/Security/MicrosoftTpm"), "Win32_Tpm.json"), "[{\"SpecVersion\":\"1.2, 2, 3\",\"IsEnabled_InitialValue\":true}]");
        // One MiB of seeded random bytes gives a fixed body to compare with the downloaded ISO.
        var body = new byte[1 << 20];
        new Random(3).NextBytes(body);
        // The body is served locally and the URL is set as the download source; server is disposed
        // when the test ends.
        var (server, url) = ReinstallServiceTests.Serve(body);
        using var _ = server;
        ReinstallServiceTests.Source(url);

        var ready = await h.Get("/api/reinstall/readiness");
        Assert.Equal("Microsoft Windows 11 Pro | 10.0.22631", ready.GetProperty("currentOs").GetString());
        var checks = ready.GetProperty("checks").EnumerateArray().ToDictionary(c => c.GetProperty("name").GetString()!, c => c.GetProperty("status").GetString());
        // With 100 GB free the system disk check passes and the TPM check fails.
        Assert.Equal(("ok", "fail"), (checks["系统盘容量"], checks["TPM"]));
        Assert.Equal("Windows 10", ready.GetProperty("recommendedOs").GetString());
        // The ISO option's URL is the local source followed by the file name.
        Assert.Equal(url + "/Win10_22H2_x64.iso", (await h.Get("/api/reinstall/plan")).GetProperty("options").EnumerateArray()
            .Single(o => o.GetProperty("id").GetString() == "win10-iso").GetProperty("url").GetString());

        var start = await h.Post("/api/reinstall/download/start", new { optionId = "win10-iso" });
        var jobUrl = $"/api/reinstall/job/{start.GetProperty("jobId").GetGuid()}";
        var job = await h.Get(jobUrl);
        // Polls up to 200 times at 50 ms, about 10 s, until finishedAt is set.
        for (var i = 0; i < 200 && job.GetProperty("finishedAt").ValueKind == JsonValueKind.Null; i++, await Task.Delay(50))
            job = await h.Get(jobUrl);
        Assert.Equal(2, job.GetProperty("state").GetInt32()); // Done
        var iso = job.GetProperty("artifactPath").GetString()!;
        // The downloaded file must equal the served bytes exactly.
        Assert.Equal(body, File.ReadAllBytes(iso));
        var plan = await h.Get("/api/reinstall/plan");
        // After the download, the plan points at the file and marks the option as downloaded.
        Assert.Equal((iso, true), (plan.GetProperty("existingIso").GetString(), plan.GetProperty("options").EnumerateArray()
            .Single(o => o.GetProperty("id").GetString() == "win10-iso").GetProperty("downloaded").GetBoolean()));

        // A dry run only returns the setup commands, here for the data-only mode.
        var launch = await h.Post("/api/reinstall/upgrade/launch", new { mode = "dataonly", dryRun = true });
        Assert.Equal((true, iso), (launch.GetProperty("ok").GetBoolean(), launch.GetProperty("iso").GetString()));
        Assert.Contains(launch.GetProperty("commands").EnumerateArray(), c => c.GetString()!.Contains("/auto dataonly"));
        Assert.False(Directory.Exists(Path.Combine(h.Root.Path, "diskimage")));                  // a dry run mounts nothing
        // An unknown mode is refused even in a dry run.
        Assert.False((await h.Post("/api/reinstall/upgrade/launch", new { mode = "format-c", dryRun = true })).GetProperty("ok").GetBoolean());
    }

    /// <summary>
    /// The analysis (analyze/start, analyze/all, a full snapshot) and the run actions on the system drive
    /// do not run here: DiskSpaceService.GetSystemDrive takes the root of Environment.SystemDirectory,
    /// which is "" on Linux, and throws. The quick snapshot reads .NET's own drive list, and the
    /// orphan clean reads %LocalAppData%\Programs and the registry.
    /// </summary>
    [Fact]
    public async Task Space_quick_snapshot_compares_with_the_saved_one_deletes_it_and_run_recycles_an_orphan()
    {
        using var h = new AgentHost();
        // Sizes are in units of 2^30 bytes, rounded to two places, on the first ready fixed drive.
        var disk = DriveInfo.GetDrives().First(d => d.IsReady && d.DriveType == DriveType.Fixed);
        var total = Math.Round(disk.TotalSize / 1073741824d, 2);
        var drive = new { Drive = disk.Name.TrimEnd('\\'), TotalGb = total, UsedGb = 0.0, FreeGb = total, Folders = Array.Empty<object>() };
        // The saved snapshot is two days old and shows the drive fully free, so any use since then
        // shows as a negative delta.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(ReinstallServiceTests.AppDir).FullName, "space-snapshots.json"),
            JsonSerializer.Serialize(new[] { new { Id = "base", At = DateTime.Now.AddDays(-2), Drives = new[] { drive }, CleanableBytes = 0L } }));

        var item = (await h.Post("/api/space/snapshot", new { full = false })).GetProperty("item");
        var now = item.GetProperty("drives")[0];
        Assert.Equal(drive.Drive, now.GetProperty("drive").GetString());
        Assert.Equal(total, Num(now, "totalGb"));
        // Snapshots are listed oldest first: the saved one, then the new one.
        Assert.Equal(new[] { "base", item.GetProperty("id").GetString() },
            (await h.Get("/api/space/snapshots")).GetProperty("items").EnumerateArray().Select(s => s.GetProperty("id").GetString()));
        var cmp = await h.Get("/api/space/compare");
        Assert.Equal(total, Num(cmp, "freeBeforeGb"));
        // The delta is the current free space minus the saved free space, which was the total.
        Assert.Equal(Math.Round(Num(now, "freeGb") - total, 2), Num(cmp, "freeDeltaGb"));
        Assert.Equal(2, Num(cmp, "daysElapsed"), 1);
        // The verdict is action when under 10 GB or under 8 percent is free, and watch otherwise.
        Assert.Equal(Num(now, "freeGb") < 10 || Num(now, "freeGb") / total < 0.08 ? "action" : "watch", cmp.GetProperty("verdict").GetString());
        Assert.Contains(cmp.GetProperty("reasons").EnumerateArray(), r => r.GetString()!.StartsWith("消耗速度约"));

        // Deleting base succeeds once and then finds nothing. With one snapshot left, compare
        // reports need_two_snapshots.
        Assert.True((await h.Send(HttpMethod.Delete, "/api/space/snapshots/base")).body.GetProperty("success").GetBoolean());
        Assert.False((await h.Send(HttpMethod.Delete, "/api/space/snapshots/base")).body.GetProperty("success").GetBoolean());
        Assert.Equal("need_two_snapshots", (await h.Get("/api/space/compare")).GetProperty("error").GetString());

        var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
        var extras = Enumerable.Range(1, 8).Select(i => "Old" + i).ToArray();   // 30 MB each: with OldTool, one more than the 8 shown
        foreach (var name in new[] { "OldTool", "Kept" }.Concat(extras))
            using (var f = File.Create(Path.Combine(Directory.CreateDirectory(Path.Combine(programs, name)).FullName, "app.bin"))) f.SetLength(name.Length == 4 ? 30L << 20 : 31L << 20);
        // Kept has an uninstall entry pointing at its folder, so it is no orphan; the nine other
        // folders are.
        File.WriteAllText(Path.Combine(h.Root.Dir("registry/HKEY_CURRENT_USER/SOFTWARE/Microsoft/Windows/CurrentVersion/Uninstall/Kept"), "InstallLocation.sz"),
            Path.Combine(programs, "Kept"));
        var run = await h.Post("/api/space/run", new { key = "orphan" });
        Assert.True(run.GetProperty("success").GetBoolean(), run.ToString());
        // 31 + 7 × 30 = 241 MiB, about 0.235 in GB of 2^30 bytes, which rounds to 0.24.
        Assert.Equal(0.24, Num(run, "freedGb"));   // the 8 largest: OldTool and 7 of the others
        Assert.False(Directory.Exists(Path.Combine(programs, "OldTool")));
        // Exactly one of the eight extra folders is left.
        Assert.Single(extras, x => Directory.Exists(Path.Combine(programs, x)));
        Assert.True(Directory.Exists(Path.Combine(programs, "Kept")));
    }

    [Fact]
    public async Task Reports_render_the_machine_and_judge_it_from_the_disk_and_boot_events()
    {
        using var h = new AgentHost();
        // 8 GB free, and two boots: 40 s, then 30 s.
        Machine(h.Root, 8, 40000, 30000);

        var r = await h.Client.GetAsync("/api/report/html?machine=PC-07");
        var html = await r.Content.ReadAsStringAsync();
        Assert.Equal("text/html", r.Content.Headers.ContentType?.MediaType);
        // The parsed HTML gives the machine from the query, 8.0 GB free and the newest boot of 30
        // s.
        var snap = Agent.System.HealthWatchService.Parse(html)!;
        Assert.Equal(("PC-07", 8.0, 30.0), (snap.Machine, snap.SystemFreeGb!.Value, snap.BootSeconds!.Value));

        var watch = await h.Get("/api/report/watch");
        // 8 GB free raises an alert with disk_low first; no earlier report exists yet.
        Assert.Equal("alert", watch.GetProperty("level").GetString());
        Assert.Equal("disk_low", watch.GetProperty("reasons")[0].GetProperty("code").GetString());
        Assert.False(watch.GetProperty("hasPrevious").GetBoolean());
        // A report file in the default report folder is enough for the watch to find a previous
        // report.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Agent.App.Reports.HealthReportComposer.DefaultReportDir()).FullName, "before.html"), html);
        Assert.True((await h.Get("/api/report/watch")).GetProperty("hasPrevious").GetBoolean());

        var boot = (await h.Get("/api/report/effect")).GetProperty("lastBoot");
        // lastBoot sets the newest 30 s against the previous 40 s over a two-point series.
        Assert.Equal((30.0, 40.0, 2), (Num(boot, "lastSeconds"), Num(boot, "prevSeconds"), boot.GetProperty("series").GetArrayLength()));
        var ev = await h.Get("/api/report/evidence");
        // Evidence spans both boots: first 40 s, last 30 s, and a delta of first minus last, 10 s.
        Assert.Equal((2.0, 40.0, 30.0, 10.0), (Num(ev, "points"), Num(ev, "firstSeconds"), Num(ev, "lastSeconds"), Num(ev, "deltaSeconds")));
    }

    [Fact]
    public void Report_mode_writes_the_html_the_alert_and_the_history_and_reads_the_previous_report_back()
    {
        using var root = new StandinRoot();
        var (report, alert, hist) = (Path.Combine(root.Path, "out", "report.html"), Path.Combine(root.Path, "out", "alert.json"), Path.Combine(root.Path, "hist"));
        // Both runs use the same arguments, so the second run's previous state is the first run's
        // result.
        string[] args = { "--report-out", report, "--alert-out", alert, "--history-dir", hist };

        // One boot of 40 s.
        Machine(root, 8, 40000);
        Assert.Equal(0, Agent.App.Program.Main(args));
        var first = Agent.System.HealthWatchService.TryLoad(report)!;
        Assert.Equal((8.0, 40.0), (first.SystemFreeGb!.Value, first.BootSeconds!.Value));
        var a1 = JsonDocument.Parse(File.ReadAllText(alert)).RootElement;
        Assert.Equal("disk_low", a1.GetProperty("reasons")[0].GetProperty("code").GetString());
        Assert.Equal(JsonValueKind.Null, a1.GetProperty("previousState").ValueKind);
        Assert.Null(Agent.System.HealthWatchService.LoadPrevious(""));

        // The log now holds 40 s then 60 s. The current boot is 60 s, and boot_slower joins the
        // reasons.
        Machine(root, 8, 40000, 60000);
        Assert.Equal(0, Agent.App.Program.Main(args));
        var a2 = JsonDocument.Parse(File.ReadAllText(alert)).RootElement;
        Assert.Equal(40.0, Num(a2.GetProperty("previousState"), "bootSeconds"));
        Assert.Equal(60.0, Num(a2.GetProperty("currentState"), "bootSeconds"));
        Assert.Contains(a2.GetProperty("reasons").EnumerateArray(), x => x.GetProperty("code").GetString() == "boot_slower");

        // History is one CSV under hist/_history: a header plus one row per run.
        var rows = File.ReadAllLines(Directory.GetFiles(Path.Combine(hist, "_history"), "*.csv").Single());
        Assert.Equal("time,machine,drive,freeGb,totalGb,score", rows[0]);
        Assert.Equal(3, rows.Length);
        // Both rows end with drive C:, 8.00 GB free, 256.00 GB total and the first report's score,
        // so the score is unchanged between the runs.
        Assert.All(rows.Skip(1), x => Assert.EndsWith($",C:,8.00,256.00,{first.Score}", x));
    }

    [Fact]
    public void Report_mode_is_refused_once_the_trial_count_is_used_and_writes_nothing()
    {
        using var root = new StandinRoot();
        Machine(root, 8, 40000);
        // Thirty counted uses for this machine's id use up the trial count.
        for (var i = 0; i < 30; i++) SysOptimizer.Licensing.UsageCounter.Increment(SysOptimizer.Licensing.LicenseRuntime.MachineId);
        var outDir = Path.Combine(root.Path, "out");
        // Main then returns 1 and creates no output folder at all.
        Assert.Equal(1, Agent.App.Program.Main(new[] { "--watch", "--report-out", Path.Combine(outDir, "report.html") }));
        Assert.False(Directory.Exists(outDir));
    }
}
