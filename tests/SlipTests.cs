using Agent.System;
using SysOptimizer.Licensing;
using Xunit;
using static Agent.System.FleetReportBuilder;

/// <summary>The plain slips of issue 9, each seen on the path of a job.</summary>
public class SlipTests
{
    [Fact]
    public void Backup_of_a_source_given_with_a_trailing_separator_keeps_the_tree_inside_the_target()
    {
        using var root = new StandinRoot();
        var src = root.Dir("Documents");
        File.WriteAllText(Path.Combine(root.Dir("Documents/sub"), "a.txt"), "hello");
        // The trailing separator is the case under test: the tree must still land under r.Target
        // with sub/a.txt intact.
        var r = new BackupService().Backup(src + Path.DirectorySeparatorChar, root.Dir("backup"));
        Assert.True(r.Success, r.Error);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(r.Target, "sub", "a.txt")));
        Assert.Equal(1, r.Files);
    }

    [Fact]
    public void Health_watch_reads_the_report_time_that_the_report_embeds()
    {
        var data = new ReportData("PC-01", "2026-12-13 10:00:00", "1.0", "abcd", 80, "良",
            new[] { new CheckRow("C盘剩余空间", "ok") }, new[] { new DriveRow("C:", 50, 200) }, "Windows 11", "CPU", "16 GB", 20);
        // BuildHtml writes the report and Parse reads it back, so GeneratedAt must round-trip the
        // time given in ReportData.
        var snap = HealthWatchService.Parse(BuildHtml(data));
        Assert.NotNull(snap);
        Assert.Equal("2026-12-13 10:00:00", snap!.GeneratedAt);
    }

    [Fact]
    public void Trial_message_tells_the_count_that_is_left()
    {
        using var root = new StandinRoot();
        // Four uses against the fresh ledger of this root should leave 26, and the message must
        // show that same count.
        for (var i = 0; i < 4; i++) UsageCounter.Increment(LicenseRuntime.MachineId);
        LicenseRuntime.Reload();
        Assert.Equal(26, LicenseRuntime.QuotaLeft);
        Assert.Contains("全功能剩余 26 次", LicenseRuntime.Message);
    }

    [Fact]
    public void Health_reads_ssd_failure_prediction_from_the_wmi_namespace_that_holds_it()
    {
        using var root = new StandinRoot();
        File.WriteAllText(Path.Combine(root.Dir("wmi/root/WMI"), "MSStorageDriver_FailurePredictStatus.json"),
            "[{\"InstanceName\": \"SCSI\\\\Disk\\\\0\", \"PredictFailure\": false}]");
        var ssd = new HealthService(new SystemInfoService(), new BootDurationService()).Get().Metrics.Single(m => m.Key == "ssd");
        Assert.Equal("ok", ssd.Status);
    }
}
