/*
 * Stores a client account session and a per-device id as files under a root directory, each
 * encrypted with Windows DPAPI for the current user plus a fixed entropy value. Any failure to
 * read or decrypt either file is treated as absence instead of an error. The session also reports
 * whether its plan and refresh time still grant bidirectional access.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WechatGateway.Storage;

public sealed record ClientAccountSession(
    string Token,
    string Email,
    string Plan,
    int RemainingDays,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? RefreshedAt = null,
    string? DeviceId = null,
    string? DeviceName = null,
    int DeviceCount = 1,
    int DeviceLimit = 1)
{
    /// <summary>
    /// True only for a "pro" plan that has not expired and was refreshed no more than five minutes
    /// ahead of now and at most 72 hours ago; for example a refresh 71 hours old passes and 73
    /// hours old fails.
    /// </summary>
    public bool HasBidirectionalAccess
    {
        get
        {
            var now = DateTimeOffset.UtcNow;
            // A null ExpiresAt makes the lifted comparison false, so sessions without an expiry
            // never qualify.
            return Plan == "pro"
                && ExpiresAt > now
                && RefreshedAt is { } confirmedAt
                && confirmedAt <= now.AddMinutes(5)
                && now - confirmedAt <= TimeSpan.FromHours(72);
        }
    }
}

public sealed class ClientEntitlementStore
{
    /// <summary>
    /// The same entropy must be supplied on unprotect, so changing it makes both existing files
    /// unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("zalvaZo.Account.v1");
    private readonly string _path;
    private readonly string _devicePath;

    public ClientEntitlementStore(string rootDirectory)
    {
        _path = Path.Combine(rootDirectory, "account.session");
        _devicePath = Path.Combine(rootDirectory, "device.identity");
    }

    public ClientAccountSession? Read()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            // A file left by another Windows user, or a damaged one, throws here and is reported
            // as no session.
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<ClientAccountSession>(plain);
        }
        catch (Exception exception) when (exception is IOException or CryptographicException or JsonException)
        {
            return null;
        }
    }

    public void Save(ClientAccountSession value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(value);
        // The whole file is overwritten on each save; no earlier session is kept.
        File.WriteAllBytes(_path, ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// A file that cannot be deleted because of an I/O error is left in place without any error.
    /// </summary>
    public void Delete()
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch (IOException)
        {
        }
    }

    public string GetOrCreateDeviceId()
    {
        try
        {
            if (File.Exists(_devicePath))
            {
                var plain = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(_devicePath), Entropy, DataProtectionScope.CurrentUser));
                // Only a 32-digit hex GUID in "N" form is accepted; any other content falls
                // through to creating a new id.
                if (Guid.TryParseExact(plain, "N", out _))
                {
                    return plain;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or CryptographicException)
        {
        }

        // Reaching here replaces any existing file, so an unreadable or malformed id yields a new
        // device identity.
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(_devicePath)!);
        File.WriteAllBytes(_devicePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(id), Entropy, DataProtectionScope.CurrentUser));
        return id;
    }
}
