/*
 * Plain records for the machine's OS, CPU, logical core count, memory in gigabytes and each disk's
 * used and free space.
 */
using System.Collections.Generic;

namespace Agent.System;

/// <summary>机子信息（硬件/盘）。</summary>
public sealed record DiskInfo(string Name, double UsedGb, double FreeGb);

public sealed record SystemInfo(
    string Os,
    string Cpu,
    int LogicalCores,
    double RamGb,
    IReadOnlyList<DiskInfo> Disks);
