/*
 * Stores prompts waiting to be routed to a target thread, with one SQLite row per route, and each
 * route stays pending until its sender confirms it with a six-digit code. CreateAsync encrypts the
 * prompt with the protector and inserts a 'pending' row, then returns the code. GetPendingAsync
 * finds a pending row by sender hash and code, decrypts its prompt, or marks the row expired once
 * its deadline has passed. A row leaves the pending state through MarkSentAsync, MarkFailedAsync,
 * CancelAsync, expiry or replacement by a newer route. Every update checks state = 'pending', so a
 * finished row is never rewritten. GetMostRecentSentTargetAsync reports the target of the sender's
 * latest sent route.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using WechatGateway.Core;

namespace WechatGateway.Storage;

/// <summary>
/// Prompt holds decrypted plaintext in memory. CreateAsync and GetPendingAsync both return this
/// record.
/// </summary>
public sealed record PendingCodexTargetRoute(
    string Id,
    string SourceMessageId,
    string ConfirmationCode,
    string TargetThreadId,
    string TargetHostId,
    string TargetTitle,
    string Prompt,
    DateTimeOffset ExpiresAt);

public sealed record RecentCodexTargetRoute(
    string TargetThreadId,
    string TargetHostId,
    string TargetTitle);

/// <summary>
/// Each public call opens its own connection. Protect and Unprotect must round-trip, because
/// encrypted_prompt is written here and decrypted again in GetPendingAsync.
/// </summary>
public sealed class CodexTargetRouteStore(
    GatewayDatabase database,
    ISecretProtector protector)
{
    public async Task<PendingCodexTargetRoute> CreateAsync(
        string senderIdHash,
        string sourceMessageId,
        string targetThreadId,
        string targetHostId,
        string targetTitle,
        string prompt,
        TimeSpan lifetime,
        CancellationToken cancellationToken = default,
        bool replaceExisting = true)
    {
        // Lifetime is not validated. A zero or negative lifetime creates a route that
        // GetPendingAsync treats as expired on its first lookup.
        ArgumentException.ThrowIfNullOrWhiteSpace(senderIdHash);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceMessageId);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetThreadId);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetHostId);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetTitle);
        ArgumentException.ThrowIfNullOrWhiteSpace(prompt);

        var id = Guid.NewGuid().ToString("N");
        // The upper bound of GetInt32 is exclusive, so codes run from 100000 to 999999 and always
        // have six digits. Uniqueness is not checked; if a sender has duplicate codes,
        // GetPendingAsync takes the newest row.
        var code = RandomNumberGenerator
            .GetInt32(100000, 1000000)
            .ToString();
        var createdAt = DateTimeOffset.UtcNow;
        var expiresAt = createdAt + lifetime;
        // The UTF-8 bytes are zeroed even when Protect throws. The prompt string itself is left as
        // it is.
        var plaintext = Encoding.UTF8.GetBytes(prompt);
        byte[] encrypted;
        try { encrypted = protector.Protect(plaintext); }
        finally { CryptographicOperations.ZeroMemory(plaintext); }

        // The finally block zeroes the encrypted buffer whether or not the insert succeeds.
        try {
            await using var connection = await database.OpenConnectionAsync(cancellationToken);
            await using var transaction = connection.BeginTransaction();
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Both statements run in one command inside one transaction, so older pending routes
            // are cancelled and the new one is inserted together or not at all. When
            // replaceExisting is false, the $replaceExisting = 1 test matches nothing and earlier
            // pending routes stay next to the new one.
            command.CommandText = """
                UPDATE codex_target_routes
                SET state = 'cancelled', completed_at = $now,
                    last_error = 'REPLACED_BY_NEW_ROUTE'
                WHERE sender_id_hash = $senderIdHash
                  AND state = 'pending'
                  AND $replaceExisting = 1;

                INSERT INTO codex_target_routes(
                    id, sender_id_hash, source_message_id, confirmation_code,
                    target_thread_id, target_host_id, target_title, encrypted_prompt,
                    state, created_at, expires_at, completed_at, last_error)
                VALUES(
                    $id, $senderIdHash, $sourceMessageId, $code,
                    $targetThreadId, $targetHostId, $targetTitle, $encryptedPrompt,
                    'pending', $createdAt, $expiresAt, NULL, NULL);
                """;
            // All timestamps are UTC round-trip "O" strings of fixed width and offset. Their text
            // order therefore matches their time order, and the ORDER BY clauses rely on that.
            command.Parameters.AddWithValue("$now", createdAt.ToString("O"));
            command.Parameters.AddWithValue(
                "$replaceExisting",
                replaceExisting ? 1 : 0);
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$senderIdHash", senderIdHash);
            command.Parameters.AddWithValue("$sourceMessageId", sourceMessageId);
            command.Parameters.AddWithValue("$code", code);
            command.Parameters.AddWithValue("$targetThreadId", targetThreadId);
            command.Parameters.AddWithValue("$targetHostId", targetHostId);
            command.Parameters.AddWithValue("$targetTitle", targetTitle);
            command.Parameters.AddWithValue("$encryptedPrompt", encrypted);
            command.Parameters.AddWithValue("$createdAt", createdAt.ToString("O"));
            command.Parameters.AddWithValue("$expiresAt", expiresAt.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        finally { CryptographicOperations.ZeroMemory(encrypted); }

        // The caller's own prompt string is returned rather than the stored ciphertext being read
        // back.
        return new PendingCodexTargetRoute(
            id,
            sourceMessageId,
            code,
            targetThreadId,
            targetHostId,
            targetTitle,
            prompt,
            expiresAt);
    }

    /// <summary>
    /// The lookup requires both the sender hash and the code, so a code only matches that sender's
    /// routes. The method returns null when no pending row matches or the match has expired.
    /// </summary>
    public async Task<PendingCodexTargetRoute?> GetPendingAsync(
        string senderIdHash,
        string confirmationCode,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, source_message_id, confirmation_code, target_thread_id,
                   target_host_id, target_title, encrypted_prompt, expires_at
            FROM codex_target_routes
            WHERE sender_id_hash = $senderIdHash
              AND confirmation_code = $code
              AND state = 'pending'
            ORDER BY created_at DESC
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$senderIdHash", senderIdHash);
        command.Parameters.AddWithValue("$code", confirmationCode);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) return null;
        // With <=, a route counts as expired at exactly its deadline.
        var expiresAt = DateTimeOffset.Parse(reader.GetString(7));
        if (expiresAt <= DateTimeOffset.UtcNow) {
            // The reader is closed before the same connection is reused for the update. The update
            // matches by sender and code rather than by id, so every pending duplicate with this
            // code is also marked expired.
            await reader.DisposeAsync();
            await CompleteAsync(
                connection,
                senderIdHash,
                confirmationCode,
                "expired",
                "CONFIRMATION_EXPIRED",
                cancellationToken);
            return null;
        }
        // Decryption runs only for rows that have not expired. The decrypted bytes are zeroed once
        // they have been decoded into the string.
        var encrypted = (byte[])reader[6];
        var plaintext = protector.Unprotect(encrypted);
        try {
            return new PendingCodexTargetRoute(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                Encoding.UTF8.GetString(plaintext),
                expiresAt);
        }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    /// <summary>
    /// Only a row that is still pending changes. If the row was already cancelled, expired or
    /// replaced, nothing happens and no result reports it.
    /// </summary>
    public Task MarkSentAsync(
        string id,
        CancellationToken cancellationToken = default) =>
        CompleteByIdAsync(id, "sent", null, cancellationToken);

    public Task MarkFailedAsync(
        string id,
        string error,
        CancellationToken cancellationToken = default) =>
        CompleteByIdAsync(id, "failed", error, cancellationToken);

    /// <summary>
    /// The route completed most recently wins, with created_at breaking ties. The method returns
    /// null when the sender has no sent route.
    /// </summary>
    public async Task<RecentCodexTargetRoute?> GetMostRecentSentTargetAsync(
        string senderIdHash,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(senderIdHash);
        await using var connection = await database.OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT target_thread_id, target_host_id, target_title
            FROM codex_target_routes
            WHERE sender_id_hash = $senderIdHash
              AND state = 'sent'
            ORDER BY completed_at DESC, created_at DESC
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$senderIdHash", senderIdHash);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken)
            ? new RecentCodexTargetRoute(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2))
            : null;
    }

    /// <summary>
    /// Returns true when at least one pending row with this code was cancelled. A row past its
    /// deadline that no lookup has marked yet is still pending, so it can be cancelled here too.
    /// </summary>
    public async Task<bool> CancelAsync(
        string senderIdHash,
        string confirmationCode,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenConnectionAsync(cancellationToken);
        var changed = await CompleteAsync(
            connection,
            senderIdHash,
            confirmationCode,
            "cancelled",
            "CANCELLED_BY_USER",
            cancellationToken);
        return changed > 0;
    }

    /// <summary>
    /// The state = 'pending' guard makes sent, failed, cancelled and expired states final. A null
    /// error is passed as DBNull so that last_error is stored as SQL NULL.
    /// </summary>
    private async Task CompleteByIdAsync(
        string id,
        string state,
        string? error,
        CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE codex_target_routes
            SET state = $state, completed_at = $now, last_error = $error
            WHERE id = $id AND state = 'pending';
            """;
        command.Parameters.AddWithValue("$state", state);
        command.Parameters.AddWithValue(
            "$now",
            DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$error", (object?)error ?? DBNull.Value);
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// The method is static and runs on the caller's connection. It returns the number of rows
    /// changed, which CancelAsync turns into its result.
    /// </summary>
    private static async Task<int> CompleteAsync(
        SqliteConnection connection,
        string senderIdHash,
        string confirmationCode,
        string state,
        string error,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE codex_target_routes
            SET state = $state, completed_at = $now, last_error = $error
            WHERE sender_id_hash = $senderIdHash
              AND confirmation_code = $code
              AND state = 'pending';
            """;
        command.Parameters.AddWithValue("$state", state);
        command.Parameters.AddWithValue(
            "$now",
            DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$error", error);
        command.Parameters.AddWithValue("$senderIdHash", senderIdHash);
        command.Parameters.AddWithValue("$code", confirmationCode);
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
