/*
 * Collects a machine snapshot through WMI queries on root\cimv2: the OS caption and version with
 * total memory, the first processor's name, and the fixed logical disks, plus a separate current
 * memory-load reading. Each query runs in its own try block, so a failure logs a warning and
 * leaves only that part empty, 0 or -1 while the rest still fills in.
 */
using System.Globalization;
using System.Management;
using Agent.Security;

namespace Agent.System;

/// <summary>
/// 本机信息（WMI）：系统版本、CPU、逻辑核数、内存、各固定盘的已用/剩余空间，以及当前内存占用。
/// 只读；任何读取失败都不抛出，缺的字段留空 / 0 / -1。
/// </summary>
public sealed class SystemInfoService
{
    /// <summary>
    /// Bytes per binary gigabyte. Both the memory and disk figures are divided by it.
    /// </summary>
    private const double Gb = 1024d * 1024 * 1024;

    public SystemInfo Get()
    {
        string os = "", cpu = "";
        double ramGb = 0;
        try
        {
            using var s = new ManagementObjectSearcher(@"root\cimv2", "SELECT Caption, Version, TotalVisibleMemorySize FROM Win32_OperatingSystem");
            foreach (ManagementBaseObject o in s.Get())
            {
                // "Microsoft Windows 11 专业版 | 10.0.22631"：报告只取 '|' 前的部分。
                var caption = o["Caption"]?.ToString()?.Trim() ?? "";
                var version = o["Version"]?.ToString()?.Trim() ?? "";
                // When Version is empty, only the caption is kept, with no " | " suffix.
                os = version.Length > 0 ? $"{caption} | {version}" : caption;
                // TotalVisibleMemorySize is in KB.
                if (o["TotalVisibleMemorySize"] is { } kb) ramGb = Math.Round(Convert.ToDouble(kb, CultureInfo.InvariantCulture) * 1024 / Gb, 1);
                // Only the first returned object is read.
                break;
            }
        }
        catch (Exception ex) { AppLog.Warn("读取系统版本失败：" + ex.Message); }

        try
        {
            using var s = new ManagementObjectSearcher(@"root\cimv2", "SELECT Name FROM Win32_Processor");
            foreach (ManagementBaseObject o in s.Get())
            {
                // On multi-socket machines only the first processor's name is reported.
                cpu = o["Name"]?.ToString()?.Trim() ?? "";
                break;
            }
        }
        catch (Exception ex) { AppLog.Warn("读取 CPU 信息失败：" + ex.Message); }

        // The logical core count comes from the runtime, not from WMI, so it is filled even when
        // the WMI queries fail.
        return new SystemInfo(os, cpu, Environment.ProcessorCount, ramGb, ReadFixedDisks());
    }

    /// <summary>当前物理内存占用百分比（0–100）；读不到返回 -1。</summary>
    public int GetMemoryLoadPercent()
    {
        try
        {
            using var s = new ManagementObjectSearcher(@"root\cimv2", "SELECT FreePhysicalMemory, TotalVisibleMemorySize FROM Win32_OperatingSystem");
            foreach (ManagementBaseObject o in s.Get())
            {
                // If either value is missing, the result is -1 rather than a guessed load.
                if (o["TotalVisibleMemorySize"] is not { } t || o["FreePhysicalMemory"] is not { } f) return -1;
                double total = Convert.ToDouble(t, CultureInfo.InvariantCulture), free = Convert.ToDouble(f, CultureInfo.InvariantCulture);
                // A zero total would divide by zero, so it is reported as unreadable.
                if (total <= 0) return -1;
                // For example 16 GB total with 7 GB free gives 56.
                return (int)Math.Clamp(Math.Round((total - free) * 100 / total), 0, 100);
            }
        }
        catch (Exception ex) { AppLog.Warn("读取内存占用失败：" + ex.Message); }
        return -1;
    }

    /// <summary>固定盘（DriveType=3），名称形如 "C:"，按盘符排序。</summary>
    private static IReadOnlyList<DiskInfo> ReadFixedDisks()
    {
        var list = new List<DiskInfo>();
        try
        {
            // WMI itself filters for DriveType 3, the fixed local disks.
            using var s = new ManagementObjectSearcher(@"root\cimv2", "SELECT DeviceID, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3");
            foreach (ManagementBaseObject o in s.Get())
            {
                var name = o["DeviceID"]?.ToString() ?? "";
                // A volume without a size (not mounted, no media) is left out.
                if (name.Length == 0 || o["Size"] is not { } sz || o["FreeSpace"] is not { } fr) continue;
                double size = Convert.ToDouble(sz, CultureInfo.InvariantCulture), free = Convert.ToDouble(fr, CultureInfo.InvariantCulture);
                if (size <= 0) continue;
                // Used space is Size minus FreeSpace, and both figures are rounded to one decimal
                // GB. Example: 500 GB size with 120 GB free gives 380.0 used.
                list.Add(new DiskInfo(name, Math.Round((size - free) / Gb, 1), Math.Round(free / Gb, 1)));
            }
        }
        catch (Exception ex) { AppLog.Warn("读取磁盘信息失败：" + ex.Message); }
        // Names such as "C:" and "D:" sort case-insensitively by drive letter.
        return list.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
