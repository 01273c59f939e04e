namespace Agent.System;

/// <summary>
/// 一处可能让已禁用服务复活的来源。Kind：task（计划任务）/ run（Run 启动项）/ service（同程序的其它服务）/
/// recovery（服务的失败恢复动作）。Name 为任务路径、值名或服务名；Location 为其所在位置；Detail 为命令或说明。
/// </summary>
public sealed record RevivalSource(string Kind, string Name, string Location, string Detail);
