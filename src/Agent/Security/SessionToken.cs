using System.Security.Cryptography;
using System.Text;

namespace Agent.Security;

/// <summary>本进程的会话令牌：启动时随机生成，写请求经 <c>X-Sys-Token</c> 出示，常量时间比较。</summary>
public sealed class SessionToken
{
    public static SessionToken Current { get; } = new();

    /// <summary>
    /// 32 random bytes become a 64-character lowercase hex string, new on every process start.
    /// </summary>
    public string Value { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    private SessionToken() { }

    /// <summary>空令牌一律拒绝。</summary>
    public bool Verify(string? token)
    {
        if (string.IsNullOrEmpty(token)) return false;
        // Tokens of a different length simply return false.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(Value));
    }
}
