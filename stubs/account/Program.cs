// Stand-in for the account/billing service (ZALVAZO_ACCOUNT_API / ZALVAZO_ACCOUNT_WEB) that the App's
// ClientAccountService calls. Users, passwords, tokens and devices are kept for real in memory; every
// plan answers unpaid ("free") unless a caller sets one through POST /control/plan.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var portIndex = Array.IndexOf(args, "--port");
var port = portIndex >= 0 && portIndex + 1 < args.Length ? int.Parse(args[portIndex + 1]) : 0;
if (port == 0)
{
    using var probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    port = ((IPEndPoint)probe.LocalEndpoint).Port;
}

var url = $"http://127.0.0.1:{port}/";
var listener = new HttpListener();
listener.Prefixes.Add(url);
listener.Start();
Console.WriteLine($"listening {url}");
var book = new AccountBook();
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => HandleAsync(context));
}

async Task HandleAsync(HttpListenerContext context)
{
    var request = context.Request;
    var path = request.Url!.AbsolutePath;
    var bearer = request.Headers["Authorization"] is { } header && header.StartsWith("Bearer ", StringComparison.Ordinal)
        ? header["Bearer ".Length..].Trim()
        : null;
    (int Status, object? Body) result;
    try
    {
        result = (request.HttpMethod, path) switch
        {
            ("POST", "/api/client/login") => book.Login(await ReadAsync<LoginRequest>(request)),
            ("POST", "/api/client/sync") => book.Sync(bearer, await ReadAsync<SyncRequest>(request)),
            ("POST", "/api/client/logout") => book.Logout(bearer),
            ("POST", "/control/users") => book.CreateUser(await ReadAsync<CreateUserRequest>(request)),
            ("POST", "/control/plan") => book.SetPlan(await ReadAsync<PlanRequest>(request)),
            ("POST", "/control/revoke") => book.Revoke(await ReadAsync<RevokeRequest>(request)),
            ("GET", "/login") when request.QueryString["mode"] == "register" => (200, "Register (account service stand-in)"),
            ("GET", "/dashboard") => (200, "Account centre (account service stand-in)"),
            _ => (404, new { error = "not_found" })
        };
    }
    catch (JsonException)
    {
        result = (400, new { error = "invalid_request" });
    }

    var response = context.Response;
    response.StatusCode = result.Status;
    byte[] bytes;
    if (result.Body is string title)
    {
        response.ContentType = "text/html; charset=utf-8";
        bytes = Encoding.UTF8.GetBytes($"<!doctype html><html><body><h1>{WebUtility.HtmlEncode(title)}</h1></body></html>");
    }
    else
    {
        response.ContentType = "application/json";
        bytes = result.Body is null ? [] : JsonSerializer.SerializeToUtf8Bytes(result.Body, AccountBook.Json);
    }

    await response.OutputStream.WriteAsync(bytes);
    response.Close();
}

static async Task<T> ReadAsync<T>(HttpListenerRequest request) =>
    await JsonSerializer.DeserializeAsync<T>(request.InputStream, AccountBook.Json)
    ?? throw new JsonException("Empty body.");

record LoginRequest(string Email, string Password, string DeviceId, string? DeviceName, string? Workbench);
record SyncRequest(string? Workbench);
record CreateUserRequest(string Email, string Password, int DeviceLimit = 1);
record PlanRequest(string Email, string Plan, int Days);
record RevokeRequest(string Email);

sealed class User(string email, byte[] salt, byte[] hash, int deviceLimit)
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string Email => email;
    public int DeviceLimit => deviceLimit;
    public string Plan { get; set; } = "free";
    public DateTimeOffset? PaidUntil { get; set; }
    public Dictionary<string, Device> Devices { get; } = [];

    public bool Verify(string password) =>
        CryptographicOperations.FixedTimeEquals(hash, AccountBook.Hash(password, salt));
}

sealed record Device(string Id, string Name, string Workbench);

