using System.Net;
using System.Net.Http.Json;
using Agent.App.Bootstrap;
using Agent.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using SysOptimizer.Licensing;
using Xunit;

public class SecurityTests
{
    [Fact]
    public void PathGuard_refuses_system_and_profile_roots_and_allows_cleanup_targets()
    {
        using var root = new StandinRoot();
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Each of these must be refused: drive and filesystem roots, system and program folders,
        // the user profile and the parent of LocalApplicationData, a relative path, a path that
        // climbs out with "..", and the empty string.
        foreach (var p in new[] { @"C:\", "C:", "/", @"C:\Windows", @"C:\Windows\System32\drivers", @"C:\Windows\WinSxS",
                     @"C:\Program Files", @"C:\ProgramData", @"C:\Users", local, Path.GetDirectoryName(local)!,
                     Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "relative\\dir", Path.Combine(local, "..", "x"), "" })
            Assert.False(PathGuard.IsCleanableTarget(p), p);
        // Only rooted default targets are checked, since a relative path is refused above; a
        // folder under LocalApplicationData must pass, though that folder itself does not.
        foreach (var p in Agent.System.CleanupService.DefaultTargets().Select(t => t.Path).Where(p => p.Contains(':') || Path.IsPathRooted(p)).Append(Path.Combine(local, "SomeApp", "Cache")))
            Assert.True(PathGuard.IsCleanableTarget(p), p);
    }

    [Fact]
    public void AtomicFile_replaces_whole_file_creates_folder_and_leaves_no_temp()
    {
        using var root = new StandinRoot();
        var path = Path.Combine(root.Path, "a", "b", "state.json");
        AtomicFile.WriteAllText(path, "old");
        AtomicFile.WriteAllLines(path, new[] { "x", "y" });
        Assert.Equal("x" + Environment.NewLine + "y" + Environment.NewLine, File.ReadAllText(path));
        // A single file left means no temporary file stays beside the target after the
        // replacement.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
        Assert.Equal((byte)'x', File.ReadAllBytes(path)[0]);   // no BOM
        Directory.CreateDirectory(Path.Combine(root.Path, "dir.json"));
        // A directory standing where the file goes must make the write throw, not be replaced.
        Assert.ThrowsAny<Exception>(() => AtomicFile.WriteAllText(Path.Combine(root.Path, "dir.json"), "z"));
    }

    /// <summary>The guards and the gate in the program's order, on a test server.</summary>
    private static HttpClient Host(bool readOnly = false)
    {
        var b = WebApplication.CreateBuilder();
        b.WebHost.UseTestServer();
        var app = b.Build();
        // Same order as the program: telemetry and errors outermost, then host check, read-only
        // check, and the licence gate last.
        app.UseRequestTelemetryAndErrors();
        app.UseLocalOnlyGuard();
        app.UseReadOnlyGuard(readOnly);
        app.UseMiddleware<LicenseGateMiddleware>();
        app.MapGet("/api/health", () => "ok");
        app.MapPost("/api/boost/startup/toggle", () => "ok");
        app.StartAsync().GetAwaiter().GetResult();
        var c = app.GetTestClient();
        // Loopback host and port, so the host guard accepts default requests and the allowed
        // write's Origin matches them.
        c.BaseAddress = new Uri("http://127.0.0.1:8787");
        return c;
    }

    private static HttpRequestMessage Write(string path, string? origin = null)
    {
        var m = new HttpRequestMessage(HttpMethod.Post, path);
        if (origin != null) m.Headers.Add("Origin", origin);
        // Every write carries the session token, so each Forbidden below comes from the origin,
        // host or licence checks rather than a missing token.
        m.Headers.Add("X-Sys-Token", SessionToken.Current.Value);
        return m;
    }

    [Fact]
    public async Task Request_guards_refuse_foreign_host_and_cross_site_write()
    {
        using var root = new StandinRoot();
        var c = Host();
        var foreign = new HttpRequestMessage(HttpMethod.Get, "/api/health");
        // Only the Host header differs, and the method is GET, so the write checks play no part.
        foreign.Headers.Host = "evil.example:8787";
        Assert.Equal(HttpStatusCode.Forbidden, (await c.SendAsync(foreign)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await c.SendAsync(Write("/api/boost/startup/toggle", "http://evil.example"))).StatusCode);
        var fetchSite = Write("/api/boost/startup/toggle");
        // No Origin header here; Sec-Fetch-Site alone must be enough to refuse.
        fetchSite.Headers.Add("Sec-Fetch-Site", "cross-site");
        Assert.Equal(HttpStatusCode.Forbidden, (await c.SendAsync(fetchSite)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await c.SendAsync(Write("/api/boost/startup/toggle", "http://127.0.0.1:8787"))).StatusCode);
    }

    [Fact]
    public async Task Licence_gate_meters_pro_writes_once_per_30_seconds_and_refuses_when_trial_count_is_used()
    {
        using var root = new StandinRoot();
        // The new root has no key configured, so the licence starts in the trial.
        Assert.Equal(LicenseState.Trial, LicenseRuntime.State);
        var c = Host();
        Assert.Equal(HttpStatusCode.OK, (await c.SendAsync(Write("/api/boost/startup/toggle"))).StatusCode);
        // Two writes within 30 seconds are metered once: QuotaUsed is 1, not 2.
        Assert.Equal(HttpStatusCode.OK, (await c.SendAsync(Write("/api/boost/startup/toggle"))).StatusCode);
        Assert.Equal(1, LicenseRuntime.QuotaUsed);
        // Adds 29 to the one already counted, 30 in all, so QuotaLeft must reach 0.
        for (var i = 1; i < 30; i++) UsageCounter.Increment(LicenseRuntime.MachineId);
        // Rereads the counter written by UsageCounter before the quota is checked.
        LicenseRuntime.Reload();
        Assert.Equal(0, LicenseRuntime.QuotaLeft);
        var r = await c.SendAsync(Write("/api/boost/startup/toggle"));
        Assert.Equal(HttpStatusCode.Forbidden, r.StatusCode);
        Assert.Equal("LICENSE_REQUIRED", (await r.Content.ReadFromJsonAsync<Dictionary<string, object>>())!["error"].ToString());
        // Reads stay allowed after the trial count is used up.
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/api/health")).StatusCode);
    }
}
