/*
 * Exposes system information by delegating each request to the injected SystemInfoService.
 */
using Agent.System;

namespace Agent.Core;

public sealed class AgentOrchestrator
{
    private readonly SystemInfoService _sys;

    public AgentOrchestrator(SystemInfoService sys) => _sys = sys;

    public SystemInfo GetSystemInfo() => _sys.Get();
}
