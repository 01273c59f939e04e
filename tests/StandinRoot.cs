using SysOptimizer.Licensing;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One test's own stand-in root: a temporary folder that the Windows stand-ins (SYSOPT_STANDIN_ROOT),
/// the user folders (HOME, XDG_*) and the licence ledger (LicenseTestHooks) all point into. The
/// licence stays in the trial: no key is configured.
/// </summary>
public sealed class StandinRoot : IDisposable
{
    private static readonly string[] Vars = { "SYSOPT_STANDIN_ROOT", "HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME", "TMPDIR", "PATH" };
    private readonly Dictionary<string, string?> _saved = new();

    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sysopt-test-" + Guid.NewGuid().ToString("N")[..12]);

    public StandinRoot()
    {
        foreach (var v in Vars) _saved[v] = Environment.GetEnvironmentVariable(v);
        var home = Dir("home");
        Environment.SetEnvironmentVariable("SYSOPT_STANDIN_ROOT", Path);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir("home/.local/share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir("home/.config"));
        Environment.SetEnvironmentVariable("TMPDIR", Dir("tmp"));
        Environment.SetEnvironmentVariable("PATH", System.IO.Path.Combine(RepoRoot, "stubs", "bin") + ":" + _saved["PATH"]);
        // The state files that the services fix once per process, pointed into this root.
        var state = Dir("home/.local/share/SysOptimizer");
        Agent.System.OperationLogService.FilePath = System.IO.Path.Combine(state, "operations.json");
        Agent.System.FeedbackService.FilePath = System.IO.Path.Combine(state, "feedback.jsonl");
        Agent.System.FeedbackService.IdPath = System.IO.Path.Combine(state, "install-id");
        Agent.System.FeedbackService.ConfigPath = System.IO.Path.Combine(state, "feedback.json");
        LicenseTestHooks.Begin(Dir("licence"));
        LicenseRuntime.Initialize();
    }

    /// <summary>The repository's root, found from the test's output folder.</summary>
    public static string RepoRoot { get; } = FindRoot();

    private static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d is not null && !File.Exists(System.IO.Path.Combine(d.FullName, "SysOptimizer.csproj"))) d = d.Parent;
        return d?.FullName ?? throw new InvalidOperationException("repository root not found");
    }

    /// <summary>A value in the stand-in registry store of the current root: a file &lt;name&gt;.&lt;kind&gt; in the key's folder.</summary>
    public static void Set(string hive, string path, string name, string text, string kind = "sz")
    {
        var dir = Directory.CreateDirectory(System.IO.Path.Combine(Environment.GetEnvironmentVariable("SYSOPT_STANDIN_ROOT")!,
            "registry", hive, path.Replace('\\', '/'))).FullName;
        File.WriteAllText(System.IO.Path.Combine(dir, name + "." + kind), text);
    }

    /// <summary>A folder under the root, created.</summary>
    public string Dir(string relative) => Directory.CreateDirectory(System.IO.Path.Combine(Path, relative)).FullName;

    public void Dispose()
    {
        LicenseTestHooks.Reset();
        foreach (var (k, v) in _saved) Environment.SetEnvironmentVariable(k, v);
        try { Directory.Delete(Path, true); } catch { }
    }
}
