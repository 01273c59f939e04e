// Stands in for the Windows registry on this machine (net10.0 build only). A key is a folder under
// <stand-in root>/registry/HKEY_LOCAL_MACHINE/... (or HKEY_CURRENT_USER/...), a value is a file
// "<name>.<kind>" in it, kind sz, expand_sz, multi_sz (a line per string), dword, qword (decimal),
// binary (hex); the default value is "@"; '/' in a name is written as %4. Names match ignoring case.
using System.Globalization;
using System.Text;
using SysOptimizer.Stubs;

namespace Microsoft.Win32;

public enum RegistryHive
{
    ClassesRoot = unchecked((int)0x80000000),
    CurrentUser = unchecked((int)0x80000001),
    LocalMachine = unchecked((int)0x80000002),
    Users = unchecked((int)0x80000003),
    PerformanceData = unchecked((int)0x80000004),
    CurrentConfig = unchecked((int)0x80000005),
}

public enum RegistryView { Default = 0, Registry64 = 0x100, Registry32 = 0x200 }

public enum RegistryValueKind
{
    None = -1, Unknown = 0, String = 1, ExpandString = 2, Binary = 3, DWord = 4, MultiString = 7, QWord = 11,
}

[Flags]
public enum RegistryValueOptions { None = 0, DoNotExpandEnvironmentNames = 1 }

public static class Registry
{
    public static readonly RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
    public static readonly RegistryKey LocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
}

public sealed class RegistryKey : IDisposable
{
    private static readonly string[] Kinds = { "sz", "expand_sz", "multi_sz", "dword", "qword", "binary" };

    private readonly RegistryHive _hive;
    /// <summary>Names below the hive, as the folders are named.</summary>
    private readonly string[] _path;
    private readonly bool _writable;
    private readonly bool _isBase;
    private bool _disposed;

    private RegistryKey(RegistryHive hive, RegistryView view, string[] path, string name, bool writable, bool isBase)
    {
        _hive = hive; View = view; _path = path; Name = name; _writable = writable; _isBase = isBase;
    }

    public string Name { get; }
    public RegistryView View { get; }

    /// <summary>
    /// The view is stored but never changes the folder, so Registry32 and Registry64 see the same
    /// keys here. On 64-bit Windows, a 32-bit view of HKEY_LOCAL_MACHINE\SOFTWARE is redirected to
    /// WOW6432Node.
    /// </summary>
    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
    {
        var name = HiveName(hKey);
        return new RegistryKey(hKey, view, Array.Empty<string>(), name, writable: true, isBase: true);
    }

    private static string HiveName(RegistryHive hive) => hive switch
    {
        RegistryHive.ClassesRoot => "HKEY_CLASSES_ROOT",
        RegistryHive.CurrentUser => "HKEY_CURRENT_USER",
        RegistryHive.LocalMachine => "HKEY_LOCAL_MACHINE",
        RegistryHive.Users => "HKEY_USERS",
        RegistryHive.PerformanceData => "HKEY_PERFORMANCE_DATA",
        RegistryHive.CurrentConfig => "HKEY_CURRENT_CONFIG",
        _ => throw new ArgumentException("Registry HKEY was out of range.", nameof(hive)),
    };

    /// <summary>
    /// Each hive is a plain folder here. HKEY_CLASSES_ROOT is not the merge of the machine and user
    /// Classes keys that Windows shows, and HKEY_PERFORMANCE_DATA holds no counter data.
    /// </summary>
    private static string HiveDir(RegistryHive hive) => Path.Combine(Standin.Root, "registry", HiveName(hive));

    /// <summary>The key's folder, found ignoring case; null when the key is gone.</summary>
    private string? Dir => Standin.FindDir(HiveDir(_hive), _path);

    private string[] Child(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return _path.Concat(name.Split('\\', StringSplitOptions.RemoveEmptyEntries)).ToArray();
    }

    private string ChildName(string name)
    {
        var trimmed = name.Trim('\\');
        return trimmed.Length == 0 ? Name : Name + "\\" + trimmed;
    }

