/*
 * Supplies the RSA modulus and exponent for signature checks: the built-in constants, unless test
 * hooks are active and provide both test values, which then replace the pair together.
 */
namespace SysOptimizer.Licensing;

/// <summary>
/// 验签公钥（RSA，Base64URL）。厂商公钥不随源码分发：常量为空时验签报“公钥未配置或已损坏”，按体验规则运行。
/// 仅在测试模式（<see cref="LicenseTestHooks.Active"/>）下，测试自己的一对公钥可成对替换它。
/// </summary>
internal static class PublicKey
{
    private const string Modulus = "";
    private const string Exponent = "";

    private static bool TestKey => LicenseTestHooks.Active
        && LicenseTestHooks.PublicModulus is not null && LicenseTestHooks.PublicExponent is not null;

    public static string EffectiveModulus => TestKey ? LicenseTestHooks.PublicModulus! : Modulus;
    public static string EffectiveExponent => TestKey ? LicenseTestHooks.PublicExponent! : Exponent;
}
