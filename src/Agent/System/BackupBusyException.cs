/*
 * Sealed exception type that only forwards its message to Exception.
 */
namespace Agent.System;

public sealed class BackupBusyException : Exception
{
    public BackupBusyException(string message) : base(message) { }
}
