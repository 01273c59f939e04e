using System.Security.Principal;

namespace Agent.Security;

/// <summary>当前进程是否以管理员身份运行。</summary>
public static class AdminService
{
    /// <summary>判断不了（非 Windows、取身份失败）时按非管理员处理。</summary>
    public static bool IsAdministrator()
    {
        if (!OperatingSystem.IsWindows()) return false;
        // GetCurrent or the role check can throw; any failure reads as not administrator.
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }
}
