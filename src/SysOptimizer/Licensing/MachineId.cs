/*
 * Derives a stable machine code from MachineGuid in the 64-bit registry view, or from "host:" plus
 * the machine name when that value is unreadable or blank, by hashing the prefixed, trimmed,
 * upper-cased text with SHA-256.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SysOptimizer.Licensing;

/// <summary>
/// 本机机器码：HKLM\SOFTWARE\Microsoft\Cryptography 的 MachineGuid 取哈希；读不到时退回机器名。
/// 同一台机器每次得到同一个值，永不抛异常。
/// </summary>
internal static class MachineId
{
    public static string Get()
    {
        string source;
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            source = key?.GetValue("MachineGuid") as string ?? "";
        }
        catch { source = ""; }
        if (string.IsNullOrWhiteSpace(source)) source = "host:" + Environment.MachineName;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("SYSO|" + source.Trim().ToUpperInvariant()));
        var hex = Convert.ToHexString(hash, 0, 10);
        // The first 10 hash bytes make 20 uppercase hex digits, split into five groups of four,
        // such as 1A2B-3C4D-5E6F-7A8B-9C0D.
        return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
    }
}
