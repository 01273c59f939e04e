using Agent.System;
using Xunit;

/// <summary>Issue 3: the jobs that rest on the Windows host, run against a stand-in store that
/// each test fills.</summary>
public class StubsTests
{
    private static void Put(StandinRoot root, string relative, string text)
    {
        var path = Path.Combine(root.Path, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private static string Ago(TimeSpan t) => DateTime.UtcNow.Subtract(t).ToString("o");

    [Fact]
    public void Licence_channel_comes_from_the_Windows_SoftwareLicensingProduct_instance()
    {
        using var root = new StandinRoot();
        Put(root, "wmi/root/cimv2/SoftwareLicensingProduct.json", """
            [{"ApplicationId": "0ff1ce15-a989-479d-af46-f275c6370663", "LicenseStatus": 1, "ProductKeyChannel": "Retail", "PartialProductKey": "OFFIC"},
             {"ApplicationId": "55c92734-d682-4d71-983e-d6ec3f16059f", "LicenseIsAddon": false, "LicenseStatus": 1,
              "GracePeriodRemaining": 0, "PartialProductKey": "8HVX7", "ProductKeyChannel": "OEM:DM"}]
            """);
        var info = new LicenseService().Get();
        Assert.Equal("oem", info.Channel);
        Assert.True(info.Activated);
        Assert.Equal("*****-8HVX7", info.KeyTail);
    }

    [Fact]
    public void Storage_health_reads_latency_and_queue_from_the_counters_and_resets_from_the_system_log()
    {
        using var root = new StandinRoot();
        Put(root, "perf/PhysicalDisk/Avg. Disk sec%4Transfer/0 C:", "0.012");
        Put(root, "perf/PhysicalDisk/Current Disk Queue Length/0 C:", "3");
        Put(root, "eventlog/System.jsonl", string.Join("\n",
            new[] { 9, 3, 2, 1 }.Select(d => $$"""{"provider": "disk", "id": 129, "level": 3, "time": "{{Ago(TimeSpan.FromDays(d))}}"}""")));
        var h = new StorageHealthService().Get();
        Assert.Equal(12, h.DiskMs);
        Assert.Equal(3, h.Queue);
        Assert.Equal(3, h.Reset7d);
        Assert.Equal("crit", h.Level);
    }

    [Fact]
    public void Autostart_toggle_writes_the_Run_value_and_then_removes_it()
    {
        using var root = new StandinRoot();
        var value = Path.Combine(root.Path, "registry/HKEY_CURRENT_USER/Software/Microsoft/Windows/CurrentVersion/Run/SysOptimizerAgent.sz");
        Assert.True(AutostartService.Toggle());
        Assert.EndsWith("\" --tray", File.ReadAllText(value));
        Assert.True(AutostartService.IsEnabled());
        Assert.False(AutostartService.Toggle());
        Assert.False(File.Exists(value));
    }

    [Fact]
    public void Cleanup_into_the_recycle_bin_moves_a_temp_file_there_and_reports_its_bytes()
    {
        using var root = new StandinRoot();
        Put(root, "tmp/old.log", new string('x', 4096));
        var r = new CleanupService().Clean(includeRecycleBin: false, recycleToBin: true);
        Assert.Equal(4096, r.FreedBytes);
        Assert.Contains("用户临时文件", r.FreedLabels);
        Assert.False(File.Exists(Path.Combine(root.Path, "tmp/old.log")));
        var recycled = Directory.GetFiles(Path.Combine(root.Path, "$Recycle.Bin"), "$R*.log");
        Assert.Equal(4096, new FileInfo(Assert.Single(recycled)).Length);
    }

    [Fact]
    public void Service_manager_lists_an_auto_service_of_the_store_and_disabling_sets_Start_to_4()
    {
        using var root = new StandinRoot();
        const string key = "registry/HKEY_LOCAL_MACHINE/SYSTEM/CurrentControlSet/Services/";
        Put(root, key + "AcmeUpdater/Start.dword", "2");
        Put(root, key + "AcmeUpdater/ImagePath.expand_sz", "\"C:\\Program Files\\Acme\\updater.exe\"");
        Put(root, key + "AcmeUpdater/DisplayName.sz", "Acme Updater");
        Put(root, key + "Legacy/Start.sz", "2");    // not a DWORD: skipped, as on Windows
        Put(root, "scm/AcmeUpdater", "running");
        var svc = new ServiceManagerService();
        var item = Assert.Single(svc.ListAutoServices());
        Assert.Equal(("AcmeUpdater", "Acme Updater", "auto", true), (item.Name, item.DisplayName, item.StartType, item.IsThirdParty));
        var r = svc.SetServiceEnabled("AcmeUpdater", enable: false);
        Assert.True(r.Success, r.Message);
        Assert.Equal("4", File.ReadAllText(Path.Combine(root.Path, key + "AcmeUpdater/Start.dword")));
        Assert.Equal("stopped", File.ReadAllText(Path.Combine(root.Path, "scm/AcmeUpdater")).Trim());
    }

    [Fact]
    public void Recent_errors_come_from_the_system_log_within_the_window()
    {
        using var root = new StandinRoot();
        Put(root, "eventlog/System.jsonl", $$"""
            {"provider": "disk", "id": 7, "level": 2, "time": "{{Ago(TimeSpan.FromDays(3))}}", "message": "old bad block"}
            {"provider": "Service Control Manager", "id": 7000, "level": 2, "time": "{{Ago(TimeSpan.FromHours(2))}}", "message": "The Acme service failed to start."}
            {"provider": "Tcpip", "id": 4199, "level": 3, "time": "{{Ago(TimeSpan.FromHours(1))}}", "message": "address conflict"}
            """);
        var e = Assert.Single(new DiagnosisService(new SystemInfoService()).GetRecentErrors());
        Assert.Equal(("Service Control Manager", "System", "Error"), (e.Source, e.LogName, e.Level));
        Assert.Equal("The Acme service failed to start.", e.Message);
    }
}
