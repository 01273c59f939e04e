// Stands in for Windows performance counters on this machine (net10.0 build only). A counter value
// is the file <stand-in root>/perf/<category>/<counter>/<instance> holding a number ('/' in a name
// written as %4, e.g. "Avg. Disk sec%4Transfer"); a single-instance counter is the file
// perf/<category>/<counter> itself. Each read takes the file as it is then. As on Windows, a
// counter computed from two samples ("% ...", "Avg. ...", ".../sec") reads 0 the first time.
using System.Globalization;
using SysOptimizer.Stubs;

namespace System.Diagnostics;

public sealed class PerformanceCounter : IDisposable
{
    private bool _sampled;

    public PerformanceCounter() { }
    public PerformanceCounter(string categoryName, string counterName) : this(categoryName, counterName, "", true) { }
    public PerformanceCounter(string categoryName, string counterName, bool readOnly) : this(categoryName, counterName, "", readOnly) { }
    public PerformanceCounter(string categoryName, string counterName, string instanceName) : this(categoryName, counterName, instanceName, true) { }

    public PerformanceCounter(string categoryName, string counterName, string instanceName, bool readOnly)
    {
        CategoryName = categoryName; CounterName = counterName; InstanceName = instanceName ?? ""; ReadOnly = readOnly;
        CounterPath();
    }

    public string CategoryName { get; set; } = "";
    public string CounterName { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public bool ReadOnly { get; set; } = true;

    private string CounterPath()
    {
        var cat = PerformanceCounterCategory.Dir(CategoryName)
            ?? throw new InvalidOperationException("Category does not exist.");
        return Standin.Find(cat, CounterName, directory: true) ?? Standin.Find(cat, CounterName, directory: false)
            ?? throw new InvalidOperationException($"Counter '{CounterName}' does not exist in the specified Category.");
    }

    public float NextValue()
    {
        var counter = CounterPath();
        string file;
        if (Directory.Exists(counter))
        {
            if (InstanceName.Length == 0)
                throw new InvalidOperationException("Counter is not single instance, an instance name needs to be specified.");
            file = Standin.Find(counter, InstanceName, directory: false)
                ?? throw new InvalidOperationException($"Instance '{InstanceName}' does not exist in the specified Category.");
        }
        else if (InstanceName.Length > 0)
            throw new InvalidOperationException($"Counter is single instance, instance name '{InstanceName}' is not valid for this counter category.");
        else file = counter;
        var value = float.Parse(File.ReadAllText(file).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        bool twoSamples = CounterName.StartsWith('%') || CounterName.StartsWith("Avg.", StringComparison.OrdinalIgnoreCase)
            || CounterName.Contains("/sec", StringComparison.OrdinalIgnoreCase);
        if (twoSamples && !_sampled) { _sampled = true; return 0f; }
        return value;
    }

    public void Close() { }
    public void Dispose() { GC.SuppressFinalize(this); }
}

public sealed class PerformanceCounterCategory
{
    public PerformanceCounterCategory() { }
    public PerformanceCounterCategory(string categoryName) => CategoryName = categoryName;

    public string CategoryName { get; set; } = "";

    internal static string? Dir(string category) => Standin.Find(Path.Combine(Standin.Root, "perf"), category, directory: true);

    /// <summary>Every instance that any counter of the category has; none for a single-instance one.</summary>
    public string[] GetInstanceNames()
    {
        var cat = Dir(CategoryName) ?? throw new InvalidOperationException("Category does not exist.");
        return Directory.EnumerateDirectories(cat).SelectMany(Directory.EnumerateFiles)
            .Select(f => Standin.Unescape(Path.GetFileName(f)))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
