using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Agent.App;
using Agent.App.Bootstrap;
using Agent.App.Reports;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Xunit;

/// <summary>
/// The host that Program builds (its middleware, the licence gate and every endpoint), on an
/// in-memory server, each test on its own stand-in root and in the trial.
/// </summary>
public sealed class AgentHost : IDisposable
{
    public StandinRoot Root { get; } = new();
    public AppServices Services { get; }
    public HttpClient Client { get; }
    private readonly WebApplication _app;
    private string? _token;

    public AgentHost(params string[] args)
    {
        var opts = CommandLineOptions.Parse(args);
        Services = new AppServices(opts);
        var composer = new HealthReportComposer(Services.Orchestrator, Services.Boot, Services.Diag);
        _app = Program.BuildHost(opts, Services, composer, w => w.UseTestServer());
        _app.StartAsync().GetAwaiter().GetResult();
        Client = _app.GetTestClient();
        Client.BaseAddress = new Uri(Program.Url);
    }

    public async Task<JsonElement> Get(string path, HttpStatusCode expect = HttpStatusCode.OK)
    {
        var r = await Client.GetAsync(path);
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(expect == r.StatusCode, $"GET {path}: {(int)r.StatusCode} {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>A write with the session token from /api/session, as the console page sends it.</summary>
    public async Task<(HttpStatusCode status, JsonElement body)> Send(HttpMethod method, string path, object? body = null, bool token = true)
    {
        _token ??= (await Get("/api/session")).GetProperty("token").GetString();
        var m = new HttpRequestMessage(method, path);
        if (token) m.Headers.Add("X-Sys-Token", _token);
        if (body != null) m.Content = JsonContent.Create(body);
        var r = await Client.SendAsync(m);
        var text = await r.Content.ReadAsStringAsync();
        return (r.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    public async Task<JsonElement> Post(string path, object? body = null, HttpStatusCode expect = HttpStatusCode.OK)
    {
        var (status, json) = await Send(HttpMethod.Post, path, body);
        Assert.True(expect == status, $"POST {path}: {(int)status} {json}");
        return json;
    }

    /// <summary>Starts a job (202) and polls its URL until the job has finished.</summary>
    public async Task<JsonElement> RunJob(string path, object? body = null)
    {
        _token ??= (await Get("/api/session")).GetProperty("token").GetString();
        var m = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body ?? new { }) };
        m.Headers.Add("X-Sys-Token", _token);
        var r = await Client.SendAsync(m);
        Assert.True(r.StatusCode == HttpStatusCode.Accepted, $"POST {path}: {(int)r.StatusCode} {await r.Content.ReadAsStringAsync()}");
        var url = r.Headers.Location!.ToString();
        for (var i = 0; i < 600; i++)
        {
            var job = await Get(url);
            if (job.GetProperty("finishedAt").ValueKind != JsonValueKind.Null) return job;
            await Task.Delay(50);
        }
        throw new TimeoutException(url);
    }

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        Root.Dispose();
    }
}

public class HostTests
{
    [Fact]
    public async Task Core_routes_answer_health_session_and_info()
    {
        using var h = new AgentHost();
        Assert.Equal("ok", (await h.Get("/api/health")).GetProperty("status").GetString());
        Assert.False((await h.Get("/api/session")).GetProperty("reportOnly").GetBoolean());
        File.WriteAllText(Path.Combine(h.Root.Dir("wmi/root/cimv2"), "Win32_OperatingSystem.json"),
            """[{"Caption": "Microsoft Windows 11 Pro", "Version": "10.0.22631", "TotalVisibleMemorySize": 16777216}]""");
        var info = await h.Get("/api/info");
        Assert.Equal("Microsoft Windows 11 Pro | 10.0.22631|16", info.GetProperty("os") + "|" + info.GetProperty("ramGb"));
        var page = await h.Client.GetAsync("/");
        Assert.Equal("/index.html", page.Headers.Location?.ToString());
    }

    [Fact]
    public async Task Guards_refuse_unregistered_route_write_without_token_and_answer_404_json()
    {
        using var h = new AgentHost();
        Assert.Equal(HttpStatusCode.Unauthorized, (await h.Send(HttpMethod.Post, "/api/security/logs/clear", token: false)).status);
        var missing = await h.Get("/api/no-such-route", HttpStatusCode.Forbidden);
        Assert.Equal("POLICY_UNDECLARED", missing.GetProperty("error").GetString());
        var notFound = await h.Get("/api/transfer/job/not-a-guid", HttpStatusCode.NotFound);
        Assert.Equal("not_found", notFound.GetProperty("code").GetString());
    }

    [Fact]
    public async Task Report_only_mode_refuses_writes_but_serves_reads()
    {
        using var h = new AgentHost("--report-only");
        var (status, body) = await h.Send(HttpMethod.Post, "/api/security/logs/clear");
        Assert.Equal(HttpStatusCode.Forbidden, status);
        Assert.Equal("read_only", body.GetProperty("code").GetString());
        Assert.True((await h.Get("/api/session")).GetProperty("reportOnly").GetBoolean());
    }
}
