/*
 * Drives the agent's HTTP API end to end through AgentHost, one test per area. The areas are
 * licence state and import, security logs and autostart, feedback, the fleet summary, cleanup and
 * one-click clean jobs with rollback, folder backup, app caches and installer packages. Each test
 * places files or registry value files under the host's root or in the temp and local application
 * data folders, calls endpoints through Get, Post, Send or RunJob, and reads the JSON answers with
 * the J helpers. State that outlives a test in the process, such as environment variables and the
 * feedback store, is cleared or restored by the tests themselves.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

/// <summary>One short test a job through the host Program builds (AgentHost), each on its own stand-in root.</summary>
public class HostCleanupTests
{
    /// <summary>
    /// Creates any missing parent folders and a zero-filled file of exactly the given size. It
    /// returns the path so callers can check the file later.
    /// </summary>
    private static string Write(string path, int bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]); return path;
    }

    /// <summary>
    /// Casting to JsonElement? makes FirstOrDefault yield null when nothing matches, instead of a
    /// default element. Callers then use ! and .Value, which throws if the item is missing.
    /// GetProperty throws on any element that lacks prop.
    /// </summary>
    private static JsonElement? Find(JsonElement list, string prop, string value)
        => list.EnumerateArray().Cast<JsonElement?>().FirstOrDefault(e => e!.Value.GetProperty(prop).GetString() == value);

    [Fact]
    public async Task Licence_state_status_and_import_refused_without_a_key()
    {
        using var h = new AgentHost();
        // Registry values are files named after the value, with a type extension (.sz for
        // strings), inside one folder per key.
        var cur = h.Root.Dir("registry/HKEY_LOCAL_MACHINE/SOFTWARE/Microsoft/Windows NT/CurrentVersion");
        foreach (var (n, v) in new[] { ("ProductName", "Windows 10 Pro"), ("EditionID", "Professional"), ("CurrentBuildNumber", "22631") })
            File.WriteAllText(Path.Combine(cur, n + ".sz"), v);
        // There are two licensing records; the expected channel and key tail come from the second
        // one.
        File.WriteAllText(Path.Combine(h.Root.Dir("wmi/root/cimv2"), "SoftwareLicensingProduct.json"),
            """[{"ApplicationId": "0ff1ce15-a989-479d-af46-f275c6370663", "LicenseStatus": 1, "ProductKeyChannel": "OEM:DM", "PartialProductKey": "OFFIC"},"""
            + """{"ApplicationId": "55c92734-d682-4d71-983e-d6ec3f16059f", "LicenseIsAddon": false, "LicenseStatus": 1, "GracePeriodRemaining": 0, "PartialProductKey": "3V66T", "ProductKeyChannel": "Retail"}]""");

        // A fresh host starts in the trial state with days left.
        var state = await h.Get("/api/license/state");
        Assert.Equal("Trial", state.S("state"));
        Assert.True(state.I("l2TrialDaysLeft") > 0);
        // Toggling a nonexistent Run entry still counts as one metered write, so quotaLeft drops
        // to 29.
        await h.Send(HttpMethod.Post, "/api/boost/startup/toggle", new { name = "none", source = "HKCU Run", enabled = false });   // a metered write
        state = await h.Get("/api/license/state");
        Assert.Equal(29, state.I("quotaLeft"));
        Assert.Contains("全功能剩余 29 次", state.S("message"));

        var status = await h.Get("/api/license/status");
        // The expected product name differs from the stored ProductName, so the status does not
        // copy that value straight through. The edition label follows EditionID.
        Assert.Equal("Windows 11 Pro", status.S("productName"));
        Assert.Equal("专业版", status.S("editionLabel"));
        Assert.Equal("retail", status.S("channel"));
        Assert.True(status.B("activated"));
        Assert.Equal("*****-3V66T", status.S("keyTail"));

        // The text has a payload line and a signature line. With no public key configured, the
        // import is refused as INVALID and the state stays Trial.
        var import = await h.Post("/api/license/import", new { text = "payload=SYSO2|X|20260101|20991231|PRO|ENTERPRISE|0|S1|x\nsig=AAAA" });
        Assert.False(import.B("ok"));
        Assert.Equal("INVALID", import.S("code"));
        Assert.StartsWith("公钥未配置", import.S("message"));
        Assert.Equal("Trial", import.S("state"));
    }

    [Fact]
    public async Task Security_logs_after_a_cleanup_and_autostart_toggle()
    {
        using var h = new AgentHost();
        // Clearing first makes the cleanup below the only log entry, which Single relies on.
        Assert.True((await h.Post("/api/security/logs/clear")).B("cleared"));
        Write(Path.Combine(Path.GetTempPath(), "old.tmp"), 4096);
        // With recycleToBin the file goes to the recycle bin, and the log detail is expected to
        // say so.
        var run = await h.Post("/api/cleanup/run", new { includeRecycleBin = false, recycleToBin = true });
        Assert.Equal(4096, run.L("freedBytes"));
        var entry = (await h.Get("/api/security/logs")).EnumerateArray().Single();
        Assert.Equal("清理", entry.S("kind"));
        Assert.Equal(4096, entry.L("sizeBytes"));
        Assert.Contains("移入回收站", entry.S("detail"));

        var value = Path.Combine(h.Root.Path, "registry/HKEY_CURRENT_USER/Software/Microsoft/Windows/CurrentVersion/Run/SysOptimizerAgent.sz");
        Assert.False((await h.Get("/api/security/autostart")).B("enabled"));
        Assert.True((await h.Post("/api/security/autostart/toggle")).B("enabled"));
        // The stored command is expected to end with a closing quote followed by --tray.
        Assert.EndsWith("\" --tray", File.ReadAllText(value).Trim());
        Assert.True((await h.Get("/api/security/autostart")).B("enabled"));
        Assert.False((await h.Post("/api/security/autostart/toggle")).B("enabled"));
        // Switching off deletes the value file rather than emptying it.
        Assert.False(File.Exists(value));
    }

    [Fact]
    public async Task Feedback_config_submit_report_export_upload_clear()
    {
        using var h = new AgentHost();
        // Binding to port 0 lets the system pick a free port. Stopping the listener leaves that
        // port closed, so the later upload has nothing to connect to.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start(); var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();   // a closed port on this machine
        await h.Post("/api/feedback/config", new { enabled = true, endpoint = $" http://127.0.0.1:{port}/feedback " });
        // Clearing before submitting keeps the count at exactly 1, even if the store already held
        // feedback.
        await h.Post("/api/feedback/clear");
        // Rating 9 is clamped to 5, and the blank category becomes the default name. The path in
        // the text is replaced by a placeholder in the report.
        var sent = await h.Post("/api/feedback/submit", new { category = " ", rating = 9, text = "见 C:\\Users\\bob\\x.txt" });
        Assert.Equal(5, sent.I("rating"));
        var status = await h.Get("/api/feedback/status");
        Assert.True(status.B("configured"));
        Assert.Equal(1, status.I("count"));
        Assert.NotEqual(JsonValueKind.Null, status.GetProperty("lastSubmitted").ValueKind);

        var fb = (await h.Get("/api/feedback/report")).GetProperty("feedbacks").EnumerateArray().Single();
        Assert.Equal("其他", fb.S("name"));
        Assert.Equal("见 <路径>", fb.S("message"));
        var pkg = await h.Get("/api/feedback/export");
        Assert.Equal("sysoptimizer-feedback/1", pkg.S("schema"));
        // The export carries the full install id; the status shows only its prefix.
        Assert.StartsWith(status.S("installIdShort")!, pkg.S("installId"));

        // Posting to the closed port fails, and the answer reports the failure instead of raising
        // an error.
        var up = await h.Post("/api/feedback/upload");
        Assert.False(up.B("ok"));
        Assert.StartsWith("上报失败", up.S("message"));
        Assert.True((await h.Post("/api/feedback/clear")).B("cleared"));
        Assert.Equal(0, (await h.Get("/api/feedback/status")).I("count"));
        await h.Post("/api/feedback/config", new { enabled = true, endpoint = "" });   // the store's paths are kept for the process
    }

    [Fact]
    public async Task Fleet_summary_from_SYSOPT_FLEET_DIR_and_without()
    {
        using var h = new AgentHost();
        // The variable is process-wide, so its value is saved here and restored in finally.
        var saved = Environment.GetEnvironmentVariable("SYSOPT_FLEET_DIR");
        try
        {
            Environment.SetEnvironmentVariable("SYSOPT_FLEET_DIR", null);
            var none = await h.Get("/api/fleet/summary");
            Assert.False(none.B("available"));
            // Without the variable, the summary falls back to fleet/fleet-summary.json beside the
            // binaries and reports it unavailable.
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "fleet", "fleet-summary.json"), none.S("path"));

            // The report mode for two machines into one folder, then tools/fleet-report.py into another.
            var (reports, dir) = (h.Root.Dir("reports"), h.Root.Dir("fleet"));
            foreach (var (m, free) in new[] { ("PC-01", 8.0), ("PC-02", 50.0) })
            {
                // The disk data is rewritten before each report run, so the two reports differ in
                // free space and machine name. Main returns 0 on success.
                HostReportTests.Machine(h.Root, free);
                Assert.Equal(0, Agent.App.Program.Main(new[] { "--report-out", Path.Combine(reports, $"HealthReport-{m}.html"), "--machine-name", m }));
            }
            // Needs python3 on the PATH. The script reads the report folder and writes its summary
            // into the fleet folder.
            using (var py = System.Diagnostics.Process.Start("python3", new[] { Path.Combine(StandinRoot.RepoRoot, "tools", "fleet-report.py"), reports, dir }))
            {
                py.WaitForExit();
                Assert.Equal(0, py.ExitCode);
            }
            Environment.SetEnvironmentVariable("SYSOPT_FLEET_DIR", dir);
            // Each machine has one report, so its free GB appears both in drives and in a single
            // history point.
            var machines = (await h.Get("/api/fleet/summary")).GetProperty("machines").EnumerateArray()
                .Select(m => (m.S("machine"), m.GetProperty("drives")[0].GetProperty("freeGb").GetDouble(),
                              m.GetProperty("history").EnumerateArray().Single().GetProperty("freeGb").GetDouble())).ToArray();
            Assert.Equal(new[] { ("PC-01", 8.0, 8.0), ("PC-02", 50.0, 50.0) }, machines);
        }
        finally { Environment.SetEnvironmentVariable("SYSOPT_FLEET_DIR", saved); }
    }

    [Fact]
    public async Task Cleanup_scan_job_then_run_job_to_the_recycle_bin()
    {
        using var h = new AgentHost();
        var temp = Path.GetTempPath();
        // The two files, 3000 + 5000 bytes with one in a subfolder, make the 8000 the scan
        // reports.
        Write(Path.Combine(temp, "a.tmp"), 3000);
        Write(Path.Combine(temp, "sub", "b.log"), 5000);

        var scan = (await h.RunJob("/api/cleanup/scan/start")).GetProperty("scan");
        Assert.Equal(8000, Find(scan.GetProperty("items"), "label", "用户临时文件")!.Value.L("sizeBytes"));

        var clean = (await h.RunJob("/api/cleanup/run/start", new { includeRecycleBin = false, recycleToBin = true })).GetProperty("clean");
        Assert.Equal(8000, clean.L("freedBytes"));
        // After the run the temp folder is empty and the bin holds two $R entries.
        Assert.Empty(Directory.EnumerateFileSystemEntries(temp));
        Assert.Equal(2, Directory.GetFileSystemEntries(Path.Combine(h.Root.Path, "$Recycle.Bin"), "$R*").Length);

        // Within the scan's 60 s: the bin is measured afresh, with what this clean recycles, and emptied.
        Write(Path.Combine(temp, "c.tmp"), 1000);
        // recycleBinBytes is 9000: the 8000 recycled by the first run plus the 1000-byte file this
        // run recycles before emptying the bin.
        clean = (await h.RunJob("/api/cleanup/run/start", new { includeRecycleBin = true, recycleToBin = true })).GetProperty("clean");
        Assert.Equal(9000, clean.L("recycleBinBytes"));
        Assert.True(clean.B("recycleBinCleared"));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(h.Root.Path, "$Recycle.Bin")));
    }

    [Fact]
    public async Task OneClean_simple_tier_backs_up_temp_files_then_rollback_puts_them_back()
    {
        using var h = new AgentHost();
        // A 6000-byte file in a temp subfolder is the only data the simple tier has to clean.
        var file = Write(Path.Combine(Path.GetTempPath(), "one", "x.tmp"), 6000);
        // The request names the tier by its short label; the result gives its full name.
        var r = (await h.RunJob("/api/oneclean/start", new { tier = "简易" })).GetProperty("result");
        Assert.Equal("简易清理", r.S("tier"));
        Assert.Equal(6000, r.L("freedBytes"));
        Assert.False(File.Exists(file));
        var sid = r.S("sessionId")!;
        Assert.NotNull(Find((await h.Get("/api/oneclean/history")).GetProperty("sessions"), "id", sid));
        Assert.True((await h.Get("/api/report/safety")).B("hasBackup"));
        // Calling the service directly with an already-cancelled token throws
        // OperationCanceledException.
        Assert.Throws<OperationCanceledException>(() => h.Services.OneClean.Rollback(Guid.Parse(sid), null, new CancellationToken(true)));
        Assert.False(File.Exists(file));   // a cancelled rollback restores nothing

        // An empty session id is answered with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await h.Send(HttpMethod.Post, "/api/oneclean/rollback/start", new { sessionId = Guid.Empty })).status);
        // The real rollback returns all 6000 bytes with no failures, back at the original path.
        var back = (await h.RunJob("/api/oneclean/rollback/start", new { sessionId = sid })).GetProperty("rollback");
        Assert.Equal(6000, back.L("restoredBytes"));
        Assert.Equal(0, back.I("failed"));
        Assert.Equal(6000, new FileInfo(file).Length);
    }

    [Fact]
    public async Task Backup_job_copies_a_folder_and_the_trial_gate_counts_it()
    {
        using var h = new AgentHost();
        var src = h.Root.Dir("docs");
        Write(Path.Combine(src, "a.txt"), 3000);
        Write(Path.Combine(src, "deep", "b.txt"), 5000);
        var target = h.Root.Dir("backup-target");
        // The current count is read first, because earlier requests to this host may already have
        // used some.
        var used = (await h.Get("/api/license/state")).I("quotaUsed");

        // Two files (3000 + 5000 bytes) are copied into a new SysBackup_ folder under the target,
        // keeping the deep subfolder.
        var p = (await h.RunJob("/api/backup/run/start", new { source = src, targetRoot = target })).GetProperty("payload");
        Assert.True(p.B("success"));
        Assert.Equal(2, p.I("files"));
        Assert.Equal(8000, p.L("copiedBytes"));
        var copied = p.S("target")!;
        Assert.StartsWith(Path.Combine(target, "SysBackup_"), copied);
        Assert.Equal(5000, new FileInfo(Path.Combine(copied, "deep", "b.txt")).Length);
        // One backup job counts as exactly one use of the trial quota.
        Assert.Equal(used + 1, (await h.Get("/api/license/state")).I("quotaUsed"));
    }

    [Fact]
    public async Task AppCache_scan_lists_a_stale_cache_and_the_clean_job_recycles_it()
    {
        using var h = new AgentHost();
        // The 5 000 000-byte file is last written 60 days ago, so it is stale at the 30-day
        // threshold used below.
        var blob = Write(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FooApp", "Cache", "data_1"), 5_000_000);
        File.SetLastWriteTime(blob, DateTime.Now.AddDays(-60));
        // The scan lists the Cache folder rather than the file, and counts the whole file as stale
        // bytes.
        var item = (await h.Get("/api/cache/scan")).GetProperty("items")[0];
        Assert.Equal(Path.GetDirectoryName(blob), item.S("path"));
        Assert.Equal(5_000_000, item.L("staleBytes"));

        var p = (await h.RunJob("/api/cache/clean/start", new { onlyStale = true, staleDays = 30, toBin = true })).GetProperty("payload");
        // This payload names the freed size in snake_case, as freed_bytes.
        Assert.Equal(5_000_000, p.L("freed_bytes"));
        Assert.False(File.Exists(blob));
        // A Cache folder outside local application data fails the safety check even with onlyStale
        // off, and its file stays.
        var outside = Write(Path.Combine(h.Root.Dir("elsewhere/Cache"), "blob.bin"), 4096);
        p = (await h.RunJob("/api/cache/clean/start", new { paths = new[] { Path.GetDirectoryName(outside) }, onlyStale = false })).GetProperty("payload");
        Assert.Contains("未通过安全校验", p.S("warning"));
        Assert.True(File.Exists(outside));
    }

    [Fact]
    public async Task Packages_scan_finds_an_installer_and_the_clean_job_removes_it()
    {
        using var h = new AgentHost();
        // The first scan supplies the download folder as its first root. The installer is made
        // there, and a second scan finds it.
        var downloads = (await h.Get("/api/packages/scan")).GetProperty("roots")[0].GetString()!;
        var setup = Write(Path.Combine(downloads, "setup.exe"), 2048);
        var item = Find((await h.Get("/api/packages/scan")).GetProperty("items"), "path", setup)!.Value;
        Assert.Equal(2048, item.L("sizeBytes"));
        Assert.Equal("用户下载", item.S("categoryLabel"));

        var p = (await h.RunJob("/api/packages/clean/start", new { paths = new[] { setup } })).GetProperty("payload");
        // One path in gives one removal and 2048 bytes freed.
        Assert.Equal(1, p.I("removed"));
        Assert.Equal(2048, p.L("freed_bytes"));
        Assert.False(File.Exists(setup));
    }
}

/// <summary>
/// File-local JSON helpers, each reading one named property with the matching JsonElement getter.
/// GetProperty throws when the property is missing and the getters throw on a wrong value kind. S
/// returns null for a JSON null.
/// </summary>
file static class J
{
    public static string? S(this JsonElement e, string p) => e.GetProperty(p).GetString();
    public static int I(this JsonElement e, string p) => e.GetProperty(p).GetInt32();
    public static long L(this JsonElement e, string p) => e.GetProperty(p).GetInt64();
    public static bool B(this JsonElement e, string p) => e.GetProperty(p).GetBoolean();
}
