namespace Agent.System;

/// <summary>
/// 一条动作：显示名、链接与类型。
/// </summary>
public sealed record LicenseAction(
    string Label,
    string Url,
    string Kind);