sealed class AccountBook
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Dictionary<string, User> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (User User, string DeviceId)> _tokens = [];
    private readonly Lock _lock = new();

    public static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    public (int, object?) CreateUser(CreateUserRequest request)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var user = new User(request.Email.Trim(), salt, Hash(request.Password, salt), Math.Max(1, request.DeviceLimit));
        lock (_lock)
        {
            return _users.TryAdd(user.Email, user) ? (201, new { id = user.Id }) : (409, new { error = "user_exists" });
        }
    }

    public (int, object?) SetPlan(PlanRequest request)
    {
        lock (_lock)
        {
            if (!_users.TryGetValue(request.Email.Trim(), out var user))
            {
                return (404, new { error = "unknown_user" });
            }

            user.Plan = request.Plan;
            user.PaidUntil = DateTimeOffset.UtcNow.AddDays(request.Days);
            return (200, Subscription(user));
        }
    }

    public (int, object?) Revoke(RevokeRequest request)
    {
        lock (_lock)
        {
            foreach (var token in _tokens.Where(pair => string.Equals(pair.Value.User.Email, request.Email.Trim(), StringComparison.OrdinalIgnoreCase)).ToList())
            {
                _tokens.Remove(token.Key);
                token.Value.User.Devices.Remove(token.Value.DeviceId);
            }

            return (200, new { revoked = true });
        }
    }

    public (int, object?) Login(LoginRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.DeviceId))
        {
            return (400, new { error = "device_required" });
        }

        lock (_lock)
        {
            if (!_users.TryGetValue(request.Email?.Trim() ?? string.Empty, out var user) || !user.Verify(request.Password ?? string.Empty))
            {
                return (401, new { error = "invalid_credentials" });
            }

            if (!user.Devices.ContainsKey(request.DeviceId) && user.Devices.Count >= user.DeviceLimit)
            {
                return (403, new { error = "device_limit", limit = user.DeviceLimit });
            }

            // One token per device: signing in again on the same device replaces its earlier token.
            foreach (var stale in _tokens.Where(pair => pair.Value.User == user && pair.Value.DeviceId == request.DeviceId).ToList())
            {
                _tokens.Remove(stale.Key);
            }

            user.Devices[request.DeviceId] = new Device(request.DeviceId, request.DeviceName ?? "device", request.Workbench ?? "none");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            _tokens[token] = (user, request.DeviceId);
            return (200, new { clientToken = token, user = UserView(user), device = DeviceView(user, request.DeviceId), subscription = Subscription(user) });
        }
    }

    public (int, object?) Sync(string? token, SyncRequest request)
    {
        lock (_lock)
        {
            if (token is null || !_tokens.TryGetValue(token, out var owner))
            {
                return (401, new { error = "invalid_token" });
            }

            var device = owner.User.Devices[owner.DeviceId];
            owner.User.Devices[owner.DeviceId] = device with { Workbench = request.Workbench ?? device.Workbench };
            return (200, new { user = UserView(owner.User), device = DeviceView(owner.User, owner.DeviceId), subscription = Subscription(owner.User) });
        }
    }

    public (int, object?) Logout(string? token)
    {
        lock (_lock)
        {
            if (token is null || !_tokens.Remove(token, out var owner))
            {
                return (401, new { error = "invalid_token" });
            }

            owner.User.Devices.Remove(owner.DeviceId);
            return (204, null);
        }
    }

    private static object UserView(User user) => new { id = user.Id, email = user.Email };

    private static object DeviceView(User user, string deviceId)
    {
        var device = user.Devices[deviceId];
        return new { id = device.Id, name = device.Name, workbench = device.Workbench, count = user.Devices.Count, limit = user.DeviceLimit };
    }

    private static object Subscription(User user)
    {
        // Unpaid unless a control call set a plan that has not yet run out.
        var now = DateTimeOffset.UtcNow;
        return user.PaidUntil is { } until && until > now && user.Plan != "free"
            ? new { plan = user.Plan, expiresAt = (DateTimeOffset?)until, remainingDays = (int)Math.Ceiling((until - now).TotalDays) }
            : new { plan = "free", expiresAt = (DateTimeOffset?)null, remainingDays = 0 };
    }
}
