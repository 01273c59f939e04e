using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Agent.System;
using Xunit;

/// <summary>Issue 7: the reinstall plan, media download and ISO jobs, and the upgrade launch.</summary>
public class ReinstallServiceTests
{
    internal static string AppDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysOptimizer");
    private static string WorkDir => Directory.CreateDirectory(Path.Combine(AppDir, "reinstall")).FullName;

    internal static void Disk(StandinRoot root, double freeGb) =>
        File.WriteAllText(Path.Combine(root.Dir("wmi/root/cimv2"), "Win32_LogicalDisk.json"),
            $"[{{\"DeviceID\":\"C:\",\"DriveType\":3,\"Size\":{256L << 30},\"FreeSpace\":{(long)(freeGb * (1L << 30))}}}]");

    internal static void Source(string url) =>
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(AppDir).FullName, "reinstall.json"), JsonSerializer.Serialize(new { Source = url }));

    private static Guid JobId(object result) => (Guid)result.GetType().GetProperty("jobId")!.GetValue(result)!;

    private static ReinstallJobSnapshot WaitFor(ReinstallService s, Guid id, Func<ReinstallJobSnapshot, bool> until)
    {
        for (var i = 0; i < 200; i++)
        {
            var j = s.GetJob(id)!;
            if (until(j)) return j;
            Thread.Sleep(50);
        }
        throw new TimeoutException("job " + id + " stayed " + s.GetJob(id));
    }

    /// <summary>A plain HTTP server on 127.0.0.1 that serves <paramref name="body"/> under any path;
    /// when <paramref name="hold"/> is given it sends the first half, then waits for it.</summary>
    internal static (TcpListener server, string url) Serve(byte[] body, ManualResetEventSlim? hold = null)
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                Socket c;
                try { c = await server.AcceptSocketAsync(); } catch { return; }
                using var net = new NetworkStream(c, ownsSocket: true);
                var buf = new byte[8192];
                var head = "";
                while (!head.Contains("\r\n\r\n")) head += System.Text.Encoding.ASCII.GetString(buf, 0, await net.ReadAsync(buf));
                var half = hold is null ? body.Length : body.Length / 2;
                await net.WriteAsync(System.Text.Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                try
                {
                    await net.WriteAsync(body.AsMemory(0, half));
                    hold?.Wait(TimeSpan.FromSeconds(10));
                    await net.WriteAsync(body.AsMemory(half));
                }
                catch (IOException) { }
            }
        });
        return (server, $"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/media");
    }

    [Fact]
    public void Plan_from_the_work_folder_marks_what_is_downloaded_and_says_when_space_is_short()
    {
        using var root = new StandinRoot();
        Disk(root, 12.5);
        var iso = Path.Combine(WorkDir, "Win11_x64.iso");
        File.WriteAllText(iso, "iso");

        var plan = new ReinstallService(new SystemInfoService()).GetPlan();

        Assert.Equal(WorkDir, plan.WorkDir);
        Assert.Equal(12.5, plan.FreeGb);
        Assert.False(plan.SpaceOk);
        Assert.True(plan.Options.Single(o => o.Id == "win11-iso").Downloaded);
        Assert.False(plan.Options.Single(o => o.Id == "win11-setup").Downloaded);
        Assert.All(plan.Options, o => Assert.Equal("", o.Url));
        Assert.Equal(iso, plan.ExistingIso);
        Assert.Contains(plan.Warnings, w => w.Contains("系统盘剩余 12.5 GB"));
        Assert.Contains(plan.Warnings, w => w.Contains("未配置系统镜像下载源"));
    }

    [Fact]
    public void Download_without_a_source_is_refused()
    {
        using var root = new StandinRoot();
        var (ok, result) = new ReinstallService(new SystemInfoService()).StartDownload("win11-iso");
        Assert.False(ok);
        Assert.Contains("未配置系统镜像下载源", JsonSerializer.Serialize(result, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }

    [Fact]
    public void Cancelled_download_ends_canceled_and_leaves_no_file()
    {
        using var root = new StandinRoot();
        using var hold = new ManualResetEventSlim();
        var (server, url) = Serve(new byte[4 << 20], hold);
        using var _ = server;
        Source(url);
        var s = new ReinstallService(new SystemInfoService());
        var id = JobId(s.StartDownload("win11-iso").result);

        var running = WaitFor(s, id, j => j.Percent > 0);
        Assert.Equal(SpaceJobState.Running, running.State);
        Assert.True(s.CancelJob(id));
        var job = WaitFor(s, id, j => j.FinishedAt is not null);
        hold.Set();

        Assert.Equal(SpaceJobState.Canceled, job.State);
        Assert.False(s.CancelJob(id));
        Assert.Empty(Directory.GetFiles(WorkDir));
    }

    [Fact]
    public void Iso_build_packs_the_setup_package_with_its_boot_files_through_oscdimg()
    {
        using var root = new StandinRoot();
        var zip = Path.Combine(WorkDir, "Win11_x64_setup.zip");
        using (var z = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
            foreach (var e in new[] { "setup.exe", "boot/etfsboot.com", "efi/microsoft/boot/efisys.bin", "sources/install.wim" })
                using (var w = new StreamWriter(z.CreateEntry(e).Open())) w.Write(e);
        var s = new ReinstallService(new SystemInfoService());

        var job = WaitFor(s, JobId(s.StartIsoBuild().result), j => j.FinishedAt is not null);

        Assert.True(job.State == SpaceJobState.Done, job.Error);
        Assert.Equal(Path.Combine(WorkDir, "Win11_x64_setup.iso"), job.ArtifactPath);
        Assert.True(new FileInfo(job.ArtifactPath).Length > 0);
        Assert.False(Directory.Exists(Path.Combine(WorkDir, "media")));
    }
}
