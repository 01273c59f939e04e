namespace Agent.System;

/// <summary>一次开机的耗时（开机性能日志事件 100）。</summary>
/// <param name="Time">开机完成（桌面就绪）的时刻，本机时区。</param>
/// <param name="DurationMs">桌面就绪耗时（MainPathBootTime；缺时取 BootTime）。</param>
public sealed record BootDurationRecord(DateTime Time, int DurationMs);

/// <summary>一次开机的分阶段耗时，毫秒，取自事件 100 的数据；缺的项为 0。</summary>
/// <param name="Time">同 <see cref="BootDurationRecord.Time"/>。</param>
/// <param name="BootMs">整个开机（主路径 + 登录后加载）。</param>
/// <param name="MainPathMs">开机到桌面就绪。</param>
/// <param name="PostBootMs">桌面出现后到系统空闲。</param>
/// <param name="StartupApps">登录后启动的程序数（NumStartupApps）。</param>
public sealed record BootPhaseRecord(
    DateTime Time,
    int BootMs,
    int MainPathMs,
    int PostBootMs,
    int KernelInitMs,
    int DriverInitMs,
    int DevicesInitMs,
    int SmssInitMs,
    int CriticalServicesInitMs,
    int UserProfileMs,
    int MachineProfileMs,
    int ExplorerInitMs,
    int StartupApps);

/// <summary>最近一次开机与之前的对比。</summary>
/// <param name="LastMs">最近一次开机的桌面就绪耗时；无记录为 null。</param>
/// <param name="PrevMs">之前几次（最多 n-1 次）的平均；不足两次记录为 null。</param>
/// <param name="DeltaMs">LastMs - PrevMs，正数表示变慢。</param>
/// <param name="ChangePct">DeltaMs 相对 PrevMs 的百分比，一位小数。</param>
/// <param name="LastTime">最近一次开机完成的时刻。</param>
/// <param name="IsStale">本次开机尚未写入记录，LastMs 属于更早的一次开机。</param>
public sealed record BootSummary(
    int? LastMs,
    int? PrevMs,
    int? DeltaMs,
    double? ChangePct,
    DateTime? LastTime,
    bool IsStale,
    string Message);
