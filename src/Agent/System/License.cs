/*
 * Declares two immutable data records for license details and reinstall advice; neither validates
 * its values.
 */
using Agent.Security;
using System;
using System.Collections.Generic;

namespace Agent.System;


/// <summary>
/// Record equality compares the Advice and Actions lists as objects, not element by element.
/// </summary>
public sealed record LicenseInfo(
    string ProductName,
    string EditionId,
    string EditionLabel,
    string Version,
    string Build,
    bool Activated,
    string StatusText,
    int GraceDays,
    string Channel,
    string ChannelText,
    string KeyTail,
    string KmsServer,
    IReadOnlyList<string> Advice,
    IReadOnlyList<LicenseAction> Actions);

/// <summary>
/// Every value is stored as given; nothing here checks TargetEditionHint against EditionId.
/// </summary>
public sealed record ReinstallLicenseAdvice(
    string EditionId,
    string EditionLabel,
    string Channel,
    string ChannelText,
    bool MustMatchEdition,
    string TargetEditionHint,
    IReadOnlyList<string> Tips);
