using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace Agent.System;

/// <summary>
/// フィードバックイベント（種類・名前・値・単位・成否・メッセージ）。
/// </summary>
public sealed record FeedbackEvent(
    DateTime At,
    string Kind,
    string Name,
    double? Value = null,
    string? Unit = null,
    bool? Ok = null,
    string? Message = null);

/// <summary>
/// 機能の使用・失敗・応答時間。
/// </summary>
public sealed record FeatureStat(
    string Name,
    int Uses,
    int Errors,
    DateTime LastAt,
    double AvgMs,
    double RecentAvgMs);

/// <summary>
/// 数値キーの時系列トレンド。
/// </summary>
public sealed record MetricTrend(
    string Name,
    string Unit,
    double Latest,
    double? Previous,
    double? Delta,
    double Min,
    double Max,
    double Avg,
    double Sum,
    int Samples);

/// <summary>
/// エラーパターン。
/// </summary>
public sealed record ErrorStat(string Name, string Message, int Count, DateTime LastAt);
