/*
 * Immutable records reporting reload readiness: OS recommendations and a list of named checks,
 * each with a status and detail.
 */
using System.Collections.Generic;

namespace Agent.System;

public sealed record ReloadCheck(string Name, string Status, string Detail);

public sealed record ReloadReadiness(
    bool Win11Supported,
    string CurrentOs,
    string RecommendedOs,
    string RecommendedEdition,
    IReadOnlyList<ReloadCheck> Checks);
