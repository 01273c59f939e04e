using Agent.System;
using Xunit;

public class SoftwareMoverTests
{
    /// <summary>An app folder with two files and its Uninstall key (HKCU) in the stand-in registry.</summary>
    private static string MakeApp(StandinRoot root, string name)
    {
        var dir = root.Dir(Path.Combine("apps", name));
        Directory.CreateDirectory(Path.Combine(dir, "bin"));
        File.WriteAllText(Path.Combine(dir, "app.exe"), "main program");
        File.WriteAllText(Path.Combine(dir, "bin", "lib.dll"), new string('x', 5000));
        var key = root.Dir(Path.Combine("registry", "HKEY_CURRENT_USER", "SOFTWARE", "Microsoft", "Windows", "CurrentVersion", "Uninstall", name));
        File.WriteAllText(Path.Combine(key, "DisplayName.sz"), name);
        File.WriteAllText(Path.Combine(key, "InstallLocation.sz"), dir);
        return dir;
    }

    private static void Service(StandinRoot root, string name, string imagePath, int type)
    {
        var key = root.Dir(Path.Combine("registry", "HKEY_LOCAL_MACHINE", "SYSTEM", "CurrentControlSet", "Services", name));
        File.WriteAllText(Path.Combine(key, "ImagePath.expand_sz"), imagePath);
        File.WriteAllText(Path.Combine(key, "Type.dword"), type.ToString());
    }

    /// <summary>The target parent: the fixed drive root that holds the temp folder (C:\ or /).</summary>
    private static string DriveRoot(StandinRoot root) => Path.GetPathRoot(root.Path)!;

    /// <summary>
    /// Cancels as soon as one file is reported done, so the cancellation lands partway through the
    /// copy rather than before it starts.
    /// </summary>
    private sealed class CancelOnFirstFile(CancellationTokenSource cts) : IProgress<TransferProgress>
    {
        public void Report(TransferProgress p) { if (p.Done > 0) cts.Cancel(); }
    }

    [Fact]
    public void Checks_refuse_unknown_source_bad_target_missing_source_and_a_link()
    {
        using var root = new StandinRoot();
        var src = MakeApp(root, "CheckApp");
        var link = Path.Combine(root.Path, "apps", "LinkedApp");
        Directory.CreateSymbolicLink(link, src);
        var missing = Path.Combine(root.Path, "apps", "Gone");
        var known = new[] { src, link, missing };
        var mover = new SoftwareMover();

        // Only a listed install location counts: its bin subfolder is refused, while the listed
        // path with a trailing separator is accepted.
        Assert.False(SoftwareMover.IsKnownInstallLocation(Path.Combine(src, "bin"), known));
        Assert.True(SoftwareMover.IsKnownInstallLocation(src + Path.DirectorySeparatorChar, known));
        // A target parent must be an existing drive root, so both an ordinary folder and a path
        // that does not exist fail.
        Assert.False(SoftwareMover.IsValidTargetParent(root.Dir("target")));   // a folder, not a drive root
        Assert.False(SoftwareMover.IsValidTargetParent(Path.Combine(root.Path, "nowhere")));
        // The symbolic link made above must count as a junction, and the real folder must not.
        Assert.True(SoftwareMover.IsJunction(link));
        Assert.False(SoftwareMover.IsJunction(src));

        var drive = DriveRoot(root);
        // Each refusal names its reason: the path is missing from the installed software list, the
        // target is not a fixed drive root, the source is gone, or the source is a directory
        // junction.
        Assert.Contains("已安装软件清单", mover.MoveApp(Path.Combine(src, "bin"), drive, true, known).Message);
        Assert.Contains("固定盘根目录", mover.MoveApp(src, root.Dir("target"), true, known).Message);
        Assert.Equal("源目录不存在", mover.MoveApp(missing, drive, true, known).Message);
        Assert.Contains("目录联接", mover.MoveApp(link, drive, true, known).Message);
        // With the third argument false the move is refused as well.
        Assert.False(mover.MoveApp(src, drive, false, known).Success);
        // None of the refused moves may leave a record or a folder on the drive root.
        Assert.Empty(mover.ListJunctions());
        Assert.False(Directory.Exists(Path.Combine(drive, "CheckApp")));
    }

