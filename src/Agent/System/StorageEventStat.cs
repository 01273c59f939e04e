using System;

namespace Agent.System;

/// <summary>某类存储事件的总数与最近发生时间。</summary>
public sealed record StorageEventStat(
    string Key,
    string Label,
    int Count,
    int Days,
    DateTime? LastAt,
    string Meaning);
