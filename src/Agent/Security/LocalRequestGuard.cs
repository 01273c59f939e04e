namespace Agent.Security;

/// <summary>本地请求守卫：只认本代理自己的源 http://127.0.0.1:8787 / http://localhost:8787。</summary>
public static class LocalRequestGuard
{
    public const int Port = 8787;
    private static readonly string[] Hosts = { "127.0.0.1:" + Port, "localhost:" + Port };

    /// <summary>Host 头必须是本代理自己的地址（防 DNS 重绑定）。</summary>
    public static bool IsAllowedHost(string? host)
        => !string.IsNullOrWhiteSpace(host) && Hosts.Any(h => h.Equals(host.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// 写请求的来源：有 Origin 看 Origin，没有再看 Referer；两者都没有（非浏览器客户端）时放行，由会话令牌把关。
    /// </summary>
    public static bool IsAllowedOrigin(string? origin, string? referer)
    {
        if (!string.IsNullOrWhiteSpace(origin)) return IsOwnOrigin(origin);
        if (!string.IsNullOrWhiteSpace(referer)) return IsOwnOrigin(referer);
        // Requests with neither header pass here, so callers must still check the session token
        // for them.
        return true;
    }

    private static bool IsOwnOrigin(string value)
    {
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)) return false;
        return uri.Scheme == Uri.UriSchemeHttp && IsAllowedHost(uri.Authority);
    }
}
