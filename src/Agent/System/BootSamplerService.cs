/*
 * Manages one value under the current user's Run key that starts this executable with
 * --boot-sample at logon, and reports its state together with the measurement history from
 * BootTraceService. GetStatus treats the value's presence as enabled, whatever command it holds.
 * Enable overwrites the value with the current process path, and Disable removes it.
 */
using Microsoft.Win32;
using Agent.Security;

namespace Agent.System;

/// <summary>
/// 开机自启静默采样：在当前用户的 Run 键登记一项，登录时以 <c>--boot-sample</c> 启动本程序，
/// 由 <see cref="BootTraceService"/> 量测这次开机（与 AutostartService 的 <c>--tray</c> 登记方式相同）。
/// </summary>
public sealed class BootSamplerService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Enable, Disable and GetStatus must all use this same value name.
    /// </summary>
    private const string ValueName = "SysOptimizerBootSample";

    private readonly BootTraceService _trace;

    public BootSamplerService(BootTraceService trace) => _trace = trace;

    public BootSamplerStatus GetStatus()
    {
        string? command = null;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            command = key?.GetValue(ValueName)?.ToString();
        }
        catch (Exception ex) { AppLog.Warn("读取开机采样启动项失败：" + ex.Message); }

        var history = _trace.ReadHistory();
        // The first history entry is taken as the latest measurement.
        DateTime? lastAt = history.Count > 0 ? history[0].At : null;
        bool enabled = command is not null;
        string msg = (enabled ? "已开启：每次登录后自动量测开机耗时" : "未开启：开机耗时只能在打开本工具时量测")
            + (lastAt.HasValue ? $"；已记录 {history.Count} 次，最近 {lastAt:MM-dd HH:mm}" : "；尚无量测记录");
        return new BootSamplerStatus(enabled, command, history.Count, lastAt, msg);
    }

    /// <summary>登记登录启动项。</summary>
    public bool Enable()
    {
        try
        {
            var exe = Environment.ProcessPath;
            // ProcessPath can be null or empty; then nothing is registered and false is returned.
            if (string.IsNullOrEmpty(exe)) return false;
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true);
            if (key is null) return false;
            // The path is quoted so spaces in the install folder do not split the command line.
            key.SetValue(ValueName, $"\"{exe}\" --boot-sample");
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warn("登记开机采样启动项失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>删除登录启动项；本来没有也算成功。</summary>
    public bool Disable()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
            // When the Run key is absent the key is null, nothing is deleted and the call still
            // reports success.
            if (key?.GetValue(ValueName) is not null) key.DeleteValue(ValueName, throwOnMissingValue: false);
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warn("删除开机采样启动项失败：" + ex.Message);
            return false;
        }
    }
}
