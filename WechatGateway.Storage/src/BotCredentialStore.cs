/*
 * Keeps bot login credentials in the bot_accounts SQLite table, with the bot token and bound user
 * id encrypted through the injected ISecretProtector before they are written. ReplaceActiveAsync
 * retires the current active row and inserts a new one in a single transaction. ReadActiveAsync
 * tells apart three states: no active row, a readable one, and one this identity cannot decrypt.
 * LoadRecentTokensAsync returns tokens from recent rows of any status and drops the ones it cannot
 * decrypt. Plaintext and ciphertext byte buffers are zeroed after use.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WechatGateway.Core;

namespace WechatGateway.Storage;

/// <summary>
/// BotToken and BoundUserId hold decrypted plaintext here; only their encrypted forms are stored in
/// the table.
/// </summary>
public sealed record StoredBotCredential(
    string Id,
    string BotId,
    string BotToken,
    string BaseUrl,
    string? BoundUserId,
    DateTimeOffset CreatedAt);

/// <summary>
/// Credential is non-null only when HasStoredCredential is true and IsUnreadable is false.
/// </summary>
public sealed record BotCredentialReadResult(
    StoredBotCredential? Credential,
    bool HasStoredCredential,
    bool IsUnreadable);

public sealed class BotCredentialStore
{
    private readonly GatewayDatabase _database;
    private readonly ISecretProtector _protector;

    public BotCredentialStore(GatewayDatabase database, ISecretProtector protector)
    {
        _database = database;
        _protector = protector;
    }

    /// <summary>
    /// Reads the ten newest rows by created_at, retired ones included, so the list may hold fewer
    /// than ten if some rows cannot be decrypted.
    /// </summary>
    public async Task<IReadOnlyList<LocalBotToken>> LoadRecentTokensAsync(
        CancellationToken cancellationToken = default)
    {
        var tokens = new List<LocalBotToken>();
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT encrypted_bot_token, created_at
FROM bot_accounts
ORDER BY created_at DESC
LIMIT 10;
""";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            try
            {
                var token = UnprotectString((byte[])reader[0]);
                // created_at is written with the "O" round-trip format, so it parses back to the
                // same instant.
                var createdAt = DateTimeOffset.Parse(reader.GetString(1));
                tokens.Add(new LocalBotToken(token, createdAt));
            }
            catch (CryptographicException)
            {
                // Rows that cannot be unprotected for this identity are skipped.
            }
        }

        return tokens;
    }

    /// <summary>
    /// Folds "no row" and "unreadable row" into the same null; use ReadActiveAsync when those must
    /// be told apart.
    /// </summary>
    public async Task<StoredBotCredential?> GetActiveAsync(CancellationToken cancellationToken = default)
    {
        var result = await ReadActiveAsync(cancellationToken).ConfigureAwait(false);
        return result.Credential;
    }

    public async Task<BotCredentialReadResult> ReadActiveAsync(
        CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT id, bot_id, encrypted_bot_token, base_url,
       bound_user_id_encrypted, created_at
FROM bot_accounts
WHERE status = 'active'
LIMIT 1;
""";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // No active row at all: the only case where HasStoredCredential is false.
        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false) is false)
        {
            return new BotCredentialReadResult(
                Credential: null,
                HasStoredCredential: false,
                IsUnreadable: false);
        }

        try
        {
            var credential = new StoredBotCredential(
                Id: reader.GetString(0),
                BotId: reader.GetString(1),
                BotToken: UnprotectString((byte[])reader[2]),
                BaseUrl: reader.GetString(3),
                BoundUserId: reader.IsDBNull(4) ? null : UnprotectString((byte[])reader[4]),
                CreatedAt: DateTimeOffset.Parse(reader.GetString(5)));
            return new BotCredentialReadResult(
                Credential: credential,
                HasStoredCredential: true,
                IsUnreadable: false);
        }
        catch (CryptographicException)
        {
            // The stable row identity exists, but this Windows user cannot unprotect it.
            // Callers must not treat this as proof that authentication should restart.
            return new BotCredentialReadResult(
                Credential: null,
                HasStoredCredential: true,
                IsUnreadable: true);
        }
    }

    /// <summary>
    /// All four values must be non-blank; the returned credential carries the plaintext token and
    /// user id, not the stored ciphertext.
    /// </summary>
    public async Task<StoredBotCredential> ReplaceActiveAsync(
        string botId,
        string botToken,
        string baseUrl,
        string boundUserId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(botId);
        ArgumentException.ThrowIfNullOrWhiteSpace(botToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(boundUserId);

        // One timestamp is used for retired_at, created_at and verified_at, so the retired row and
        // its replacement share the same instant.
        var now = DateTimeOffset.UtcNow;
        var id = Guid.NewGuid().ToString("N");
        // Encryption runs before the connection opens, so a protector failure leaves the table
        // untouched.
        var encryptedToken = ProtectString(botToken);
        var encryptedUserId = ProtectString(boundUserId);
        try
        {
            await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            // If any step before CommitAsync throws, disposing the uncommitted transaction rolls
            // back, so the old row stays active and no new row is added.
            await using var transaction = connection.BeginTransaction();
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // UPDATE runs before INSERT so the new row is not itself retired; afterwards it is the
            // only row this method leaves marked active.
            command.CommandText = """
UPDATE bot_accounts
SET status = 'retired', retired_at = $retiredAt
WHERE status = 'active';

INSERT INTO bot_accounts(
    id, bot_id, encrypted_bot_token, base_url, status,
    created_at, verified_at, retired_at, bound_user_id_encrypted)
VALUES (
    $id, $botId, $botToken, $baseUrl, 'active',
    $createdAt, $verifiedAt, NULL, $boundUserId);
""";
            command.Parameters.AddWithValue("$retiredAt", now.ToString("O"));
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$botId", botId);
            // Ciphertext is bound as an explicit BLOB so it is stored as raw bytes, matching the
            // byte[] casts in the readers.
            command.Parameters.Add("$botToken", SqliteType.Blob).Value = encryptedToken;
            command.Parameters.AddWithValue("$baseUrl", baseUrl);
            command.Parameters.AddWithValue("$createdAt", now.ToString("O"));
            command.Parameters.AddWithValue("$verifiedAt", now.ToString("O"));
            command.Parameters.Add("$boundUserId", SqliteType.Blob).Value = encryptedUserId;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Zeroed in finally so the ciphertext buffers are cleared whether the write succeeds
            // or throws.
            CryptographicOperations.ZeroMemory(encryptedToken);
            CryptographicOperations.ZeroMemory(encryptedUserId);
        }

        return new StoredBotCredential(id, botId, botToken, baseUrl, boundUserId, now);
    }

    private byte[] ProtectString(string value)
    {
        // UTF-8 is used in both directions; UnprotectString must decode with the same encoding.
        var plaintext = Encoding.UTF8.GetBytes(value);
        try
        {
            return _protector.Protect(plaintext);
        }
        finally
        {
            // Clears the plaintext copy once Protect returns or throws; the returned ciphertext is
            // owned by the caller.
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private string UnprotectString(byte[] ciphertext)
    {
        // A CryptographicException from here reaches the callers, which treat it as an unreadable
        // row.
        var plaintext = _protector.Unprotect(ciphertext);
        try
        {
            return Encoding.UTF8.GetString(plaintext);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }
}