    [Fact]
    public void Copy_that_fails_midway_removes_the_copy_and_leaves_the_source()
    {
        using var root = new StandinRoot();
        // The target sits on the real drive root, so a random suffix keeps runs from colliding
        // with each other or with real folders.
        var name = "SysOptMoverTest-" + Guid.NewGuid().ToString("N")[..8];
        var src = MakeApp(root, name);
        var target = Path.Combine(DriveRoot(root), name);
        using var cts = new CancellationTokenSource();
        try
        {
            var r = new SoftwareMover().MoveApp(src, DriveRoot(root), true, new[] { src }, new CancelOnFirstFile(cts), cts.Token);
            Assert.False(r.Success);
            Assert.Equal("已取消", r.Message);
            Assert.False(SoftwareMover.IsJunction(src));
            // Both files, app.exe and bin/lib.dll, must still be in the source after the rollback.
            Assert.Equal(2, Directory.GetFiles(src, "*", SearchOption.AllDirectories).Length);
            Assert.Equal("main program", File.ReadAllText(Path.Combine(src, "app.exe")));
            Assert.False(Directory.Exists(target));
            Assert.Empty(new SoftwareMover().ListJunctions());
        }
        finally
        {
            // Removes any target left behind on the real drive root, even when an assertion above
            // failed.
            if (Directory.Exists(target)) Directory.Delete(target, true);
        }
    }

    [Fact]
    public void Record_that_cannot_be_written_puts_the_original_back()
    {
        using var root = new StandinRoot();
        var name = "SysOptMoverTest-" + Guid.NewGuid().ToString("N")[..8];
        var src = MakeApp(root, name);
        var target = Path.Combine(DriveRoot(root), name);
        // A folder where the ledger file goes makes the record write fail after the switch.
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysOptimizer", "moved-apps.json"));
        try
        {
            var r = new SoftwareMover().MoveApp(src, DriveRoot(root), true, new[] { src });
            Assert.False(r.Success);
            Assert.Contains("源目录未改动", r.Message);
            Assert.False(SoftwareMover.IsJunction(src));
            Assert.Equal("main program", File.ReadAllText(Path.Combine(src, "app.exe")));
            // No part of the source may be left under the .sysopt-moving name beside it once the
            // original is restored.
            Assert.False(Directory.Exists(src + ".sysopt-moving"));
            Assert.False(Directory.Exists(target));
        }
        finally
        {
            if (Directory.Exists(target)) Directory.Delete(target, true);
        }
    }

    [Fact]
    public void Advice_follows_services_and_drivers_and_a_driver_folder_is_not_moved()
    {
        using var root = new StandinRoot();
        var svcApp = MakeApp(root, "SvcApp");
        var drvApp = MakeApp(root, "DrvApp");
        var plain = MakeApp(root, "PlainApp");
        var cached = MakeApp(root, "CacheApp");
        // 6000 bytes under User Data/Cache is what should move CacheApp into the Clean class.
        File.WriteAllText(Path.Combine(root.Dir(Path.Combine(cached, "User Data", "Cache")), "blob"), new string('c', 6000));
        // The ImagePath is quoted and followed by an argument, so the exe inside the quotes must
        // still be matched to SvcApp. Type 0x10 is the Windows own-process service type.
        Service(root, "SvcAppUpdate", "\"" + Path.Combine(svcApp, "app.exe") + "\" --service", 0x10);
        // Type 1 is the Windows kernel driver type, and it points at a file inside DrvApp, which
        // should make that app TooRisky.
        Service(root, "drvfilter", Path.Combine(drvApp, "bin", "lib.dll"), 1);
        var mover = new SoftwareMover();

        var c = mover.GetMoveCandidates().Candidates.ToDictionary(x => x.Name);
        Assert.Equal(MoveClass.StopServiceFirst, c["SvcApp"].Class);
        Assert.Contains("SvcAppUpdate", c["SvcApp"].Warn);
        Assert.Equal(MoveClass.TooRisky, c["DrvApp"].Class);
        Assert.Equal(MoveClass.SafeAuto, c["PlainApp"].Class);
        // 12 bytes of "main program" plus the 5000-byte lib.dll gives 5012.
        Assert.Equal(5012, c["PlainApp"].SizeBytes);
        Assert.Equal(MoveClass.Clean, c["CacheApp"].Class);

        // A direct move of the driver's folder must also be refused, with the driver service named
        // in the message.
        var r = mover.MoveApp(drvApp, DriveRoot(root), true, new[] { drvApp });
        Assert.False(r.Success);
        Assert.Contains("drvfilter", r.Message);
        Assert.False(SoftwareMover.IsJunction(drvApp));
    }
}
