/*
 * Spreads each ledger value across several copies: a per-user file, a shared file under common
 * application data, an HKCU value and, through GuardStore, the HKLM value. WriteAll writes the
 * same text to all of them, and ReadAll returns every copy found. Readers such as AnchorStore and
 * UsageCounter merge those copies, so losing or editing one copy does not lose the data. Each copy
 * is tried on its own, and its failures are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Agent.Security;

namespace SysOptimizer.Licensing;

/// <summary>
/// <para>台账的用户态副本：<c>%LocalAppData%\SysOptimizer\ENTERPRISE\license</c>、
/// <c>%ProgramData%\SysOptimizer\ENTERPRISE</c> 下的文件，以及 HKCU 注册表值。
/// 读取集合 = 用户态副本 + <see cref="GuardStore"/> 的注册表副本，取并集。</para>
/// </summary>
internal static class MirrorStore
{
    private const string RegKey = @"Software\SysOptimizer\ENTERPRISE";

    /// <summary>
    /// 用户态副本目录。
    /// </summary>
    private static string LocalDir => LicenseTestHooks.Active
        ? LicenseTestHooks.LocalDir
        : Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
            "SysOptimizer", "ENTERPRISE", "license");

    /// <summary>
    /// <c>%ProgramData%\SysOptimizer\ENTERPRISE</c> 副本——不随用户走。
    /// </summary>
    private static string SharedDir => LicenseTestHooks.Active
        ? LicenseTestHooks.SharedDir
        : Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData),
            "SysOptimizer", "ENTERPRISE");

    private static string LocalPath(string name)
        => Path.Combine(LocalDir, name + ".dat");

    private static string SharedPath(string name)
        => Path.Combine(SharedDir, name + ".dat");

    /// <summary>读全部用户态副本（不含 HKLM）。</summary>
    public static string[] ReadUser(string name)
    {
        var list = new List<string>();
        foreach (var p in new[] { LocalPath(name), SharedPath(name) })
        {
            // Missing or unreadable files are skipped, so the result holds zero to three user-side
            // entries.
            try { if (File.Exists(p)) list.Add(File.ReadAllText(p)); } catch { }
        }
        if (LicenseTestHooks.Active)
        {
            var t = LicenseTestHooks.ReadReg("hkcu", name);
            if (!string.IsNullOrEmpty(t)) list.Add(t);
        }
        else
        {
            try
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegKey);
                if (k?.GetValue(name) is string s && s.Length > 0) list.Add(s);
            }
            catch { }
        }
        return list.ToArray();
    }

    /// <summary>读全部副本：用户态 + 机器键值（HKLM 副本，取并集）。</summary>
    public static string[] ReadAll(string name)
    {
        var list = new List<string>(ReadUser(name));
        // Entries come in this order: local file, shared file, HKCU, then HKLM. The readers take a
        // maximum or minimum across them, so the order does not change their result.
        list.AddRange(GuardStore.ReadAll(name));
        return list.ToArray();
    }

    /// <summary>只读机器侧副本（HKLM）。</summary>
    public static string[] ReadProtected(string name) => GuardStore.ReadAll(name);

    /// <summary>写全部副本（含机器键值，并建好副本目录）。</summary>
    public static void WriteAll(string name, string value)
    {
        try
        {
            Directory.CreateDirectory(LocalDir);
            // Each location is written inside its own try block, so one failing location does not
            // stop the others.
            AtomicFile.WriteAllText(LocalPath(name), value);
        }
        catch { } // 副本目录不可写时降级为机器台账 + HKCU
        try
        {
            Directory.CreateDirectory(SharedDir);
            AtomicFile.WriteAllText(SharedPath(name), value);
        }
        catch { }
        if (LicenseTestHooks.Active)
            LicenseTestHooks.WriteReg("hkcu", name, value);
        else
        {
            try
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegKey);
                k?.SetValue(name, value, Microsoft.Win32.RegistryValueKind.String);
            }
            catch { }
        }
        // The HKLM copy is written last, and GuardStore skips it when the key is not writable.
        GuardStore.Write(name, value);
    }
}
