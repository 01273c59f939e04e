namespace Agent.Security;

/// <summary>程序日志：按行追加到 <c>%LocalAppData%\SysOptimizer\agent.log</c>。写失败安静忽略，绝不影响主流程。</summary>
public static class AppLog
{
    private static readonly object Sync = new();

    /// <summary>每次写入时解析，跟随当前用户的本地应用数据目录。</summary>
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysOptimizer", "agent.log");

    public static void Info(string message) => Write("INFO", message, null);
    public static void Warn(string message) => Write("WARN", message, null);
    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        try
        {
            // Only the exception's type name and message are written; stack trace and inner
            // exceptions are left out.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}"
                       + (ex is null ? "" : $" | {ex.GetType().Name}: {ex.Message}") + Environment.NewLine;
            var path = FilePath;
            // Serializes writers within this process so lines don't interleave; other processes
            // writing the same file are not covered.
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, line);
            }
        }
        catch { }
    }
}
