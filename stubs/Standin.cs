// Stands in for Windows on this machine (net10.0 build only): the folder that every stand-in in
// stubs/ keeps its state in, and the helpers they share. See the README, "The Windows stand-ins (stubs/)".
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace SysOptimizer.Stubs;

/// <summary>The stand-in root and its file conventions.</summary>
internal static class Standin
{
    /// <summary>SYSOPT_STANDIN_ROOT, else &lt;LocalApplicationData&gt;/SysOptimizer-standin. Read on
    /// every use, so a test that points the variable elsewhere is followed at once.</summary>
    public static string Root
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("SYSOPT_STANDIN_ROOT");
            return !string.IsNullOrEmpty(env) ? env : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysOptimizer-standin");
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int RootWriter(IntPtr buffer, int length);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetRootProvider(IntPtr writer);

    private static readonly RootWriter Writer = WriteRoot;

    /// <summary>.NET does not pass its environment changes on to native code, so the native
    /// stand-ins (stubs/native) ask this class for the root on every call.</summary>
#pragma warning disable CA2255 // the agent is an application, so this runs once as it starts
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void HandRootToNative()
    {
        foreach (var lib in new[] { "advapi32.dll", "shell32.dll" })
            if (NativeLibrary.TryLoad(lib, typeof(Standin).Assembly, null, out var h)
                && NativeLibrary.TryGetExport(h, "StandinSetRootProvider", out var set))
                Marshal.GetDelegateForFunctionPointer<SetRootProvider>(set)(Marshal.GetFunctionPointerForDelegate(Writer));
    }

    private static int WriteRoot(IntPtr buffer, int length)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(Root + "\0");
            if (bytes.Length > length) return 0;
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            return 1;
        }
        catch { return 0; }
    }

    /// <summary>A Windows name as a file name: '/' is written as %4 (as Windows names its log
    /// files).</summary>
    public static string Escape(string name) => name.Replace("/", "%4");

    public static string Unescape(string fileName) => fileName.Replace("%4", "/");

    /// <summary>The entry of <paramref name="dir"/> whose unescaped name equals
    /// <paramref name="name"/> ignoring case (Windows names do), or null.</summary>
    public static string? Find(string dir, string name, bool directory)
    {
        if (!Directory.Exists(dir)) return null;
        var exact = Path.Combine(dir, Escape(name));
        if (directory ? Directory.Exists(exact) : File.Exists(exact)) return exact;
        var entries = directory ? Directory.EnumerateDirectories(dir) : Directory.EnumerateFiles(dir);
        return entries.FirstOrDefault(e =>
            string.Equals(Unescape(Path.GetFileName(e)), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Follows <paramref name="names"/> down from <paramref name="dir"/>, ignoring case;
    /// null when a folder is missing.</summary>
    public static string? FindDir(string dir, IEnumerable<string> names)
    {
        string? cur = dir;
        foreach (var n in names)
        {
            cur = Find(cur, n, directory: true);
            if (cur is null) return null;
        }
        return Directory.Exists(cur) ? cur : null;
    }

    /// <summary>
    /// A stored JSON value as the .NET value Windows hands out. A plain number is a uint when it
    /// fits, else a ulong (or an int / long when negative, a double when it has a fraction);
    /// <c>{"type": "uint64", "value": 5}</c> gives the type the Windows side declares (sint8..uint64,
    /// real32, real64, boolean, string, filetime, guid, binary; "[]" after it for an array).
    /// </summary>
    public static object? Value(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.String: return e.GetString();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            case JsonValueKind.Null: case JsonValueKind.Undefined: return null;
            case JsonValueKind.Number:
                if (e.TryGetUInt32(out var u)) return u;
                if (e.TryGetUInt64(out var ul)) return ul;
                if (e.TryGetInt32(out var i)) return i;
                if (e.TryGetInt64(out var l)) return l;
                return e.GetDouble();
            case JsonValueKind.Array:
                var items = e.EnumerateArray().Select(Value).ToArray();
                return items.All(x => x is string) ? items.Cast<string>().ToArray() : items;
            default:
                if (!e.TryGetProperty("type", out var t) || !e.TryGetProperty("value", out var v))
                    throw new InvalidDataException("stand-in value needs \"type\" and \"value\": " + e.GetRawText());
                var type = t.GetString() ?? "";
                if (!type.EndsWith("[]")) return Typed(type, v);
                var arr = v.EnumerateArray().Select(x => Typed(type[..^2], x)).ToArray();
                var result = Array.CreateInstance(ClrType(type[..^2]), arr.Length);
                for (int k = 0; k < arr.Length; k++) result.SetValue(arr[k], k);
                return result;
        }
    }

    private static Type ClrType(string type) => Typed(type, default, typeOnly: true) as Type ?? typeof(object);

    private static object? Typed(string type, JsonElement v, bool typeOnly = false)
    {
        string Text() => v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText();
        var c = CultureInfo.InvariantCulture;
        switch (type.ToLowerInvariant())
        {
            case "sint8": case "int8": return typeOnly ? typeof(sbyte) : sbyte.Parse(Text(), c);
            case "uint8": return typeOnly ? typeof(byte) : byte.Parse(Text(), c);
            case "sint16": case "int16": return typeOnly ? typeof(short) : short.Parse(Text(), c);
            case "uint16": return typeOnly ? typeof(ushort) : ushort.Parse(Text(), c);
            case "sint32": case "int32": return typeOnly ? typeof(int) : int.Parse(Text(), c);
            case "uint32": return typeOnly ? typeof(uint) : uint.Parse(Text(), c);
            case "sint64": case "int64": return typeOnly ? typeof(long) : long.Parse(Text(), c);
            case "uint64": return typeOnly ? typeof(ulong) : ulong.Parse(Text(), c);
            case "real32": case "float": return typeOnly ? typeof(float) : float.Parse(Text(), c);
            case "real64": case "double": return typeOnly ? typeof(double) : double.Parse(Text(), c);
            case "boolean": case "bool": return typeOnly ? typeof(bool) : bool.Parse(Text());
            case "string": return typeOnly ? typeof(string) : Text();
            case "filetime": return typeOnly ? typeof(DateTime) : ParseTime(Text()).ToLocalTime();
            case "guid": return typeOnly ? typeof(Guid) : Guid.Parse(Text());
            case "binary": return typeOnly ? typeof(byte[]) : Convert.FromHexString(Text());
            default: throw new InvalidDataException("unknown stand-in value type: " + type);
        }
    }

    /// <summary>An ISO 8601 time as UTC; without an offset it is local time.</summary>
    public static DateTime ParseTime(string s) =>
        DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal).UtcDateTime;

    /// <summary>A value as text, as Windows renders it in event XML.</summary>
    public static string Text(object? v) => v switch
    {
        null => "",
        DateTime d => d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        Guid g => g.ToString("B").ToUpperInvariant(),
        byte[] bytes => Convert.ToHexString(bytes),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };
}
