using System.Text;

namespace Agent.Security;

/// <summary>原子写文件：先写同目录临时文件，再整体替换目标，避免断电/崩溃留下半截文件。失败抛出异常。</summary>
public static class AtomicFile
{
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

    public static void WriteAllText(string path, string contents, Encoding? encoding = null)
    {
        var full = Path.GetFullPath(path);
        var dir = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Same folder as the target, so the move stays on one volume; the random suffix keeps
        // parallel writers' temp files apart.
        var tmp = full + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            File.WriteAllText(tmp, contents, encoding ?? Utf8NoBom);
            File.Move(tmp, full, overwrite: true);
        }
        finally
        {
            // Only leaves something to delete when the write or the move failed.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    public static void WriteAllLines(string path, IEnumerable<string> lines, Encoding? encoding = null)
        => WriteAllText(path, string.Concat(lines.Select(l => l + Environment.NewLine)), encoding);
}