    private void EnsureOpen() => ObjectDisposedException.ThrowIf(_disposed, this);

    private void EnsureWritable()
    {
        EnsureOpen();
        if (!_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
    }

    private string ExistingDir()
    {
        if (_isBase)
        {
            var d = HiveDir(_hive);
            Directory.CreateDirectory(d);
            return d;
        }
        return Dir ?? throw new IOException("Illegal operation attempted on a registry key that has been marked for deletion.");
    }

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        EnsureOpen();
        var path = Child(name);
        if (Standin.FindDir(HiveDir(_hive), path) is null) return null;
        return new RegistryKey(_hive, View, path, ChildName(name), writable, isBase: false);
    }

    public RegistryKey CreateSubKey(string subkey) => CreateSubKey(subkey, true);

    /// <summary>
    /// Any writable key can be created or changed here, whereas Windows can refuse with an access
    /// error, for example under HKEY_LOCAL_MACHINE without administrator rights.
    /// </summary>
    public RegistryKey CreateSubKey(string subkey, bool writable)
    {
        EnsureWritable();
        var path = Child(subkey);
        var dir = HiveDir(_hive);
        Directory.CreateDirectory(dir);
        foreach (var n in path)
        {
            var next = Standin.Find(dir, n, directory: true) ?? Path.Combine(dir, Standin.Escape(n));
            Directory.CreateDirectory(next);
            dir = next;
        }
        return new RegistryKey(_hive, View, path, ChildName(subkey), writable, isBase: false);
    }

    public string[] GetSubKeyNames()
    {
        EnsureOpen();
        var dir = _isBase ? HiveDir(_hive) : Dir;
        if (dir is null) throw new IOException("Illegal operation attempted on a registry key that has been marked for deletion.");
        if (!Directory.Exists(dir)) return Array.Empty<string>();
        return Directory.EnumerateDirectories(dir).Select(d => Standin.Unescape(Path.GetFileName(d))).ToArray();
    }

    /// <summary>The value files of this key: (name, kind, path).</summary>
    private IEnumerable<(string Name, string Kind, string File)> Values()
    {
        var dir = _isBase ? HiveDir(_hive) : Dir;
        if (dir is null || !Directory.Exists(dir)) yield break;
        foreach (var f in Directory.EnumerateFiles(dir))
        {
            var file = Path.GetFileName(f);
            int dot = file.LastIndexOf('.');
            if (dot <= 0) continue;
            var kind = file[(dot + 1)..].ToLowerInvariant();
            if (!Kinds.Contains(kind)) continue;
            var stem = Standin.Unescape(file[..dot]);
            yield return (stem == "@" ? "" : stem, kind, f);
        }
    }

