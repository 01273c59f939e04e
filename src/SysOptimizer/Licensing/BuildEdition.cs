/*
 * Fixes this build's edition as Enterprise, with its code and display name.
 */
namespace SysOptimizer.Licensing;

public static class BuildEdition
{
    public const Edition Value = Edition.Enterprise;
    public const string Code = "ENTERPRISE";
    public const string Name = "企业款";
}
