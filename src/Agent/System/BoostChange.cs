namespace Agent.System;

/// <summary>
/// 一次提速改动的记录，撤销时据此还原。Kind：startup / power / visual；
/// OldValue 为改动前的值（null 表示原本没有该值）。
/// </summary>
public sealed record BoostChange(DateTime At, string Kind, string Name, string? Source, string? OldValue, string Detail);
