namespace Agent.System;

/// <summary>
/// 小转储（minidump）模块列表中的一项：基址、大小与模块名。
/// </summary>
public sealed record MinidumpModuleInfo(ulong Base, uint Size, string Name);
