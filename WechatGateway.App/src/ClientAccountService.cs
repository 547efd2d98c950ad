/*
 * Signs the desktop client into a remote account API, keeps the resulting session on disk through
 * the entitlement store, and opens account web pages in the default browser. LoginAsync posts the
 * credentials with a stored device id and the workbench name. RefreshAsync posts to the sync
 * endpoint with the saved bearer token. Both build a ClientAccountSession from the reply, stamp it
 * with the current UTC time and save it. A 401 reply yields null, and on refresh it also deletes
 * the stored session. Other error statuses throw, and LogoutAsync deletes the local session
 * whatever the server call does.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using WechatGateway.Storage;

namespace WechatGateway.App;

internal sealed class ClientAccountService(string rootDirectory)
{
    private readonly ClientEntitlementStore _store = new(rootDirectory);

    /// <summary>
    /// The base address comes from an environment variable when it is set, otherwise from a
    /// built-in default; one client serves every call on this instance.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("ZALVAZO_ACCOUNT_API") ?? "https://api.gateway-account.example")
    };

    public async Task<ClientAccountSession?> LoginAsync(
        string email,
        string password,
        string workbench,
        CancellationToken cancellationToken)
    {
        // GetOrCreate means the first login creates the device id and later logins send the same
        // one.
        var deviceId = _store.GetOrCreateDeviceId();
        using var response = await _http.PostAsJsonAsync(
            "/api/client/login",
            new { email, password, deviceId, deviceName = Environment.MachineName, workbench },
            cancellationToken);
        // Rejected credentials return null without saving anything; any other non-success status
        // throws at the next check.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        // A JSON body that deserializes to null is treated as a malformed reply rather than
        // returned.
        var result = await response.Content.ReadFromJsonAsync<ClientLoginResult>(cancellationToken)
            ?? throw new InvalidDataException("Invalid login response.");
        var session = new ClientAccountSession(
            result.ClientToken,
            result.User.Email,
            result.Subscription.Plan,
            result.Subscription.RemainingDays,
            result.Subscription.ExpiresAt,
            DateTimeOffset.UtcNow,
            result.Device.Id,
            result.Device.Name,
            result.Device.Count,
            result.Device.Limit);
        Save(session);
        return session;
    }

    public ClientAccountSession? Read() => _store.Read();

    public async Task<ClientAccountSession?> RefreshAsync(
        ClientAccountSession session,
        string workbench,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/client/sync")
        {
            Content = JsonContent.Create(new { workbench })
        };
        request.Headers.Authorization = new("Bearer", session.Token);
        using var response = await _http.SendAsync(request, cancellationToken);
        // The server no longer accepts the stored token, so the local session is removed and is
        // not reused.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            Delete();
            return null;
        }

        response.EnsureSuccessStatusCode();
        var me = await response.Content.ReadFromJsonAsync<ClientMe>(cancellationToken)
            ?? throw new InvalidDataException("Invalid account response.");
        // The sync reply carries no token, so the existing token is kept while every other field
        // is replaced.
        var refreshed = new ClientAccountSession(
            session.Token,
            me.User.Email,
            me.Subscription.Plan,
            me.Subscription.RemainingDays,
            me.Subscription.ExpiresAt,
            DateTimeOffset.UtcNow,
            me.Device.Id,
            me.Device.Name,
            me.Device.Count,
            me.Device.Limit);
        Save(refreshed);
        return refreshed;
    }

    public async Task LogoutAsync(ClientAccountSession session, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/client/logout");
        request.Headers.Authorization = new("Bearer", session.Token);
        // Because Delete is in finally, the local session is removed even if the request throws or
        // is cancelled; the response status is not inspected.
        try
        {
            using var response = await _http.SendAsync(request, cancellationToken);
        }
        finally
        {
            Delete();
        }
    }

    public void Delete() => _store.Delete();

    public void OpenRegistration()
    {
        OpenWebPath("/login?mode=register");
    }

    public void OpenAccountCenter()
    {
        OpenWebPath("/dashboard");
    }

    /// <summary>
    /// TrimEnd avoids a double slash: a base ending in "/" plus "/dashboard" yields one slash.
    /// UseShellExecute is needed for the OS to open a URL with its default handler.
    /// </summary>
    private static void OpenWebPath(string path)
    {
        var web = Environment.GetEnvironmentVariable("ZALVAZO_ACCOUNT_WEB") ?? "https://gateway-account.example";
        Process.Start(new ProcessStartInfo(web.TrimEnd('/') + path) { UseShellExecute = true });
    }

    private void Save(ClientAccountSession session)
    {
        _store.Save(session);
    }

    /// <summary>
    /// These positional records are the JSON shapes read by ReadFromJsonAsync; User.Id and
    /// Device.Workbench are read but not copied into the session.
    /// </summary>
    private sealed record ClientLoginResult(
        string ClientToken,
        LoginUser User,
        LoginDevice Device,
        LoginSubscription Subscription);

    private sealed record LoginUser(string Id, string Email);

    private sealed record LoginSubscription(string Plan, DateTimeOffset? ExpiresAt, int RemainingDays);

    private sealed record LoginDevice(string Id, string Name, string Workbench, int Count, int Limit);

    /// <summary>
    /// This is the same shape as the login reply, but without a client token.
    /// </summary>
    private sealed record ClientMe(
        LoginUser User,
        LoginDevice Device,
        LoginSubscription Subscription);
}
