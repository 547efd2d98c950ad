/*
 * Picks proxy URLs from environment variables for the Codex and iLink connections and builds the
 * iLink HTTP handler. Codex checks five names in priority order; iLink reads only its dedicated
 * variable, so general proxy variables never affect it. Values are normalized to absolute http,
 * https or socks5 URLs, and null means no proxy.
 */
using System.Net;
using System.Net.Http;

namespace WechatGateway.Host;

public static class GatewayProxyConfiguration
{
    private static readonly string[] CodexVariableNames =
    [
        "WECHAT_GATEWAY_CODEX_PROXY_URL",
        "WECHAT_GATEWAY_PROXY_URL",
        "ALL_PROXY",
        "HTTPS_PROXY",
        "HTTP_PROXY"
    ];

    private static readonly string[] IlinkVariableNames =
    [
        "WECHAT_GATEWAY_ILINK_PROXY_URL"
    ];

    public static string? ResolveCodexProxy(Func<string, string?>? readVariable = null)
    {
        return Resolve(CodexVariableNames, readVariable);
    }

    public static string? ResolveIlinkProxy(Func<string, string?>? readVariable = null)
    {
        return Resolve(IlinkVariableNames, readVariable);
    }

    public static string? NormalizeProxyUrl(string? proxyUrl)
    {
        if (string.IsNullOrWhiteSpace(proxyUrl)) return null;

        var trimmed = proxyUrl.Trim();
        if (!trimmed.Contains("://", StringComparison.Ordinal))
        {
            trimmed = $"http://{trimmed}";
        }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https" or "socks5"))
        {
            return null;
        }

        return uri.AbsoluteUri;
    }

    private static string? Resolve(
        IEnumerable<string> variableNames,
        Func<string, string?>? readVariable)
    {
        readVariable ??= Environment.GetEnvironmentVariable;
        // Only the first non-blank value is used; if it fails normalization, the result is null
        // and later names are not tried.
        var rawValue = variableNames
            .Select(readVariable)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        return string.IsNullOrWhiteSpace(rawValue) ? null : NormalizeProxyUrl(rawValue);
    }

    /// <summary>
    /// Blank means WinHttp with proxying disabled, so system proxy settings are ignored; socks5
    /// goes to SocketsHttpHandler, other schemes to WinHttp with a custom proxy.
    /// </summary>
    public static HttpMessageHandler CreateIlinkHandler(string? proxyUrl)
    {
        if (string.IsNullOrWhiteSpace(proxyUrl))
        {
            return new WinHttpHandler
            {
                WindowsProxyUsePolicy = WindowsProxyUsePolicy.DoNotUseProxy
            };
        }

        // Expects an absolute URL, such as NormalizeProxyUrl returns; otherwise the Uri
        // constructor throws.
        var proxyEndpoint = new Uri(proxyUrl, UriKind.Absolute);
        var proxy = new WebProxy(proxyEndpoint);
        if (string.Equals(proxyEndpoint.Scheme, "socks5", StringComparison.OrdinalIgnoreCase))
        {
            return new SocketsHttpHandler
            {
                Proxy = proxy,
                UseProxy = true
            };
        }

        return new WinHttpHandler
        {
            Proxy = proxy,
            WindowsProxyUsePolicy = WindowsProxyUsePolicy.UseCustomProxy
        };
    }
}
