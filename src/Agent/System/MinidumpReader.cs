/*
 * Reads a Windows crash dump from a seekable stream and turns it into a MinidumpAnalysis record
 * for the reasoning layer. Read opens the file with shared read/write access and hands the stream
 * to Parse. Parse checks the first four bytes and dispatches to the kernel-dump path or the
 * user-mode minidump path, turning any thrown exception into null rather than a partial record.
 * The kernel path reads only the version, BugCheck code, four parameters and DumpType at fixed
 * offsets. The user-mode path indexes the stream directory, then reads the exception, module list
 * and system info streams. It maps the fault address onto a module, filters storage-stack modules
 * by keyword, and builds a summary plus an optional storage hint.
 */
using System.Text;

namespace Agent.System;

/// <summary>
/// Minidump 解析结果。推理层据此对存储栈给出结论。
/// </summary>
public sealed record MinidumpAnalysis(
    string Path,
    string Format,
    string? DumpType,
    uint BugCheckCode,
    IReadOnlyList<ulong> Parameters,
    ulong FaultAddress,
    string? FaultModule,
    ulong FaultModuleOffset,
    int ModuleCount,
    string? OsBuild,
    IReadOnlyList<MinidumpModuleInfo> StorageModules,
    string Summary,
    string? Hint);

/// <summary>
/// Windows Minidump 解析器。
///
/// MINIDUMP_HEADER 是公开的固定布局，解析它不需要 DbgHelp。
///
/// 设计取向：宁可字段缺失，绝不返回错位数据。任何一处边界校验失败
/// 即放弃该流而非产出乱码——乱码模块名会被当成事实递给推理层，
/// 后果比「没读到」更糟。
/// </summary>
public static class MinidumpReader
{
    /// <summary>"MDMP"。</summary>
    private const uint MdmpSignature = 0x504D444D;

    /// <summary>"PAGE"，内核转储签名。</summary>
    private const uint PageSignature = 0x45474150;

    /// <summary>内核转储内 64 位 DUMP 头签名。</summary>
    private const uint Du64Signature = 0x34365544;

    /// <summary>内核转储内 32 位 DUMP 头签名（"DUMP"）。</summary>
    private const uint Du32Signature = 0x504D5544;

    // 内核转储 DUMP 头的字段偏移（64 位头）。
    private const int KdMajorOffset = 8;
    private const int KdMinorOffset = 12;
    /// <summary>
    /// In the 64-bit header the code at offset 56 is followed by four 8-byte parameters starting at
    /// 64, so the parameter block ends at byte 96 (0x60).
    /// </summary>
    private const int KdBugCheckOffset = 56;
    private const int KdParamsOffset = 64;
    /// <summary>DumpType 字段。</summary>
    private const int KdDumpTypeOffset = 3992;
    // 32 位头：BugCheck 码与四个 4 字节参数紧随 10 个 ULONG 之后，DumpType 在 3976。
    private const int Kd32BugCheckOffset = 40;
    /// <summary>
    /// The 32-bit parameters are 4 bytes each, so they occupy offsets 44 to 59.
    /// </summary>
    private const int Kd32ParamsOffset = 44;
    private const int Kd32DumpTypeOffset = 3976;

    /// <summary>
    /// Six 4-byte header fields plus the 8-byte Flags read in ParseUserMiniDump: 6*4+8 = 32.
    /// </summary>
    private const int HeaderSize = 32;
    /// <summary>
    /// Each directory entry is three ULONGs, read in the order type, size, rva.
    /// </summary>
    private const int DirectoryEntrySize = 12;
    /// <summary>MINIDUMP_MODULE 固定大小；与公开 SDK 一致。</summary>
    private const int ModuleEntrySize = 108;
    /// <summary>
    /// Serves as the upper bound both for the directory's stream count and for the module count in
    /// ReadModules; a larger value discards that whole block.
    /// </summary>
    private const int MaxModules = 4096;

    /// <summary>ModuleListStream 的 StreamType 号。</summary>
    private const uint ModuleListStream = 4;
    /// <summary>
    /// A stream type absent from the directory leaves its fields at their defaults instead of
    /// failing the parse.
    /// </summary>
    private const uint ExceptionStream = 6;
    private const uint SystemInfoStream = 7;

