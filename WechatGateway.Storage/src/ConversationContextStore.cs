/*
 * Remembers the latest context token per bot account and sender, so a later reply can be tied to
 * that sender's conversation. Tokens and raw sender ids are encrypted through ISecretProtector
 * before storage, and rows are found by a SHA-256 hash of the normalised sender id rather than by
 * the id itself. Save, get and remove all recompute that hash, so the same sender reaches the same
 * row whatever its spacing or letter case. Intermediate byte buffers are zeroed once used.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using WechatGateway.Core;

namespace WechatGateway.Storage;

public sealed class ConversationContextStore
{
    private readonly GatewayDatabase database;
    private readonly ISecretProtector protector;

    public ConversationContextStore(GatewayDatabase database,
        ISecretProtector protector)
    {
        this.database = database;
        this.protector = protector;
    }

    /// <summary>
    /// Messages without a context token are ignored, so an empty token never overwrites a stored
    /// one.
    /// </summary>
    public async Task SaveAsync(string botAccountId, ClawBotInboundMessage message,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(message.ContextToken))
        {
            return;
        }
        var userHash = HashUserId(message.RawSenderId);
        var encryptedUserId = ProtectString(message.RawSenderId);
        var encryptedContextToken = ProtectString(message.ContextToken);
        var now = DateTimeOffset.UtcNow;

        try
        {
            await using var connection = await database.OpenConnectionAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            // The upsert keeps one row per bot account and user hash, which SQLite only accepts
            // when those two columns carry a unique constraint. On conflict the new id is
            // discarded and the original id stays; the encrypted raw id, token and times are
            // replaced.
            command.CommandText = """
                INSERT INTO conversation_contexts(
                    id, bot_account_id, raw_user_id_encrypted,
                    canonical_user_id_hash, encrypted_context_token,
                    token_received_at, last_inbound_at, updated_at)
                VALUES(
                    $id, $botAccountId, $rawUserId,
                    $userHash, $contextToken,
                    $receivedAt, $lastInboundAt, $updatedAt)
                ON CONFLICT(bot_account_id, canonical_user_id_hash) DO UPDATE SET
                    raw_user_id_encrypted = excluded.raw_user_id_encrypted,
                    encrypted_context_token = excluded.encrypted_context_token,
                    token_received_at = excluded.token_received_at,
                    last_inbound_at = excluded.last_inbound_at,
                    updated_at = excluded.updated_at;
                """;
            command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
            command.Parameters.AddWithValue("$botAccountId", botAccountId);
            command.Parameters.Add("$rawUserId", SqliteType.Blob).Value =
                encryptedUserId;
            command.Parameters.AddWithValue("$userHash", userHash);
            command.Parameters.Add("$contextToken", SqliteType.Blob).Value =
                encryptedContextToken;
            // Both time columns take the message's own receive time, while updated_at records when
            // it was stored.
            command.Parameters.AddWithValue("$receivedAt",
                message.ReceivedAt.ToString("O"));
            command.Parameters.AddWithValue("$lastInboundAt",
                message.ReceivedAt.ToString("O"));
            command.Parameters.AddWithValue("$updatedAt", now.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            // Runs after the command has finished or failed, so the encrypted buffers are zeroed
            // on every path.
            CryptographicOperations.ZeroMemory(encryptedUserId);
            CryptographicOperations.ZeroMemory(encryptedContextToken);
        }
    }

    public async Task<string?> GetContextTokenAsync(string botAccountId,
        string rawUserId, CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT encrypted_context_token
            FROM conversation_contexts
            WHERE bot_account_id = $botAccountId
              AND canonical_user_id_hash = $userHash
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$botAccountId", botAccountId);
        command.Parameters.AddWithValue("$userHash", HashUserId(rawUserId));
        // No row, or a column value that is not a blob, yields null.
        if (await command.ExecuteScalarAsync(cancellationToken) is not byte[] encrypted)
        {
            return null;
        }

        try
        {
            // A token that no longer decrypts, for example after the protector's key changes, is
            // treated as absent; other exceptions still propagate.
            return UnprotectString(encrypted);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    public async Task<bool> RemoveAsync(string botAccountId, string rawUserId,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            DELETE FROM conversation_contexts
            WHERE bot_account_id = $botAccountId
              AND canonical_user_id_hash = $userHash;
            """;
        command.Parameters.AddWithValue("$botAccountId", botAccountId);
        command.Parameters.AddWithValue("$userHash", HashUserId(rawUserId));
        // True only when exactly one row was deleted; a missing entry gives false.
        return await command.ExecuteNonQueryAsync(cancellationToken) == 1;
    }

    /// <summary>
    /// Trims and upper-cases before hashing, so " abc " and "ABC" share a key; the result is 64
    /// uppercase hex characters.
    /// </summary>
    private static string HashUserId(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value.Trim().ToUpperInvariant());
        try
        {
            return Convert.ToHexString(SHA256.HashData(bytes));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private byte[] ProtectString(string value)
    {
        // The plaintext buffer is zeroed after encryption, though the source string itself remains
        // in memory.
        var bytes = Encoding.UTF8.GetBytes(value);
        try
        {
            return protector.Protect(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private string UnprotectString(byte[] ciphertext)
    {
        // The decrypted bytes are zeroed once decoded into the returned string.
        var bytes = protector.Unprotect(ciphertext);
        try
        {
            return Encoding.UTF8.GetString(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}
