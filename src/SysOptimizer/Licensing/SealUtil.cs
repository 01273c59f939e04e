/*
 * Seals and checks ledger lines by hashing a salted payload built from the line fields and the
 * machine id. With a machine key, the seal is "K:" followed by a lowercase HMAC-SHA256 hex string.
 * Without one, it is a plain lowercase SHA256 hex string. Verify rebuilds the same payload and
 * compares, so Make and Verify must build identical payloads.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Agent.Security;

namespace SysOptimizer.Licensing;

/// <summary>
/// 台账密封与校验：时间锚与用量账本行的载荷以
/// <see cref="GuardStore.SealKey"/> 作 <c>HMACSHA256</c> 密钥计算，输出带 <c>K:</c> 前缀；
/// 无机器密钥时生成不带前缀的 SHA256 十六进制串。
/// </summary>
internal static class SealUtil
{
    private const string AnchorSalt = "SYSOPTIMIZER-ANCHOR-V2";
    private const string UsageSalt = "SYSOPTIMIZER-USAGE-V2";
    private const string KeyPrefix = "K:";

    /// <summary>
    /// The anchor payload ignores kind, serial and b, while the usage payload includes every field,
    /// so changing any of them breaks the seal. For example, anchor ticks 100 with mid "m" gives
    /// the anchor salt followed by "|100|m".
    /// </summary>
    private static string Payload(bool anchor, string kind, string serial, long a, long b, string mid)
        => anchor
            ? $"{AnchorSalt}|{a}|{mid}"
            : $"{UsageSalt}|{kind}|{serial}|{a}|{b}|{mid}";

    private static string Make(bool anchor, string kind, string serial, long a, long b, string mid)
    {
        var bytes = Encoding.UTF8.GetBytes(Payload(anchor, kind, serial, a, b, mid));
        var key = GuardStore.SealKey;
        if (key == null)
            return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        return KeyPrefix + Convert.ToHexString(HMACSHA256.HashData(key, bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// An empty seal always fails. The hex comparison ignores letter case.
    /// </summary>
    private static bool Verify(bool anchor, string kind, string serial, long a, long b, string mid, string seal)
    {
        if (string.IsNullOrEmpty(seal)) return false;
        var bytes = Encoding.UTF8.GetBytes(Payload(anchor, kind, serial, a, b, mid));
        var key = GuardStore.SealKey;
        if (seal.StartsWith(KeyPrefix, StringComparison.Ordinal))
        {
            // HMAC 密封：仅本机 HKLM sealkey 可重算。
            if (key == null) return false;
            var mac = Convert.ToHexString(HMACSHA256.HashData(key, bytes)).ToLowerInvariant();
            return string.Equals(mac, seal[KeyPrefix.Length..],
                StringComparison.OrdinalIgnoreCase);
        }
        // 已有机器密钥时只认 HMAC 密封。
        if (key != null) return false;
        // An unprefixed seal is accepted only while no machine key exists. Once Seed stores a key,
        // older unprefixed lines stop verifying and readers skip them.
        var hex = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        return string.Equals(hex, seal, StringComparison.OrdinalIgnoreCase);
    }

    public static string Anchor(long ticks, string mid) => Make(true, "A", "", ticks, 0, mid);
    public static bool AnchorOk(long ticks, string mid, string seal) =>
        Verify(true, "A", "", ticks, 0, mid, seal);

    public static string Usage(string kind, string serial, long a, long b, string mid) =>
        Make(false, kind, serial, a, b, mid);
    public static bool UsageOk(string kind, string serial, long a, long b, string mid, string seal) =>
        Verify(false, kind, serial, a, b, mid, seal);
}