    /// <summary>
    /// 文件锁定或格式损坏都返回 null，由调用方自行降级，不让一个坏转储打断整轮巡检。
    /// </summary>
    public static MinidumpAnalysis? Read(string path)
    {
        try
        {
            // FileShare.ReadWrite：转储文件可能正被写入，独占打开必然失败。
            using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Parse leaves the stream open, so this using declaration is what closes the file
            // after Parse returns.
            return Parse(stream, path);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 解析转储，按文件魔数分派到用户态 minidump 或内核态转储。
    ///
    /// 两种格式的区别必须先按魔数分派，因为它们的布局完全不同：用户态 minidump 是
    /// MDMP 头指向流目录，内核转储是 PAGE 签名加 DUMP 头内藏 BugCheck 参数。
    /// 内核转储头里不携带模块清单。
    /// </summary>
    public static MinidumpAnalysis? Parse(Stream stream, string path = "")
    {
        try
        {
            // Every parser jumps to absolute offsets, so a non-seekable stream cannot be handled;
            // fewer than 8 bytes cannot hold the signature plus the kernel sub-signature.
            if (!stream.CanSeek || stream.Length < 8) { return null; }

            // leaveOpen keeps the caller's stream alive after the reader is disposed; the encoding
            // does not matter because only numeric and raw byte reads are used.
            using var br = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
            stream.Position = 0;
            var magic = br.ReadUInt32();
            // Rewinds so each sub-parser starts from offset 0 regardless of what was read here.
            stream.Position = 0;

            // Any leading value other than the two known signatures yields null.
            return magic switch
            {
                PageSignature => ParseKernelDump(br, stream, path),
                MdmpSignature => ParseUserMiniDump(br, stream, path),
                _ => null
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 解析内核转储（MEMORY.DMP）。
    ///
    /// 这是蓝屏根因判定的主要输入：BugCheck 参数只在内核转储里留存。
    /// 0x7A 的 P2 是存储链路状态码。
    ///
    /// 本解析器只取 BugCheck 相关字段。
    /// </summary>
    private static MinidumpAnalysis? ParseKernelDump(BinaryReader br, Stream s, string path)
    {
        var length = s.Length;
        // 96 bytes covers the 64-bit parameter block ending at offset 96; the 32-bit layout needs
        // only 60, so one check guards both.
        if (length < 0x60) { return null; }

        // Offset 4 holds the sub-signature that selects the 64-bit or 32-bit header layout.
        s.Position = 4;
        var sub = br.ReadUInt32();
        if (sub != Du64Signature && sub != Du32Signature) { return null; }

        // Major and minor sit at offsets 8 and 12, right after the sub-signature, so they are read
        // sequentially instead of by seeking.
        var major = br.ReadUInt32();
        var minor = br.ReadUInt32();
        var is32 = sub == Du32Signature;

        s.Position = is32 ? Kd32BugCheckOffset : KdBugCheckOffset;
        var code = br.ReadUInt32();

        s.Position = is32 ? Kd32ParamsOffset : KdParamsOffset;
        var parameters = new List<ulong>(4);
        // 32-bit parameters are widened to ulong so both layouts share one list; the list always
        // holds exactly four entries.
        for (var i = 0; i < 4; i++) { parameters.Add(is32 ? br.ReadUInt32() : br.ReadUInt64()); }

        string? dumpType = null;
        var dumpTypeOffset = is32 ? Kd32DumpTypeOffset : KdDumpTypeOffset;
        // DumpType needs at least 3996 bytes (3980 in a 32-bit header). A shorter file keeps
        // null, and the summary then shows 类型未知.
        if (length >= dumpTypeOffset + 4)
        {
            s.Position = dumpTypeOffset;
            dumpType = DescribeDumpType(br.ReadUInt32());
        }

        // Normalize affects only the text: a sign-extended 0xFFFFFFFFC000000E prints as
        // 0xC000000E. The raw values go into the record and BuildHint, which still matches because
        // DescribeStatus compares only the low 32 bits.
        var normalized = parameters.Select(Normalize).ToList();
        var hint = BuildHint(code, parameters);
        var summary = $"内核转储（{dumpType ?? "类型未知"}，NT {major}.{minor}）：BugCheck 0x{code:X8}；"
                    + $"参数 {string.Join(" ", normalized.Select(p => "0x" + p.ToString("X")))}；";

        // For kernel dumps the fault address, module count and module lists are zero, null or
        // empty, and OsBuild carries only major.minor.
        summary += "内核转储头里没有模块清单，驱动定位需用 WinDbg 打开后执行 !analyze -v";
        return new MinidumpAnalysis(path, "KERNEL", dumpType, code, parameters, 0, null, 0, 0,
            $"{major}.{minor}", Array.Empty<MinidumpModuleInfo>(), summary, hint);
    }

    /// <summary>高 32 位全 F 时只保留低 32 位的状态码。</summary>
    private static ulong Normalize(ulong v)
        => (v >> 32) == 0xFFFFFFFF ? (uint)v : v;

    /// <summary>
    /// DumpType 决定了转储里到底带不带驱动信息——小内存转储根本存不下完整模态堆栈，
    /// 这是「拿了转储却说不清」很大一部分原因。
    /// </summary>
    public static string DescribeDumpType(uint t) => t switch
    {
        1 => "完全内存转储",          // 最好：整段系统内存
        2 => "内核转储",              // 内核栈完整，足以定位驱动
        3 => "仅头转储",              // 几乎没用
        4 => "小内存转储 TRIAGE",     // 几百 KB，多数场景定位不到驱动模块
        5 => "位图完全转储",
        6 => "位图内核转储",
        7 => "自动内存转储",
        _ => "类型未知"
    };

    /// <summary>
    /// 解析用户态 minidump（.dmp）：头 → 目录 → 异常/模块/系统 三路流。
    ///
    /// 整个解析过程必须能容忍任意一层缺失或损坏而只下调结论、绝不返回错位数据：
    /// 解出来的模块名用于识别存储栈，地址/大小用来把故障指针落在哪个映像段上，
    /// 读错一位就会把判定引向错误对象。
    /// </summary>
    private static MinidumpAnalysis? ParseUserMiniDump(BinaryReader br, Stream s, string path)
    {
        var length = s.Length;
        // A file shorter than the 32-byte header cannot yield even the directory location.
        if (length < HeaderSize) { return null; }

        // ── 头 ──
        s.Position = 0;
        var magic = br.ReadUInt32();
        if (magic != MdmpSignature) { return null; }   // 签名不符视为不可解析
        br.ReadUInt32();                               // 格式版本，不校验
        var streamCount = br.ReadUInt32();
        var dirRva = br.ReadUInt32();
        br.ReadUInt32();                               // CheckSum，按设计忽略
        var timestamp = br.ReadUInt32();               // TimeDateStamp
        br.ReadUInt64();                               // Flags

        // 流目录是自描述的：streamCount 必须与目录长度自洽，否则整份数据都不可信。
        if (streamCount == 0 || streamCount > MaxModules) { return null; }
        // Widening to ulong keeps streamCount * 12 from wrapping in 32 bits; e.g. dirRva 32 with 3
        // streams needs a file of at least 32 + 36 = 68 bytes.
        if ((long)(dirRva + (ulong)streamCount * DirectoryEntrySize) > length) { return null; }

        // ── 流目录：只建 (类型 → 位置) 索引，不预先读入内容 ──
        // 先建表再取数而不是边读边解析，是为了让「某条流丢失」与「整份目录无效」
        // 成为两件事——前者应只丢该类情报、后者才谈得上放弃。
        var dir = new Dictionary<uint, (uint rva, uint size)>();
        s.Position = dirRva;
        for (uint i = 0; i < streamCount; i++)
        {
            var type = br.ReadUInt32();
            var size = br.ReadUInt32();
            var rva = br.ReadUInt32();
            // Entries with rva 0 or data ending past the file are skipped one by one; a later
            // entry of the same type overwrites an earlier one in the index.
            if (rva == 0 || (long)((ulong)rva + size) > length) { continue; }
            dir[type] = (rva, size);
        }

        // ── 异常流：故障地址 + BugCheck 参数 → 可以按地址落到映像段 ──
        var code = 0u;
        var parameters = new List<ulong>();
        var faultAddress = 0UL;
        // 160 bytes is ThreadId through the second alignment field (40 bytes) plus fifteen 8-byte
        // parameters (120 bytes), so the loop, capped at 15, stays within the declared stream
        // size.
        if (dir.TryGetValue(ExceptionStream, out var ex) && ex.size >= 160)
        {
            s.Position = ex.rva;
            br.ReadUInt32();                           // ThreadId
            br.ReadUInt32();                           // __alignment
            // In a user-mode dump this exception code is what gets stored as the BugCheck code, so
            // BuildSummary and BuildHint compare against it.
            code = br.ReadUInt32();                    // ExceptionCode
            br.ReadUInt32();                           // ExceptionFlags
            br.ReadUInt64();                           // ExceptionRecord
            faultAddress = br.ReadUInt64();            // ExceptionAddress
            var paramCount = br.ReadUInt32();          // NumberParameters
            br.ReadUInt32();                           // __alignment
            for (var p = 0; p < Math.Min(paramCount, 15); p++)
            {
                parameters.Add(br.ReadUInt64());
            }
        }

        // ── 模块流 ──
        var modules = ReadModules(br, s, dir.TryGetValue(ModuleListStream, out var ml) ? ml : default, length);
        var osBuild = ReadOsBuild(br, s, dir.TryGetValue(SystemInfoStream, out var sys) ? sys : default);

        // ── 故障地址落到映像段 ──
        string? faultModule = null;
        var faultOffset = 0UL;
        // Address 0 means no usable exception stream was read, so no module lookup is attempted.
        if (faultAddress != 0)
        {
            // The first module whose half-open range [Base, Base+Size) contains the address wins;
            // e.g. base 0x1000 with size 0x200 matches 0x11F0 at offset 0x1F0 but not 0x1200.
            var hit = modules.FirstOrDefault(m =>
                faultAddress >= m.Base && faultAddress < m.Base + m.Size);
            if (hit is not null)
            {
                faultModule = hit.Name;
                faultOffset = faultAddress - hit.Base;
            }
        }

        // ── 存储栈模块：推理层判定「磁盘 vs 驱动」的证据 ──
        var storage = modules.Where(m => StorageKeywords.Any(k =>
            m.Name.Contains(k, StringComparison.OrdinalIgnoreCase))).ToList();

        // The module count reflects only modules with a readable, non-empty name.
        var summary = BuildSummary(code, modules.Count, osBuild, faultModule, faultOffset,
            timestamp);
        var hint = BuildHint(code, parameters);

        // DumpType stays null here because user-mode minidumps carry no such field in this parser.
        return new MinidumpAnalysis(path, "MINIDUMP", null, code, parameters, faultAddress,
            faultModule, faultOffset, modules.Count, osBuild, storage, summary, hint);
    }

    private static List<MinidumpModuleInfo> ReadModules(
        BinaryReader br, Stream s, (uint rva, uint size) loc, long length)
    {
        var result = new List<MinidumpModuleInfo>();
        // Fewer than 4 bytes cannot hold the module count.
        if (loc.rva == 0 || loc.size < 4) { return result; }

        try
        {
            s.Position = loc.rva;
            var count = br.ReadUInt32();
            if (count > MaxModules) { return result; }   // 自洽性：头里写的个数不可信就整段放弃

            for (uint i = 0; i < count; i++)
            {
                // Entries are 108 bytes each, directly after the 4-byte count; e.g. entry 2 starts
                // at rva + 4 + 216. The position is recomputed each time because ReadUtf16String
                // moves the stream to the name.
                var entryPos = loc.rva + 4 + (long)i * ModuleEntrySize;
                // An entry crossing the end of the file ends the loop but keeps the modules
                // already collected.
                if (entryPos + ModuleEntrySize > length) { break; }
                s.Position = entryPos;

                var baseAddr = br.ReadUInt64();
                var size = br.ReadUInt32();
                br.ReadUInt32();                 // CheckSum
                br.ReadUInt32();                 // TimeDateStamp
                var nameRva = br.ReadUInt32();
                var name = ReadUtf16String(br, s, nameRva, length);

                // A module whose name cannot be read is dropped, so it never matches a fault
                // address or storage keyword.
                if (!string.IsNullOrEmpty(name))
                {
                    result.Add(new MinidumpModuleInfo(baseAddr, size, name));
                }
            }
        }
        catch
        {
            // 单个模块流损坏不影响其余情报——这是部分降级的正常途径。
        }
        return result;
    }

    /// <summary>模块名指针指向「长度前缀 + UTF-16」，长度字段不校验就会读穿文件。</summary>
    private static string ReadUtf16String(BinaryReader br, Stream s, uint rva, long length)
    {
        try
        {
            // ulong arithmetic avoids wraparound when rva is close to uint.MaxValue.
            if (rva == 0 || rva + 4UL > (ulong)length) { return ""; }
            s.Position = rva;
            var bytes = br.ReadUInt32();
            // The length prefix counts bytes, so 1024 caps a name at 512 UTF-16 characters.
            if (bytes == 0 || bytes > 1024 || rva + 4UL + bytes > (ulong)length) { return ""; }
            var buf = br.ReadBytes((int)bytes);
            return Encoding.Unicode.GetString(buf).TrimEnd('\0');
        }
        catch
        {
            return "";
        }
    }

    private static string? ReadOsBuild(BinaryReader br, Stream s, (uint rva, uint size) loc)
    {
        try
        {
            // Only the first 20 bytes are read: three UInt16 processor fields, two single bytes,
            // then the major, minor and build numbers.
            if (loc.rva == 0 || loc.size < 28) { return null; }

            s.Position = loc.rva;
            br.ReadUInt16();               // ProcessorArchitecture
            br.ReadUInt16();               // ProcessorLevel
            br.ReadUInt16();               // ProcessorRevision
            br.ReadByte();                 // number of processors
            br.ReadByte();                 // product type
            var major = br.ReadUInt32();
            var minor = br.ReadUInt32();
            var build = br.ReadUInt32();

            // 0.0 视为无效，不当成构建号上报。
            return major == 0 && minor == 0 ? null : $"{major}.{minor}.{build}";
        }
        catch
        {
            return null;
        }
    }

    private static string BuildSummary(uint code, int moduleCount, string? osBuild,
        string? faultModule, ulong faultOffset, uint timestamp)
    {
        // Only the module count is always present; the code, fault location and OS appear only
        // when known, joined by full-width semicolons.
        var parts = new List<string>();
        if (code != 0) { parts.Add($"BugCheck 0x{code:X8}"); }
        parts.Add($"加载模块 {moduleCount} 个");
        if (faultModule is not null) { parts.Add($"故障指令位于 {faultModule}+0x{faultOffset:X}"); }
        if (osBuild is not null) { parts.Add($"OS {osBuild}"); }

        // TimeDateStamp is treated as Unix seconds and shown in local time; 0 leaves the suffix
        // out.
        var when = timestamp > 0
            ? $" · 记录于 {DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime:yyyy-MM-dd HH:mm}"
            : "";

        return $"转储解析：{string.Join("；", parts)}{when}";
    }

    /// <summary>
    /// 0x7A（KERNEL_DATA_INPAGE_ERROR）且 P2 为已知状态码时给出存储链路提示；
    /// 其余情况返回 null。
    /// </summary>
    private static string? BuildHint(uint code, IReadOnlyList<ulong> parameters)
    {
        // Only code 0x7A is considered, and parameters[1] is P2. For a kernel P2 of
        // 0xFFFFFFFFC000009C, DescribeStatus casts to 0xC000009C, finds it in its table, and the
        // hint is returned.
        if (code == 0x0000007A && parameters.Count >= 2)
        {
            var status = DescribeStatus(parameters[1]);
            if (status is not null)
            {
                return $"分页读盘失败，状态 {status}。这类崩溃发生在「从硬盘读回内存页」的路径上，问题通常在存储链路（数据线/接口/供电/盘体），不是内存。";
            }
        }
        return null;
    }

    /// <summary>
    /// NTSTATUS 说明。只写死几个与存储相关的常见值，
    /// 其余返回 null——Agent 不内嵌完整 NTSTATUS 表，也不该假装知道没见过的那些。
    /// </summary>
    public static string? DescribeStatus(ulong status) => (uint)status switch
    {
        0xC000000E => "STATUS_NO_SUCH_DEVICE（设备已从总线消失，典型掉盘/断连）",
        0xC0000006 => "STATUS_IN_PAGE_ERROR（分页读取失败）",
        0xC000009C => "STATUS_DEVICE_DATA_ERROR（磁盘数据错误，疑似坏道）",
        0xC000009D => "STATUS_DEVICE_NOT_CONNECTED（设备未连接）",
        0xC0000185 => "STATUS_IO_DEVICE_ERROR（设备 I/O 错误）",
        0xC0000011 => "STATUS_END_OF_FILE（读取越过文件末尾，多为文件系统/坏道）",
        _ => null
    };

    /// <summary>
    /// Keywords are matched as case-insensitive substrings; a name like storahci.sys hits both stor
    /// and ahci but is still listed once, since Any stops at the first match.
    /// </summary>
    private static readonly string[] StorageKeywords =
    [
        "stor",     // storport / storahci / stornvme / storufs——Windows 存储栈的统一特征
        "disk",     // disk.sys / diskpart
        "nvme",
        "ahci",
        "raid",
        "iastor",
        "ntfs",
        "volmgr",
        "partmgr",
        "scsi",
        "sdbus",
        "usbstor",
        "msiscsi",
        "spaceport",
        "refs",
        "fastfat",
        "exfat",
    ];
}
