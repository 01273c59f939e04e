/*
 * Test-only state for the licensing code. It holds a storage root whose presence switches on test
 * mode, with four subdirectories derived from that root. Registry values are kept as files, split
 * between a protected area and a user area, and the key overrides are optional. Begin must run
 * before any directory property is read, because those properties dereference StorageRoot; Reset
 * returns everything to the real machine.
 */
using Agent.Security;

namespace SysOptimizer.Licensing;

/// <summary>
/// 测试专用的可控切口：把存储根目录、模拟注册表和验签公钥换成可控的位置，
/// 用来重复触发"整体清除"，又不去动本机的真实数据。未调用 Begin 时不生效。
/// </summary>
internal static class LicenseTestHooks
{
    public static string? StorageRoot { get; private set; }

    /// <summary>替换验签公钥（非 null 才生效）。</summary>
    public static string? PublicModulus { get; set; }

    /// <summary>配套的指数，两个常数是一个 RSA 公钥，必须成对替换。</summary>
    public static string? PublicExponent { get; set; }

    /// <summary>是否处于测试模式。</summary>
    public static bool Active => StorageRoot is not null;

    public static string LocalDir => Path.Combine(StorageRoot!, "local");
    public static string SharedDir => Path.Combine(StorageRoot!, "shared");
    /// <summary>模拟用户可写的注册表。</summary>
    public static string UserRegDir => Path.Combine(StorageRoot!, "user-reg");
    /// <summary>模拟 HKLM。</summary>
    public static string ProtectedDir => Path.Combine(StorageRoot!, "protected");

    /// <summary>
    /// The area "hklm" maps to the protected directory and every other area to the user one; each
    /// value is stored as the file name.dat.
    /// </summary>
    private static string RegPath(string area, string name) =>
        Path.Combine(area == "hklm" ? ProtectedDir : UserRegDir, name + ".dat");

    /// <summary>
    /// A missing file and any read error both come back as null.
    /// </summary>
    public static string? ReadReg(string area, string name)
    {
        try
        {
            var p = RegPath(area, name);
            return File.Exists(p) ? File.ReadAllText(p) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Errors return false rather than throwing, including the case where Begin has not run and
    /// StorageRoot is null.
    /// </summary>
    public static bool WriteReg(string area, string name, string value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RegPath(area, name))!);
            File.WriteAllText(RegPath(area, name), value);
            return true;
        }
        catch { return false; }
    }

    public static void DeleteReg(string area, string name)
    {
        try
        {
            var p = RegPath(area, name);
            if (File.Exists(p)) File.Delete(p);
        }
        catch { }
    }

    /// <summary>把用户侧的三处目录清空，模拟一次"整体重置"。</summary>
    public static void ClearUserMirrors()
    {
        // Only top-level files are deleted, and the protected directory is left alone, so the
        // simulated HKLM record survives the reset.
        foreach (var dir in new[] { LocalDir, SharedDir, UserRegDir })
        {
            try
            {
                if (!Directory.Exists(dir)) continue;
                foreach (var f in Directory.GetFiles(dir)) File.Delete(f);
            }
            catch { }
        }
    }

    /// <summary>把授权的落点整体换到一个可控目录，并让缓存重新读一遍。</summary>
    public static void Begin(string root)
    {
        StorageRoot = root;
        foreach (var d in new[] { LocalDir, SharedDir, UserRegDir, ProtectedDir })
            Directory.CreateDirectory(d);
        // The caches are cleared after the root changes; emptying the meter cache drops the
        // 30-second dedupe so a test can meter the same path again at once.
        GuardStore.ResetCache();
        LicenseRuntime.ResetMeterCache();
    }

    public static void Reset()
    {
        StorageRoot = null;
        PublicModulus = null;
        PublicExponent = null;
        GuardStore.ResetCache();
        LicenseRuntime.ResetMeterCache();
        // Puts back the real machine-id source, replacing any provider a test installed.
        LicenseRuntime.MachineIdProvider = () => MachineId.Get();
    }
}
