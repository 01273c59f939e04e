/*
 * Turns Base64URL text into standard Base64 by mapping '-' and '_' back and padding by length mod
 * 4 (six characters get "=="), then decodes it.
 */
namespace SysOptimizer.Licensing;

/// <summary>Base64URL 解码：接受 '-'/'_' 与省略的填充；格式不对抛 <see cref="FormatException"/>。</summary>
internal static class Base64Url
{
    public static byte[] Decode(string text)
    {
        var s = text.Trim().Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
            case 1: throw new FormatException("Base64URL 长度无效。");
        }
        return Convert.FromBase64String(s);
    }
}
