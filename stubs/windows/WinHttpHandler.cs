// Stand-in for System.Net.Http.WinHttpHandler (a Windows-only package), compiled only when not
// building on Windows: forwards to a SocketsHttpHandler that honours Proxy and
// WindowsProxyUsePolicy (DoNotUseProxy, UseCustomProxy).
using System.Net;

namespace System.Net.Http;

internal enum WindowsProxyUsePolicy
{
    DoNotUseProxy,
    UseCustomProxy
}

internal sealed class WinHttpHandler : DelegatingHandler
{
    private readonly object gate = new();

    public IWebProxy? Proxy { get; set; }

    public WindowsProxyUsePolicy WindowsProxyUsePolicy { get; set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        lock (gate)
        {
            InnerHandler ??= new SocketsHttpHandler
            {
                UseProxy = WindowsProxyUsePolicy == WindowsProxyUsePolicy.UseCustomProxy,
                Proxy = WindowsProxyUsePolicy == WindowsProxyUsePolicy.UseCustomProxy ? Proxy : null
            };
        }

        return base.SendAsync(request, cancellationToken);
    }
}
