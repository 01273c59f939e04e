using System;
using System.Collections.Generic;

namespace Agent.System;

/// <summary>
/// 反馈数据报告。
/// </summary>
public sealed record FeedbackReport(
    string Version,
    string InstallId,
    DateTime GeneratedAt,
    DateTime? FirstAt,
    int TotalEvents,
    IReadOnlyList<FeatureStat> Features,
    IReadOnlyList<MetricTrend> Metrics,
    IReadOnlyList<ErrorStat> Errors,
    IReadOnlyList<FeedbackEvent> Feedbacks,
    IReadOnlyList<string> Insights);

/// <summary>
/// 反馈同步配置。
/// </summary>
public sealed record FeedbackConfig(bool Enabled = true, string Endpoint = "");
