/*
 * Reads and writes a per-user Run registry value named SysOptimizerAgent that starts the current
 * executable with --tray at sign-in. Toggle writes the opposite of the current state and returns
 * it, even if SetEnabled returned false.
 */
using Microsoft.Win32;

namespace Agent.System;

public static class AutostartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "SysOptimizerAgent";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(ValueName) is not null;
    }

    public static bool SetEnabled(bool enable)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true);
        if (key is null) return false;

        if (enable)
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return false;
            // The quotes keep an executable path that contains spaces as one argument.
            key.SetValue(ValueName, $"\"{exe}\" --tray");
        }
        else if (key.GetValue(ValueName) is not null)
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        return true;
    }

    public static bool Toggle()
    {
        var enabled = !IsEnabled();
        SetEnabled(enabled);
        return enabled;
    }
}
