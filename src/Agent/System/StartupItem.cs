namespace Agent.System;

/// <summary>
/// 一个开机自启动项（Run 注册表键或启动文件夹）。SafetyHint：可禁用 / 建议保留 / 按需。
/// </summary>
public sealed record StartupItem(string Name, string Source, string Command, bool IsEnabled, string SafetyHint);
