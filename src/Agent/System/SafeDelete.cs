using System.Runtime.InteropServices;

namespace Agent.System;

/// <summary>
/// 系统安全的"删除"封装：把文件/文件夹移入系统回收站而不是永久删除。
///
/// 本实现使用 SHFileOperation + FOF_ALLOWUNDO → 系统回收站，可恢复。
///
/// 设计要点：
/// 1) <b>批量</b>：一条命令带多个路径（≤ 512 条或 ~24KB 自动分片）。
/// 2) <b>路径长度</b>：单路径 ≤ <see cref="MaxPathLength"/>（240），超长路径不纳入。
/// 3) <b>回收站</b>（FOF_ALLOWUNDO=0x40）：可恢复。
/// </summary>
public static class SafeDelete
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    // wFunc
    private const uint FO_DELETE = 0x3;
    // fFlags
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040; // 可恢复 → 系统回收站
    private const ushort FOF_NOERRORUI = 0x0400;

    /// <summary>单路径安全上限（低于 Win32 MAX_PATH 260）。</summary>
    public const int MaxPathLength = 240;

    /// <summary>批量命令字符预算（保守，给 shell32 解析留余量）。</summary>
    private const int BatchCharBudget = 24_576;

    // ── 安全删除：走系统回收站（可恢复）────────────────────────
    /// <summary>把单个路径移入回收站；失败返回 false。</summary>
    public static bool MoveToRecycleBin(string path) =>
        MoveToRecycleBin(new[] { path }) == 1;

    /// <summary>
    /// 批量移入系统回收站（可恢复）。每个分片一条 SHFileOperation（路径分隔 \0、双 \0 结尾、
    /// FOF_ALLOWUNDO、FOF_SILENT|FOF_NOCONFIRMATION|FOF_NOERRORUI）；返回成功分片内的路径数。
    /// 空白路径与超长路径不处理。
    /// </summary>
    public static int MoveToRecycleBin(IEnumerable<string> paths)
    {
        int moved = 0;
        foreach (var chunk in ChunkPaths(paths))
        {
            // 单一分片一次事务
            var buf = string.Join('\0', chunk.Select(Normalize)) + '\0' + '\0';
            try
            {
                // hwnd stays zero and pTo stays null, because FO_DELETE needs no target.
                var file_op = new SHFILEOPSTRUCT
                {
                    wFunc = FO_DELETE,
                    pFrom = buf,
                    fFlags = (ushort)(FOF_SILENT | FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_NOERRORUI),
                };
                int r = SHFileOperation(ref file_op);
                if (r == 0)
                    moved += chunk.Count;
            }
            catch
            {
                // 单片异常 → 继续下一片
                continue;
            }
        }
        return moved;
    }

    /// <summary>
    /// 按输入顺序分片：单片 ≤ <see cref="BatchCharBudget"/> 字符且 ≤ 512 条；
    /// 空白路径与超过 <see cref="MaxPathLength"/> 的路径被跳过。
    /// </summary>
    public static List<List<string>> ChunkPaths(IEnumerable<string> paths)
    {
        var chunks = new List<List<string>>();
        List<string>? current = null;
        int chars = 0;
        foreach (var p in paths)
        {
            if (string.IsNullOrWhiteSpace(p)) continue;
            // Over-length paths are dropped without notice, so they are neither moved nor counted
            // in the result.
            if (p.Length > MaxPathLength) continue;
            int add = p.Length + 1; // 每个元素后跟 \0
            // A new chunk starts on the first path, when the budget would be exceeded, or at 512
            // entries. With 239-char paths (240 with \0), 102 fit in 24,480 chars and the 103rd
            // starts a new chunk. With 20-char paths, the 512-entry cap is reached first.
            if (current == null || chars + add > BatchCharBudget || current.Count >= 512)
            {
                // 512 条保守上限
                current = new List<string>();
                chunks.Add(current);
                chars = 0;
            }
            current.Add(p);
            chars += add;
        }
        return chunks;
    }

    /// <summary>标准化：去尾斜杠，使拼接后仅保留单个 \0 分隔与终止。</summary>
    private static string Normalize(string p) =>
        p.TrimEnd('\\', '/');

    /// <summary>
    /// <see cref="SHFileOperation"/> 的 C# 结构映射。<br />
    /// pFrom/pTo 采用 LPWSTR 布局，自动交由 Marshal 处理 Unicode 编码。
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        /// <summary>
        /// Field order must match the native SHFILEOPSTRUCT. The bool marshals as a 4-byte BOOL.
        /// </summary>
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string pTo;
        public ushort fFlags;
        public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string lpszProgressTitle;
    }
}
