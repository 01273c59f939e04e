/*
 * Holds the machine-side ledger in a single HKLM key. Seed creates the install marker and a random
 * seal key, and copies user-side mirrors across. Write and ReadAll keep the per-name copies, and
 * Unlock deletes all five values. The seal key and writability are cached in static fields, so
 * changes made elsewhere are only seen after ResetCache. While LicenseTestHooks.Active is set,
 * every registry access goes to the hooks instead of the real registry.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace SysOptimizer.Licensing;

/// <summary>
/// <para>台账的 HKLM 注册表键：
/// <code>HKEY_LOCAL_MACHINE\SOFTWARE\SysOptimizer\ENTERPRISE</code>。以下值共用此一个键：</para>
/// <list type="bullet">
/// <item><c>installed</c>：首次安装的 UTC 刻度，作为台账已初始化的标记。</item>
/// <item><c>sealkey</c>：机器密钥（Base64 编码的 32 字节），由 CSPRNG 生成，
/// 密封时以它作 HMACSHA256 密钥（<c>K:</c> 前缀）。</item>
/// <item><c>clock</c> / <c>first-run</c> / <c>usage</c>：与用户台账同名的机器侧副本；
/// 见 <see cref="MirrorStore"/>。</item>
/// </list>
/// </summary>
internal static class GuardStore
{
    private const string RegKey = @"SOFTWARE\SysOptimizer\ENTERPRISE";

    /// <summary>密封校验用的机器密钥；首次取值时从注册表读取。</summary>
    private static byte[]? _key;
    /// <summary>
    /// This is null until CanWrite probes it. It is set to false after a failed Write, so later
    /// Write calls return at once until ResetCache runs.
    /// </summary>
    private static bool? _writable;

    public static string KeyPath => @"HKEY_LOCAL_MACHINE\" + RegKey;

    /// <summary>
    /// 清本类的取值缓存（<see cref="_key"/> / <see cref="_writable"/>）。
    /// </summary>
    internal static void ResetCache() { _key = null; _writable = null; }

    /// <summary>
    /// A missing key, a non-string value or any exception all come back as null, so callers cannot
    /// tell an absent value from an unreadable one.
    /// </summary>
    private static string? ReadReg(string name)
    {
        if (LicenseTestHooks.Active) return LicenseTestHooks.ReadReg("hklm", name);
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(RegKey);
            return k?.GetValue(name) as string;
        }
        catch { return null; }
    }

    /// <summary>
    /// CreateSubKey creates the key when it is missing, so the first write also makes the key. Any
    /// failure returns false instead of throwing.
    /// </summary>
    private static bool WriteReg(string name, string value)
    {
        if (LicenseTestHooks.Active) return LicenseTestHooks.WriteReg("hklm", name, value);
        try
        {
            using var k = Registry.LocalMachine.CreateSubKey(RegKey);
            if (k == null) return false;
            k.SetValue(name, value, RegistryValueKind.String);
            return true;
        }
        catch { return false; }
    }

    private static bool DeleteReg(string[] names)
    {
        if (LicenseTestHooks.Active)
        {
            foreach (var n in names) LicenseTestHooks.DeleteReg("hklm", n);
            return true;
        }
        try
        {
            // 与写入同样以 CreateSubKey 打开键：键不存在时建出空键，删除即为无操作。
            using var k = Registry.LocalMachine.CreateSubKey(RegKey);
            if (k == null) return false;
            // Passing false makes an already-missing value a no-op instead of an exception.
            foreach (var n in names) k.DeleteValue(n, false);
            return true;
        }
        catch { return false; }
    }

    /// <summary>当前进程对本机 HKLM 是否可写（未知时实测一次）。</summary>
    public static bool CanWrite
    {
        get
        {
            // The probe result is cached for the process. The probe opens the key for writing,
            // which creates it if it is absent.
            if (_writable.HasValue) return _writable.Value;
            if (LicenseTestHooks.Active) { _writable = true; return true; }
            try
            {
                using var k = Registry.LocalMachine.CreateSubKey(RegKey);
                _writable = k != null;
            }
            catch { _writable = false; }
            return _writable.Value;
        }
    }

    /// <summary>台账是否已初始化。</summary>
    public static bool IsSeeded()
    {
        var v = ReadReg("installed");
        // A present but non-numeric value counts as not seeded.
        return v != null && long.TryParse(v, out _);
    }

    /// <summary>首次安装的 UTC 刻度（台账写入值）；未初始化返回空。</summary>
    public static string Installed() => ReadReg("installed") ?? "";

    /// <summary>读全部 HKLM 副本行。</summary>
    public static string[] ReadAll(string name)
    {
        var hklm = ReadReg(name);
        // The result has at most one element, because HKLM holds one string per name. A missing or
        // empty value gives an empty array.
        return string.IsNullOrEmpty(hklm) ? Array.Empty<string>() : new[] { hklm };
    }

    /// <summary>写回 HKLM 副本（仅可写时）。</summary>
    public static void Write(string name, string value)
    {
        if (!CanWrite) return;
        // A failed write marks the key unwritable, so later writes skip straight to return.
        if (!WriteReg(name, value)) _writable = false;
    }

    /// <summary>
    /// 机器密钥；用于 <c>K:</c> 密封。读不到或不可解码时返回 null。
    /// </summary>
    public static byte[]? SealKey
    {
        get
        {
            if (_key != null) return _key;
            try
            {
                var s = ReadReg("sealkey");
                // Malformed Base64 is swallowed and leaves _key null. A null result is not cached,
                // so each call retries the registry read until a key is found.
                if (!string.IsNullOrEmpty(s)) _key = Convert.FromBase64String(s);
            }
            catch { }
            return _key;
        }
    }

    /// <summary>
    /// 落盘台账初值：首次安装刻度、机器密钥（CSPRNG 生成），
    /// 以及从用户态副本补齐缺失的 HKLM 副本。已存在的值不覆盖。
    /// </summary>
    public static bool Seed(out string reason)
    {
        if (!CanWrite) { reason = "当前不是管理员权限，无法写入 HKLM"; return false; }
        try
        {
            // 已存在的值不覆盖。
            if (ReadReg("installed") == null)
                WriteReg("installed", DateTime.UtcNow.Ticks.ToString());
            // An existing sealkey is kept. Replacing it would make every existing K: seal fail
            // verification in SealUtil.
            if (ReadReg("sealkey") == null)
                WriteReg("sealkey", Convert.ToBase64String(
                    RandomNumberGenerator.GetBytes(32)));
            // Only names missing from HKLM are filled. The user copies are joined with newlines,
            // so one value may hold several copies, whose lines the readers parse one by one.
            foreach (var name in new[] { "clock", "first-run", "usage" })
            {
                var user = MirrorStore.ReadUser(name);
                if (user.Length > 0 && ReadReg(name) == null)
                    WriteReg(name, string.Join("\n", user));
            }
            // Clearing the cache makes the next SealKey read pick up the key just written.
            ResetCache();
            reason = "已写入安装台账与机器密钥";
            return true;
        }
        catch (Exception ex) { reason = "写入失败：" + ex.Message; return false; }
    }

    /// <summary>
    /// 清除 HKLM 上的全部台账值（安装标记、机器密钥与三份副本）。
    /// </summary>
    public static bool Unlock(out string reason)
    {
        if (!CanWrite) { reason = "当前不是管理员权限，无法写入 HKLM"; return false; }
        try
        {
            // 全部五个注册表值一并删除。
            if (!DeleteReg(new[] { "installed", "sealkey", "clock", "first-run", "usage" }))
            { reason = "HKLM 注册表键打开失败"; return false; }
            // Only the key cache is cleared; the cached writability stays as it was.
            _key = null;
            reason = "已清除受保护台账";
            return true;
        }
        catch (Exception ex) { reason = "清除失败：" + ex.Message; return false; }
    }
}
