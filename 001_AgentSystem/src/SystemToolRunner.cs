using System.Diagnostics;
using System.Globalization;
using System.Text;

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
            var err = p.StandardError.ReadToEndAsync();
            output = p.StandardOutput.ReadToEnd();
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

    private static Encoding PickEncoding()
    {
        if (!OperatingSystem.IsWindows()) return new UTF8Encoding(false);
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
        }
        catch { return new UTF8Encoding(false); }
    }
}
