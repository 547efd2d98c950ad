/*
 * Runs ClientAccountService against an account stub process, and the stub's /control endpoints
 * change server-side state between calls. Each test gets a temporary root for the saved session,
 * and the stub's URL is placed in ZALVAZO_ACCOUNT_API. The tests check that sign-in, refresh and
 * sign-out keep the session saved under that root in step with what the server reports.
 */
using System.Net.Http.Json;
using WechatGateway.App;

namespace WechatGateway.Tests;

/// <summary>
/// The App's ClientAccountService (its source compiled in) against the account stand-in.
/// </summary>
[Collection("Processes")]
public sealed class ClientAccountServiceTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds one instance per test, so each test reads and writes its own session folder,
    /// and DisposeAsync deletes it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("wechatgateway-account-").FullName;
    private ChildProcess? stub;
    /// <summary>
    /// Starts as an unbound client so that DisposeAsync always has something to dispose.
    /// InitializeAsync replaces it with a client pointed at the stub.
    /// </summary>
    private HttpClient control = new();

    public async Task InitializeAsync()
    {
        // With port 0 the stub picks a free port. The wait ends on the line starting with
        // "listening ", and the rest of that line is the base URL.
        var (process, line) = await ChildProcess.StartAsync(
            "WechatGateway.AccountStub", text => text.StartsWith("listening ", StringComparison.Ordinal), null, "--port", "0");
        stub = process;
        var baseUrl = line["listening ".Length..];
        control = new HttpClient { BaseAddress = new Uri(baseUrl) };
        // This is set before any ClientAccountService is built, so the service under test talks to
        // this stub. The variable is process-wide.
        Environment.SetEnvironmentVariable("ZALVAZO_ACCOUNT_API", baseUrl);
        await ControlAsync("/control/users", new { email = "user@example.com", password = "right-password" });
    }

    public async Task DisposeAsync()
    {
        control.Dispose();
        if (stub is not null) await stub.DisposeAsync();
        Directory.Delete(root, recursive: true);
    }

    /// <summary>
    /// A non-success status throws, so a rejected control call fails the test instead of silently
    /// leaving the server unchanged.
    /// </summary>
    private async Task ControlAsync(string path, object body) =>
        (await control.PostAsJsonAsync(path, body)).EnsureSuccessStatusCode();

    [Fact]
    public async Task SignInRefreshAndSignOutKeepTheSavedSessionInStep()
    {
        var service = new ClientAccountService(root);
        // A failed login returns null and must not write a session file.
        Assert.Null(await service.LoginAsync("user@example.com", "wrong-password", "codex", default));
        Assert.Null(service.Read());

        var session = await service.LoginAsync("user@example.com", "right-password", "codex", default);
        Assert.NotNull(session);
        Assert.Equal("free", session.Plan);
        Assert.False(session.HasBidirectionalAccess);
        Assert.Equal(session, service.Read());

        // Only the test's own control call makes the plan paid; a refresh brings it in.
        await ControlAsync("/control/plan", new { email = "user@example.com", plan = "pro", days = 30 });
        var refreshed = await service.RefreshAsync(session, "codex", default);
        Assert.NotNull(refreshed);
        // A refresh keeps the same token and takes only plan, remaining days and access from the
        // server.
        Assert.Equal(session.Token, refreshed.Token);
        Assert.Equal(("pro", 30), (refreshed.Plan, refreshed.RemainingDays));
        Assert.True(refreshed.HasBidirectionalAccess);
        Assert.Equal(refreshed, service.Read());

        await service.LogoutAsync(refreshed, default);
        Assert.Null(service.Read());
        // After logout the server no longer accepts the token, so a refresh returns null.
        Assert.Null(await service.RefreshAsync(refreshed, "codex", default));
    }

    [Fact]
    public async Task RefreshAfterRevocationDeletesTheSavedSession()
    {
        var service = new ClientAccountService(root);
        var session = await service.LoginAsync("user@example.com", "right-password", "none", default);
        Assert.NotNull(service.Read());

        await ControlAsync("/control/revoke", new { email = "user@example.com" });
        // Once the server has revoked the token, a refresh both returns null and deletes the saved
        // session.
        Assert.Null(await service.RefreshAsync(session!, "none", default));
        Assert.Null(service.Read());
    }
}
