namespace Agent.System;

/// <summary>防复活处理结果：摘要、逐项已做的动作，以及失败项的提醒（无失败为 null）。</summary>
public sealed record RevivalGuardResult(string Message, IReadOnlyList<string> Actions, string? Warning);
