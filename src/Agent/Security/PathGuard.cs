namespace Agent.Security;

/// <summary>
/// 清理目标的安全闸：盘符根、Windows 目录本身、System32/SysWOW64/WinSxS 及其下、Program Files、ProgramData、
/// Users 根、用户目录根、AppData 与 LocalAppData 根一律拒绝；其余（临时目录、各类缓存、AppData 下的文件夹）放行。
/// </summary>
public static class PathGuard
{
    public static bool IsCleanableTarget(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var p = Norm(path);
        // 盘符根（"C:"）、Unix 根（""）和相对路径都不是可清理目标。
        if (p.Length == 0 || (p.Length == 2 && p[1] == ':')) return false;
        // Only absolute forms pass: "C:/..." or a leading '/'. "C:Temp" and relative paths are
        // rejected.
        if (!(p.Length > 2 && p[1] == ':' && p[2] == '/') && !p.StartsWith('/')) return false;
        // ".." segments are refused, not resolved, so a path cannot climb out into a protected
        // folder.
        if (p.Split('/').Contains("..")) return false;
        var (exact, trees) = Protected();
        if (exact.Any(x => p.Equals(x, StringComparison.OrdinalIgnoreCase))) return false;
        return !trees.Any(t => p.Equals(t, StringComparison.OrdinalIgnoreCase)
                               || p.StartsWith(t + "/", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Example: " C:\Temp\Cache\ " becomes "C:/Temp/Cache". Case is kept; callers compare ignoring
    /// case.
    /// </summary>
    private static string Norm(string path) => path.Trim().Replace('\\', '/').TrimEnd('/');

    private static (List<string> exact, List<string> trees) Protected()
    {
        static string F(Environment.SpecialFolder f) => Environment.GetFolderPath(f);
        // The fallback keeps the Windows entries non-empty when the special folder cannot be
        // resolved.
        var windows = F(Environment.SpecialFolder.Windows) is { Length: > 0 } w ? w : @"C:\Windows";
        var profile = F(Environment.SpecialFolder.UserProfile);
        var local = F(Environment.SpecialFolder.LocalApplicationData);
        var exact = new List<string>
        {
            windows, @"C:\Windows",
            F(Environment.SpecialFolder.ProgramFiles), F(Environment.SpecialFolder.ProgramFilesX86),
            @"C:\Program Files", @"C:\Program Files (x86)",
            F(Environment.SpecialFolder.CommonApplicationData), @"C:\ProgramData",
            @"C:\Users", profile, Path.GetDirectoryName(profile) ?? "",
            local, F(Environment.SpecialFolder.ApplicationData), Path.GetDirectoryName(local) ?? "",
        };
        var trees = new List<string>();
        foreach (var root in new[] { windows, @"C:\Windows" })
            trees.AddRange(new[] { "System32", "SysWOW64", "WinSxS" }.Select(n => Path.Combine(root, n)));
        trees.Add(F(Environment.SpecialFolder.System));
        trees.Add(F(Environment.SpecialFolder.SystemX86));
        // Empty entries are dropped before and after Norm; an empty tree root would make every
        // path starting with '/' protected.
        return (exact.Where(x => x.Length > 0).Select(Norm).ToList(),
                trees.Where(x => x.Length > 0).Select(Norm).Where(x => x.Length > 0).ToList());
    }
}
