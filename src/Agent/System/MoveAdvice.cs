/*
 * Defines move-advice classes and a record pairing a class with a category, an optional warning
 * and a note.
 */
namespace Agent.System;

/// <summary>搬家建议的分类。</summary>
public enum MoveClass
{
    TooRisky,
    Clean,
    StopServiceFirst,
    SafeAuto,
    UserConfirm,
    Core,
    App
}

/// <summary>搬家建议项。</summary>
public sealed record MoveAdvice(MoveClass Class, string Category, string? Warn, string? Note);