    private (string Name, string Kind, string File)? Find(string? name)
    {
        name ??= "";
        foreach (var v in Values())
            if (string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase)) return v;
        return null;
    }

    public string[] GetValueNames()
    {
        EnsureOpen();
        return Values().Select(v => v.Name).ToArray();
    }

    public object? GetValue(string? name) => GetValue(name, null);

    public object? GetValue(string? name, object? defaultValue) => GetValue(name, defaultValue, RegistryValueOptions.None);

    public object? GetValue(string? name, object? defaultValue, RegistryValueOptions options)
    {
        EnsureOpen();
        if (Find(name) is not { } v) return defaultValue;
        var text = File.ReadAllText(v.File);
        switch (v.Kind)
        {
            // A string value written with a trailing line break loses it when read here, while
            // Windows returns the string as written.
            case "sz": return OneLine(text);
            case "expand_sz":
                return options.HasFlag(RegistryValueOptions.DoNotExpandEnvironmentNames)
                    ? OneLine(text) : Environment.ExpandEnvironmentVariables(OneLine(text));
            // A string that itself contains a line break comes back as two strings here, while
            // Windows keeps it whole.
            case "multi_sz":
                var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
                if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
                return lines.ToArray();
            case "dword": return unchecked((int)ParseInteger(text, v.File));
            case "qword": return ParseInteger(text, v.File);
            default: return Convert.FromHexString(string.Concat(text.Where(ch => !char.IsWhiteSpace(ch))));
        }
    }

    /// <summary>A trailing line break is not part of a string value.</summary>
    private static string OneLine(string text) =>
        text.EndsWith("\r\n") ? text[..^2] : text.EndsWith('\n') ? text[..^1] : text;

    private static long ParseInteger(string text, string file)
    {
        var t = text.Trim();
        if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && ulong.TryParse(t[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex))
            return unchecked((long)hex);
        if (long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
        if (ulong.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ul)) return unchecked((long)ul);
        throw new InvalidDataException("stand-in registry value is not a number: " + file);
    }

    public RegistryValueKind GetValueKind(string? name)
    {
        EnsureOpen();
        if (Find(name) is not { } v) throw new IOException("The specified registry key does not exist.");
        return v.Kind switch
        {
            "sz" => RegistryValueKind.String,
            "expand_sz" => RegistryValueKind.ExpandString,
            "multi_sz" => RegistryValueKind.MultiString,
            "dword" => RegistryValueKind.DWord,
            "qword" => RegistryValueKind.QWord,
            _ => RegistryValueKind.Binary,
        };
    }

    public void SetValue(string? name, object value) => SetValue(name, value, RegistryValueKind.Unknown);

    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        ArgumentNullException.ThrowIfNull(value);
        EnsureWritable();
        // Without a kind, .NET picks it from the type: int is a DWORD, byte[] binary, string[] a
        // multi-string, anything else its ToString() as a string.
        if (valueKind == RegistryValueKind.Unknown)
            valueKind = value switch
            {
                int => RegistryValueKind.DWord,
                byte[] => RegistryValueKind.Binary,
                string[] => RegistryValueKind.MultiString,
                Array => throw new ArgumentException("RegistryKey.SetValue does not support arrays of type '" + value.GetType().Name + "'. Only Byte[] and String[] are supported."),
                _ => RegistryValueKind.String,
            };
        string kind, text;
        try
        {
            var c = CultureInfo.InvariantCulture;
            (kind, text) = valueKind switch
            {
                RegistryValueKind.String => ("sz", value.ToString() ?? ""),
                RegistryValueKind.ExpandString => ("expand_sz", value.ToString() ?? ""),
                RegistryValueKind.MultiString => ("multi_sz", string.Concat(((string[])value).Select(s =>
                    (s ?? throw new ArgumentException("RegistryKey.SetValue does not allow a String[] that contains a null String reference.")) + "\n"))),
                RegistryValueKind.DWord => ("dword", Convert.ToInt32(value, c).ToString(c)),
                RegistryValueKind.QWord => ("qword", Convert.ToInt64(value, c).ToString(c)),
                RegistryValueKind.Binary => ("binary", Convert.ToHexString((byte[])value)),
                _ => throw new ArgumentException("The specified RegistryValueKind is an invalid value.", nameof(valueKind)),
            };
        }
        catch (Exception e) when (e is OverflowException or InvalidOperationException or FormatException or InvalidCastException)
        {
            throw new ArgumentException("The type of the value object did not match the specified RegistryValueKind or the object could not be properly converted.");
        }
        var dir = ExistingDir();
        var stem = name ?? "";
        if (Find(name) is { } old)
        {
            stem = old.Name;     // Windows keeps the name as first written
            File.Delete(old.File);
        }
        Agent.Security.AtomicFile.WriteAllText(Path.Combine(dir, Standin.Escape(stem.Length == 0 ? "@" : stem) + "." + kind), text);
    }

    public void DeleteValue(string name) => DeleteValue(name, true);

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        EnsureWritable();
        if (Find(name) is { } v) File.Delete(v.File);
        else if (throwOnMissingValue) throw new ArgumentException("No value exists with that name.", nameof(name));
    }

    public void Dispose()
    {
        // The base keys stay open for the life of the process, as they do in .NET.
        if (!_isBase) _disposed = true;
    }

    public override string ToString() => Name;
}
