/*
 * Enumerations naming editions, license tiers with fixed numeric values, policy modes and license
 * states.
 */
namespace SysOptimizer.Licensing;

public enum Edition { Personal, Enterprise }
public enum LicenseTier { Trial = 0, Free = 1, Pro = 2, Enterprise = 3 }
public enum PolicyMode { Degraded, HardLock }

public enum LicenseState
{
    Trial, Licensed, Expired, Invalid, ClockRolledBack, QuotaExhausted,
    EditionMismatch, ResetDetected, TrialExpired
}
