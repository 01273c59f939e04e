/*
 * Appends per-machine disk and health-score samples to a CSV file in a _history subfolder of the
 * given directory, one row per drive on each call. Append builds the whole batch in memory, adds
 * the header only when the file is new or empty, and then writes the batch in a single append call
 * with a short retry. SafeName chooses the file name and Csv quotes the text fields. Exceptions
 * are caught and logged as warnings rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Agent.Security;

namespace Agent.System;

/// <summary>
/// 趋势图的"本机历史"，磁盘版。
///
/// 每次体检顺手追加一行到 &lt;目录&gt;/_history/&lt;机器名&gt;.csv：
///
/// <code>
/// time,machine,drive,freeGb,totalGb,score
/// 2026-05-16 14:23:11,LAPTOP,C:,42.50,238.92,82
/// </code>
///
/// 让"磁盘剩 / 体检分数"两条曲线在多台机器之间独立可查。
/// </summary>
public static class FleetHistory
{
    /// <summary>
    /// Characters stripped from machine names before they become file names: the platform's invalid
    /// file-name characters, plus space and '/'.
    /// </summary>
    private static readonly char[] BadChars = Path.GetInvalidFileNameChars().Concat(new[] { ' ', '/' }).ToArray();

    /// <summary>追加一次采样到 _history/&lt;机器名&gt;.csv。
    /// 每行格式：时间,机器名,盘符,剩余GB,总GB,体检分数。
    /// 文件不存在或为空时先写 header；已有文件直接追加。</summary>
    public static void Append(string? dir, string? machine,
                              IEnumerable<FleetReportBuilder.DriveRow>? drives,
                              int score, DateTime now)
    {
        try
        {
            // With no directory, or no drives, there is nothing to record, so no folder or file is
            // created.
            if (string.IsNullOrWhiteSpace(dir)) return;
            var list = drives?.ToList() ?? new List<FleetReportBuilder.DriveRow>();
            if (list.Count == 0) return;

            string sub = Path.Combine(dir, "_history");
            Directory.CreateDirectory(sub);
            string file = Path.Combine(sub, SafeName(machine) + ".csv");

            var sb = new StringBuilder();
            // The header decision is made before appending. A zero-length file counts as new, so
            // an emptied file gets its header back.
            bool needsHeader = !File.Exists(file) || new FileInfo(file).Length == 0;
            if (needsHeader)
                sb.Append("time,machine,drive,freeGb,totalGb,score\n");

            // The invariant culture keeps timestamps and the decimals below free of locale
            // separators such as decimal commas, which would break the comma-separated columns.
            string ts = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            foreach (var d in list)
            {
                // Each drive becomes its own row, sharing the timestamp, machine and score. A null
                // size leaves an empty field; for example, C: with 42.5 free of 238.92 at score 82
                // gives "...,C:,42.50,238.92,82".
                sb.Append(ts).Append(',')
                  .Append(Csv(machine)).Append(',')
                  .Append(Csv(d.Name)).Append(',')
                  .Append(d.FreeGb?.ToString("0.00", CultureInfo.InvariantCulture) ?? "").Append(',')
                  .Append(d.TotalGb?.ToString("0.00", CultureInfo.InvariantCulture) ?? "").Append(',')
                  .Append(score).Append('\n');
            }
            // 偶发 sharing-violation 时重试 3 次，再失败就放弃本次采样，不影响报告本身。
            string payload = sb.ToString();
            // Only IOException is retried, with 120 ms between attempts.
            // UnauthorizedAccessException goes straight to the outer catch and is logged. A third
            // IOException ends the loop, and the sample is dropped without a log entry.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try { File.AppendAllText(file, payload); return; }
                catch (IOException) { Thread.Sleep(120); }
                catch (UnauthorizedAccessException) { throw; }
            }
        }
        catch (Exception ex) { AppLog.Warn("写入磁盘历史采样失败：" + ex.Message); }
    }

    private static string SafeName(string? s)
    {
        // Null becomes "unknown", and a name that strips down to nothing or whitespace also falls
        // back to "unknown"; for example, "MY PC" gives MYPC.csv.
        string t = new string((s ?? "unknown").Where(c => !BadChars.Contains(c)).ToArray());
        return string.IsNullOrWhiteSpace(t) ? "unknown" : t;
    }

    private static string Csv(string? s)
    {
        // Fields without a comma, quote or newline pass through unchanged, and null gives an empty
        // field. Other fields are wrapped in quotes with inner quotes doubled, so a"b becomes
        // "a""b".
        if (s is null || s.IndexOfAny(new[] { ',', '"', '\n' }) < 0) return s ?? "";
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}
