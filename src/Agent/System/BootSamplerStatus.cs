namespace Agent.System;

/// <summary>开机自启静默采样的状态。</summary>
/// <param name="Enabled">登录启动项已登记。</param>
/// <param name="Command">登记的命令行；未登记为 null。</param>
/// <param name="Samples">已记下的开机量测次数。</param>
/// <param name="LastSampleAt">最近一次量测时刻。</param>
public sealed record BootSamplerStatus(
    bool Enabled,
    string? Command,
    int Samples,
    DateTime? LastSampleAt,
    string Message);
