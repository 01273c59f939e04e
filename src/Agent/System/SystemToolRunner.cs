/*
 * Runs a console program windowless and returns its exit code, or -1 if it cannot start, times out
 * or throws, decoding output with an encoding picked once at type load. EnabledTasks parses the
 * schtasks XML that Run returns and pairs each enabled Task with the path in the comment before
 * it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using Agent.Security;

namespace Agent.System;

/// <summary>
/// 隐藏运行系统自带的命令行程序（powercfg.exe、schtasks.exe），取回退出码与输出。
/// 这些程序按控制台代码页（中文系统为 GBK）输出，故按 OEM 代码页解码。
/// </summary>
internal static class SystemToolRunner
{
    private static readonly Encoding OutputEncoding = PickEncoding();

    /// <summary>返回退出码；程序无法启动或超时返回 -1。</summary>
    public static int Run(string exe, IEnumerable<string> args, out string output, int timeoutMs = 30000)
    {
        output = "";
        try
        {
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = OutputEncoding, StandardErrorEncoding = OutputEncoding,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p is null) return -1;
            // Standard error drains in the background while standard output is read, so neither
            // pipe can fill up and stall the program.
            var err = p.StandardError.ReadToEndAsync();
            output = p.StandardOutput.ReadToEnd();
            // On timeout the whole process tree is killed, kill errors are ignored, and output
            // keeps the standard output read so far.
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(true); } catch { } return -1; }
            if (p.ExitCode != 0) output += err.GetAwaiter().GetResult();
            return p.ExitCode;
        }
        catch (Exception ex)
        {
            output = ex.Message;
            return -1;
        }
    }

    /// <summary>
    /// 启用中的计划任务（schtasks /query /xml ONE）：任务路径与任务 XML。每个 &lt;Task&gt; 前有一条注释写着任务路径，
    /// 如 &lt;!-- \Vendor\Updater --&gt;。读取或解析失败记日志并返回已读到的部分。
    /// </summary>
    public static List<(string Path, XElement Task)> EnabledTasks()
    {
        var list = new List<(string, XElement)>();
        if (Run("schtasks.exe", new[] { "/query", "/xml", "ONE" }, out var output) != 0)
        {
            AppLog.Warn("读取计划任务失败：" + output.Trim());
            return list;
        }
        try
        {
            // Each comment overwrites path, so a Task takes the nearest comment before it, or an
            // empty path if no comment came first.
            string path = "";
            foreach (var node in XDocument.Parse(output).Root?.Nodes() ?? Enumerable.Empty<XNode>())
            {
                if (node is XComment c) { path = c.Value.Trim(); continue; }
                // Only an Enabled value of exactly false, after trimming, drops a task; a missing
                // Settings or Enabled element counts as enabled.
                if (node is XElement task && task.Name.LocalName == "Task" && Child(Child(task, "Settings"), "Enabled")?.Value.Trim() != "false")
                    list.Add((path, task));
            }
        }
        catch (Exception ex) { AppLog.Warn("解析计划任务失败：" + ex.Message); }
        return list;
    }

    /// <summary>按本地名取子元素（任务 XML 带命名空间）。</summary>
    public static XElement? Child(XElement? e, string name) => e?.Elements().FirstOrDefault(x => x.Name.LocalName == name);

    private static Encoding PickEncoding()
    {
        if (!OperatingSystem.IsWindows()) return new UTF8Encoding(false);
        try
        {
            // The code-pages provider must be registered before non-Unicode OEM pages can be
            // loaded on .NET; any failure falls back to UTF-8 without a BOM.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
        }
        catch { return new UTF8Encoding(false); }
    }
}
