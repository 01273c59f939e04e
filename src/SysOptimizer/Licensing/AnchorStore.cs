/*
 * Keeps a time anchor as "ticks|seal" lines. Write stores one sealed line in every mirror through
 * MirrorStore. Read gathers all mirrors and returns the largest tick count whose seal verifies for
 * the given machine id.
 */
using System;
using System.Collections.Generic;

namespace SysOptimizer.Licensing;

/// <summary>
/// <c>刻度|密封</c> 时间锚的读写器：读取全部副本中密封有效的行，取最大刻度。
/// </summary>
internal static class AnchorStore
{
    public static (bool present, long value) Read(string name, string machineId)
        => ReadFrom(MirrorStore.ReadAll(name), machineId);

    /// <summary>纯字符串版本，供直接验证传入的存储值。</summary>
    public static (bool ok, long ticks) ReadFrom(IEnumerable<string> texts, string machineId)
    {
        // ok becomes true if even one line verifies. ticks stays 0 when none do, so callers must
        // check ok before using the value.
        var ok = false;
        long ticks = 0;
        foreach (var text in texts)
        {
            foreach (var line in text.Split('\n'))
            {
                var p = line.Trim().Split('|');
                // Lines that do not split into exactly two parts, fail to parse, or fail the seal
                // are skipped. For example, valid lines "500|s1" and "700|s2" across two mirrors
                // give 700.
                if (p.Length == 2 && long.TryParse(p[0], out var t)
                    && SealUtil.AnchorOk(t, machineId, p[1]))
                {
                    ok = true;
                    if (t > ticks) ticks = t;
                }
            }
        }
        return (ok, ticks);
    }

    public static void Write(string name, long ticks, string machineId)
        => MirrorStore.WriteAll(name, $"{ticks}|{SealUtil.Anchor(ticks, machineId)}");
}
