/*
 * Drives the Windows Service Control Manager through advapi32 to change a service's start type,
 * start it, stop it, or check whether it is running. Each public method opens the manager with
 * connect rights and then opens the named service with only the rights its one call needs. It
 * makes that call and closes both handles in nested finally blocks, service first and manager
 * second. Failures come back as an (ok, error) pair whose text LastError builds from the thread's
 * last Win32 error, so no exception is thrown. IsRunning reports every failure as false.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace Agent.System;

/// <summary>
/// 服务启用/禁用/启动/停止 —— 直接 P/Invoke advapi32 操作 SCM，不唤起 sc.exe 子进程。
/// 原生 SCM 操作需要管理员权限。
/// </summary>
internal static class ServiceControl
{
    /// <summary>
    /// Access masks for the open calls; the rights are combined per operation, e.g. SetStartType
    /// asks for SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG = 0x0003.
    /// </summary>
    private const uint SC_MANAGER_CONNECT = 0x0001;
    private const uint SERVICE_QUERY_CONFIG = 0x0001;
    private const uint SERVICE_CHANGE_CONFIG = 0x0002;
    private const uint SERVICE_QUERY_STATUS = 0x0004;
    private const uint SERVICE_START = 0x0010;
    private const uint SERVICE_STOP = 0x0020;

    // ChangeServiceConfig 对不修改的字段传此值。
    private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;

    /// <summary>
    /// Start-type values written by SetStartType; they are the same numbers, 2 and 4, that
    /// ServiceManagerService reads from the registry Start value.
    /// </summary>
    private const uint SERVICE_AUTO_START = 0x00000002;
    private const uint SERVICE_DISABLED = 0x00000004;
    /// <summary>
    /// Control code sent through ControlService in Stop.
    /// </summary>
    private const uint SERVICE_CONTROL_STOP = 0x00000001;

    /// <summary>
    /// SetLastError = true makes the marshaller keep each call's error so Marshal.GetLastWin32Error
    /// can read it afterwards.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(IntPtr scm, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// 修改服务的启动类型（auto / disabled）。
    /// 其余字段传 SERVICE_NO_CHANGE / null，保持不变。
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ChangeServiceConfig(
        IntPtr service,
        uint serviceType,
        uint startType,
        uint errorControl,
        string? binaryPath,
        string? loadOrderGroup,
        IntPtr tagId,
        string? dependencies,
        string? serviceStartName,
        string? password,
        string? displayName);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartService(
        IntPtr service,
        uint argc,
        IntPtr argv);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(
        IntPtr service,
        uint control,
        ref SERVICE_STATUS status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(
        IntPtr service,
        ref SERVICE_STATUS status);

    /// <summary>
    /// Must run right after the failing call, before any other SetLastError import overwrites the
    /// code; 0 yields a generic text, otherwise the system message plus the code, e.g. code 5 gives
    /// its message followed by （Win32 5）.
    /// </summary>
    private static string LastError()
    {
        int code = Marshal.GetLastWin32Error();
        if (code == 0) return "未知错误";
        try { return new Win32Exception(code).Message + $"（Win32 {code}）"; }
        catch { return $"Win32 错误 {code}"; }
    }

    /// <summary>禁用/启用 自启动（Start 类型改写）。auto=服务自动启动，!auto=禁用。</summary>
    public static (bool ok, string error) SetStartType(string name, bool auto)
    {
        // The manager handle only needs connect access for OpenService; the operation rights are
        // requested on the service handle.
        IntPtr scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (scm == IntPtr.Zero)
            return (false, "无法打开服务控制管理器：" + LastError());
        try
        {
            // Fails for an unknown name or missing rights; the early return still runs the outer
            // finally, so scm is closed.
            IntPtr svc = OpenService(scm, name, SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG);
            if (svc == IntPtr.Zero)
                return (false, "无法打开服务 " + name + "：" + LastError());
            try
            {
                // auto=true writes 2 and false writes 4, so enabling always makes the service
                // automatic, even if it used another start type before being disabled.
                bool okFlag = ChangeServiceConfig(
                    svc,
                    SERVICE_NO_CHANGE,
                    auto ? SERVICE_AUTO_START : SERVICE_DISABLED,
                    SERVICE_NO_CHANGE,
                    null, null, IntPtr.Zero, null, null, null, null);
                // LastError is read here, before the finally's CloseServiceHandle can replace the
                // thread's last error.
                return okFlag ? (true, "") : (false, LastError());
            }
            finally { CloseServiceHandle(svc); }
        }
        finally { CloseServiceHandle(scm); }
    }

    /// <summary>启动单一服务实例。</summary>
    public static (bool ok, string error) Start(string name)
    {
        IntPtr scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (scm == IntPtr.Zero)
            return (false, "无法打开服务控制管理器：" + LastError());
        try
        {
            IntPtr svc = OpenService(scm, name, SERVICE_START | SERVICE_QUERY_STATUS);
            if (svc == IntPtr.Zero)
                return (false, "无法打开服务 " + name + "：" + LastError());
            try
            {
                // ERROR_SERVICE_ALREADY_RUNNING(1056) 或 ERROR_SERVICE_DISABLED(1058)，不计失败
                if (StartService(svc, 0, IntPtr.Zero)) return (true, "");
                // The code is captured immediately after StartService; 1058 counts as success, so
                // ok=true does not mean the service is running.
                int code = Marshal.GetLastWin32Error();
                if (code == 1056 /* ERROR_SERVICE_ALREADY_RUNNING */
                 || code == 1058 /* ERROR_SERVICE_DISABLED */)
                    return (true, "");
                // No native call happens between the check and here, so LastError re-reads the
                // same code.
                return (false, LastError());
            }
            finally { CloseServiceHandle(svc); }
        }
        finally { CloseServiceHandle(scm); }
    }

    /// <summary>停止单一服务实例。</summary>
    public static (bool ok, string error) Stop(string name)
    {
        IntPtr scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (scm == IntPtr.Zero)
            return (false, "无法打开服务控制管理器：" + LastError());
        try
        {
            IntPtr svc = OpenService(scm, name, SERVICE_STOP | SERVICE_QUERY_STATUS);
            if (svc == IntPtr.Zero)
                return (false, "无法打开服务 " + name + "：" + LastError());
            try
            {
                // ControlService fills this with the service's status, but the value is not used.
                SERVICE_STATUS stateObj = default;
                // ControlService returns once the stop request is accepted; the service may still
                // be stopping when this reports success.
                if (ControlService(svc, SERVICE_CONTROL_STOP, ref stateObj)) return (true, "");
                // ERROR_SERVICE_NOT_ACTIVE(1062) = 已停止，不算失败
                if (Marshal.GetLastWin32Error() == 1062 /* ERROR_SERVICE_NOT_ACTIVE */)
                    return (true, "");
                return (false, LastError());
            }
            finally { CloseServiceHandle(svc); }
        }
        finally { CloseServiceHandle(scm); }
    }

    /// <summary>查询服务是否正在运行（SERVICE_RUNNING=4）。</summary>
    public static bool IsRunning(string name)
    {
        // Any failure, including a missing service, returns false, so false does not tell stopped
        // apart from inaccessible.
        IntPtr scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (scm == IntPtr.Zero) return false;
        try
        {
            IntPtr svc = OpenService(scm, name, SERVICE_QUERY_STATUS);
            if (svc == IntPtr.Zero) return false;
            try
            {
                SERVICE_STATUS stateObj = default;
                // The && short-circuit means dwCurrentState is only read after a successful query.
                return QueryStatus(svc, ref stateObj) && stateObj.dwCurrentState == 4;
            }
            finally { CloseServiceHandle(svc); }
        }
        finally { CloseServiceHandle(scm); }
    }

    private static bool QueryStatus(IntPtr svc, ref SERVICE_STATUS status)
    {
        return QueryServiceStatus(svc, ref status);
    }

    /// <summary>
    /// Seven DWORD fields in native order with sequential layout; the struct is passed by ref so
    /// the native side writes into it.
    /// </summary>
    private struct SERVICE_STATUS
    {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
    }
}
