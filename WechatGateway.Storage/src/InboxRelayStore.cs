/*
 * Moves inbound WeChat text rows in inbox_messages through a relay_state lifecycle. ClaimNextAsync
 * moves the oldest 'received' text row to 'relaying' and decrypts it; later calls move it to
 * 'awaiting_reply', 'relayed', 'deferred', 'failed' or back to 'received'. The recovery methods
 * infer a row's state from Codex replies in outbox_messages, linked by source_reference =
 * source_message_id. Each method opens its own connection, so the injected database and protector
 * are the only shared state. Most transitions carry a WHERE guard on the current state, so a call
 * against a row in the wrong state changes nothing and reports false.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using WechatGateway.Core;

namespace WechatGateway.Storage;

/// <summary>
/// Durable queue for authenticated WeChat text awaiting Codex relay.
/// </summary>
public sealed class InboxRelayStore
{
    /// <summary>
    /// Source of a fresh connection for every call; no connection is kept on the instance.
    /// </summary>
    private readonly GatewayDatabase database;
    /// <summary>
    /// Decrypts encrypted_body in ClaimNextAsync; nothing in this class encrypts.
    /// </summary>
    private readonly ISecretProtector protector;

    /// <summary>
    /// Creates a relay queue over the canonical gateway database.
    /// </summary>
    public InboxRelayStore(GatewayDatabase database, ISecretProtector protector)
    {
        this.database = database;
        this.protector = protector;
    }

    /// <summary>
    /// Marks pre-existing received messages as ignored during explicit activation.
    /// </summary>
    public async Task SkipExistingReceivedAsync(CancellationToken cancellationToken = default)
    {
        await using var connection =
            await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Only 'received' rows are touched; rows already in 'relaying', 'awaiting_reply' or
        // 'deferred' keep their state.
        command.CommandText = """
            UPDATE inbox_messages
            SET relay_state = 'ignored',
                last_error = 'RECEIVED_BEFORE_BIDIRECTIONAL_ACTIVATION'
            WHERE relay_state = 'received';
            """;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Recovers durable relay state after an abrupt service exit.
    /// </summary>
    public async Task RecoverInterruptedAsync(CancellationToken cancellationToken = default)
    {
        await using var connection =
            await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The six statements run in order, and the order sets priority: each later statement only
        // sees rows still in 'relaying' or 'awaiting_reply'. A row with one 'sent' and one
        // 'pending' outbox reply becomes 'relayed' in the first statement. A row with 'unknown'
        // and 'pending' replies is skipped by the second statement because of its NOT EXISTS
        // clause, then becomes 'awaiting_reply' in the third. A 'relaying' row with no reply
        // returns to 'received'. An 'awaiting_reply' row with no reply becomes 'failed'.
        command.CommandText = """
            UPDATE inbox_messages
            SET relay_state = 'relayed',
                relayed_at = $now,
                last_error = NULL
            WHERE relay_state IN ('relaying', 'awaiting_reply')
              AND EXISTS(
                  SELECT 1
                  FROM outbox_messages
                  WHERE source_type = 'codex'
                    AND source_reference = inbox_messages.source_message_id
                    AND delivery_state = 'sent');

            UPDATE inbox_messages
            SET relay_state = 'failed',
                last_error = 'DELIVERY_UNKNOWN_AFTER_RESTART'
            WHERE relay_state IN ('relaying', 'awaiting_reply')
              AND EXISTS(
                  SELECT 1
                  FROM outbox_messages
                  WHERE source_type = 'codex'
                    AND source_reference = inbox_messages.source_message_id
                    AND delivery_state IN ('sending', 'unknown', 'abandoned'))
              AND NOT EXISTS(
                  SELECT 1
                  FROM outbox_messages
                  WHERE source_type = 'codex'
                    AND source_reference = inbox_messages.source_message_id
                    AND delivery_state IN ('pending', 'failed'));

            UPDATE inbox_messages
            SET relay_state = 'awaiting_reply',
                last_error = 'REPLY_PENDING_AFTER_RESTART'
            WHERE relay_state IN ('relaying', 'awaiting_reply')
              AND EXISTS(
                  SELECT 1
                  FROM outbox_messages
                  WHERE source_type = 'codex'
                    AND source_reference = inbox_messages.source_message_id
                    AND delivery_state IN ('pending', 'failed'));

            UPDATE inbox_messages
            SET relay_state = 'received',
                last_error = 'GATEWAY_RESTARTED_DURING_RELAY'
            WHERE relay_state = 'relaying'
              AND NOT EXISTS(
                  SELECT 1
                  FROM outbox_messages
                  WHERE source_type = 'codex'
                    AND source_reference = inbox_messages.source_message_id
                    AND delivery_state IN (
                        'pending', 'failed', 'sent', 'sending', 'unknown', 'abandoned'));

            UPDATE inbox_messages
            SET relay_state = 'failed',
                last_error = 'CODEX_TURN_INTERRUPTED_AFTER_RESTART'
            WHERE relay_state = 'awaiting_reply'
              AND NOT EXISTS(
                  SELECT 1
                  FROM outbox_messages
                  WHERE source_type = 'codex'
                    AND source_reference = inbox_messages.source_message_id
                    AND delivery_state IN (
                        'pending', 'failed', 'sent', 'sending', 'unknown', 'abandoned'));

            UPDATE inbox_messages
            SET relay_state = 'received',
                last_error = 'GATEWAY_RESTARTED_WHILE_DEFERRED'
            WHERE relay_state = 'deferred';
            """;
        // $now is read only by the first statement, which stamps relayed_at on rows that already
        // have a sent reply.
        command.Parameters.AddWithValue(
            "$now",
            DateTimeOffset.UtcNow.ToString("O"));
        // All statements in CommandText execute in this one call; the affected-row count is
        // discarded.
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Atomically claims the oldest received text and returns its decrypted body.
    /// </summary>
    public async Task<InboxRelayMessage?> ClaimNextAsync(
        CancellationToken cancellationToken = default)
    {
        await using var connection =
            await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // The select and the guarded update share this transaction, so the claim is recorded
        // together with the read that found the row.
        await using var transaction = connection.BeginTransaction();
        string? rowId = null;
        string? sourceMessageId = null;
        string? senderHash = null;
        byte[]? body = null;
        DateTimeOffset receivedAt = default;

        await using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            // Oldest first by received_at, with id as the tie-breaker so equal timestamps still
            // yield a stable order; only 'text' content is ever claimed.
            select.CommandText = """
                SELECT id, source_message_id, sender_id_hash, encrypted_body, received_at
                FROM inbox_messages
                WHERE relay_state = 'received'
                  AND content_type = 'text'
                ORDER BY received_at, id
                LIMIT 1;
                """;
            await using var reader =
                await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                rowId = reader.GetString(0);
                sourceMessageId = reader.GetString(1);
                senderHash = reader.GetString(2);
                // encrypted_body is read as a raw blob and handed to the protector after the
                // commit.
                body = (byte[])reader[3];
                // received_at is stored as text and parsed back; the "O" round-trip format written
                // elsewhere in this class parses without loss.
                receivedAt = DateTimeOffset.Parse(reader.GetString(4));
            }
        }

        // Every value stays null when the reader found no row, which is the empty-queue case; the
        // read-only transaction is committed to close it.
        if (rowId is null || sourceMessageId is null || senderHash is null || body is null)
        {
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }

        await using (var update = connection.CreateCommand())
        {
            update.Transaction = transaction;
            // The repeated relay_state = 'received' guard makes the claim conditional. If another
            // claimer changed the row after the select, zero rows update and the caller gets null
            // instead of a duplicate claim.
            update.CommandText = """
                UPDATE inbox_messages
                SET relay_state = 'relaying', last_error = NULL
                WHERE id = $id AND relay_state = 'received';
                """;
            update.Parameters.AddWithValue("$id", rowId);
            if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return null;
            }
        }

        // The claim is durable before decryption, so a decrypt failure below leaves a 'relaying'
        // row that MarkFailedAsync then moves to 'failed'.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // A null result from this method means either an empty queue, a lost claim, or a row
            // just marked failed here; callers cannot tell these apart from the return value.
            var plaintext = protector.Unprotect(body);
            try
            {
                return new InboxRelayMessage(
                    rowId,
                    sourceMessageId,
                    senderHash,
                    Encoding.UTF8.GetString(plaintext),
                    receivedAt);
            }
            finally
            {
                // Zeroes the decrypted byte buffer after the string has been built from it,
                // whether or not the constructor throws.
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
        catch (CryptographicException)
        {
            // Only CryptographicException is caught; any other exception propagates with the row
            // left in 'relaying'.
            await MarkFailedAsync(
                rowId,
                "MESSAGE_DECRYPT_FAILED",
                cancellationToken).ConfigureAwait(false);
            return null;
        }
    }

    /// <summary>
    /// Returns nonsensitive aggregate state for health reporting.
    /// </summary>
    public async Task<InboxQueueStatus> GetQueueStatusAsync(
        CancellationToken cancellationToken = default)
    {
        await using var connection =
            await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // 'deferred' rows are counted with 'received' as queued work; 'relayed' and 'ignored' rows
        // are not counted.
        command.CommandText = """
            SELECT
                SUM(CASE WHEN relay_state IN ('received', 'deferred') THEN 1 ELSE 0 END),
                SUM(CASE WHEN relay_state = 'relaying' THEN 1 ELSE 0 END),
                SUM(CASE WHEN relay_state = 'awaiting_reply' THEN 1 ELSE 0 END),
                SUM(CASE WHEN relay_state = 'failed' THEN 1 ELSE 0 END)
            FROM inbox_messages;
            """;
        await using var reader =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // An aggregate query always yields one row. SUM over an empty table returns NULL rather
        // than 0, which the IsDBNull checks map to zero.
        await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        return new InboxQueueStatus(
            reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
            reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
            reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
            reader.IsDBNull(3) ? 0 : reader.GetInt32(3));
    }

    /// <summary>
    /// Gets the current WeChat reply context that Codex may use.
    /// </summary>
    public async Task<string?> GetCurrentReplySourceMessageIdAsync(
        CancellationToken cancellationToken = default)
    {
        await using var connection =
            await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Returns the oldest in-flight text row, using the same ordering as ClaimNextAsync, so
        // with several rows in flight the earliest one wins.
        command.CommandText = """
            SELECT source_message_id
            FROM inbox_messages
            WHERE relay_state IN ('relaying', 'awaiting_reply')
              AND content_type = 'text'
            ORDER BY received_at, id
            LIMIT 1;
            """;
        var id = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // ExecuteScalarAsync yields null when no row matches, and the as-cast turns that into a
        // null result.
        return id as string;
    }

    /// <summary>
    /// Returns whether a WeChat source message was successfully claimed earlier.
    /// </summary>
    public async Task<bool> IsRelayedBySourceMessageIdAsync(
        string sourceMessageId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceMessageId);
        await using var connection =
            await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // EXISTS evaluates to integer 0 or 1, so the comparison below is exact. A row that reached
        // 'failed' or any other state reports false.
        command.CommandText = """
            SELECT EXISTS(
                SELECT 1
                FROM inbox_messages
                WHERE source_message_id = $sourceMessageId
                  AND relay_state = 'relayed');
            """;
        command.Parameters.AddWithValue("$sourceMessageId", sourceMessageId);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(value) == 1;
    }

    /// <summary>
    /// Recovers one claimed row whose Codex turn outcome could not be recorded.
    /// </summary>
    public async Task RecoverClaimAsync(
        string rowId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rowId);
        await using var connection =
            await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The CASE branches apply the same priority as RecoverInterruptedAsync: a sent reply gives
        // 'relayed', pending or failed gives 'awaiting_reply', sending, unknown or abandoned gives
        // 'failed', and otherwise 'received'. Unlike the restart path, an 'awaiting_reply' row
        // with no outbox reply returns to 'received' here. last_error is overwritten in every
        // branch, including 'relayed'.
        command.CommandText = """
            UPDATE inbox_messages
            SET relay_state = CASE
                    WHEN EXISTS(
                        SELECT 1 FROM outbox_messages
                        WHERE source_type = 'codex'
                          AND source_reference = inbox_messages.source_message_id
                          AND delivery_state = 'sent') THEN 'relayed'
                    WHEN EXISTS(
                        SELECT 1 FROM outbox_messages
                        WHERE source_type = 'codex'
                          AND source_reference = inbox_messages.source_message_id
                          AND delivery_state IN ('pending', 'failed')) THEN 'awaiting_reply'
                    WHEN EXISTS(
                        SELECT 1 FROM outbox_messages
                        WHERE source_type = 'codex'
                          AND source_reference = inbox_messages.source_message_id
                          AND delivery_state IN ('sending', 'unknown', 'abandoned')) THEN 'failed'
                    ELSE 'received'
                END,
                relayed_at = CASE
                    WHEN EXISTS(
                        SELECT 1 FROM outbox_messages
                        WHERE source_type = 'codex'
                          AND source_reference = inbox_messages.source_message_id
                          AND delivery_state = 'sent') THEN $now
                    ELSE relayed_at
                END,
                last_error = 'RELAY_ATTEMPT_INTERRUPTED'
            WHERE id = $id
              AND relay_state IN ('relaying', 'awaiting_reply');
            """;
        command.Parameters.AddWithValue(
            "$now",
            DateTimeOffset.UtcNow.ToString("O"));
        // A row outside 'relaying' or 'awaiting_reply' is left unchanged; the affected count is
        // not returned.
        command.Parameters.AddWithValue("$id", rowId);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks one claimed row as successfully consumed.
    /// </summary>
    public Task<bool> MarkRelayedAsync(
        string rowId,
        CancellationToken cancellationToken = default) =>
        UpdateStateAsync(
            rowId,
            "relayed",
            null,
            "AND relay_state IN ('relaying', 'awaiting_reply')",
            cancellationToken);

    /// <summary>
    /// Marks a claimed row as accepted by Codex and waiting for final reply.
    /// </summary>
    public Task<bool> MarkAwaitingReplyAsync(
        string rowId,
        CancellationToken cancellationToken = default) =>
        UpdateStateAsync(
            rowId,
            "awaiting_reply",
            null,
            "AND relay_state = 'relaying'",
            cancellationToken);

    /// <summary>
    /// Returns a claimed row to received after a transient Codex failure.
    /// </summary>
    public Task<bool> ReleaseAsync(
        string rowId,
        string reason,
        CancellationToken cancellationToken = default) =>
        UpdateStateAsync(
            rowId,
            "received",
            reason,
            "AND relay_state = 'relaying'",
            cancellationToken);

    /// <summary>
    /// Defers a claimed row while the active Codex turn completes.
    /// </summary>
    public Task<bool> DeferAsync(
        string rowId,
        string reason,
        CancellationToken cancellationToken = default) =>
        UpdateStateAsync(
            rowId,
            "deferred",
            reason,
            "AND relay_state = 'relaying'",
            cancellationToken);

    /// <summary>
    /// Returns all deferred rows to the receive queue.
    /// </summary>
    public async Task<int> ReleaseDeferredAsync(
        CancellationToken cancellationToken = default)
    {
        await using var connection =
            await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE inbox_messages
            SET relay_state = 'received',
                last_error = NULL
            WHERE relay_state = 'deferred';
            """;
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks one claimed row as permanently failed.
    /// </summary>
    public Task<bool> MarkFailedAsync(
        string rowId,
        string errorCode,
        CancellationToken cancellationToken = default) =>
        UpdateStateAsync(rowId, "failed", errorCode, string.Empty, cancellationToken);

    /// <summary>
    /// Marks a row relayed from the durable correlation mapping.
    /// </summary>
    public Task<bool> MarkRelayedBySourceMessageIdAsync(
        string sourceMessageId,
        CancellationToken cancellationToken = default) =>
        UpdateStateBySourceMessageIdAsync(sourceMessageId, "relayed", null, cancellationToken);

    /// <summary>
    /// Marks a row failed from the durable correlation mapping.
    /// </summary>
    public Task<bool> MarkFailedBySourceMessageIdAsync(
        string sourceMessageId,
        string errorCode,
        CancellationToken cancellationToken = default) =>
        UpdateStateBySourceMessageIdAsync(sourceMessageId, "failed", errorCode, cancellationToken);

    /// <summary>
    /// Shared single-row transition by id. statePredicate is appended verbatim to the WHERE clause,
    /// and each caller in this class passes a constant clause. MarkFailedAsync passes an empty
    /// string, so it applies whatever the current state is. Returns true only when exactly one row
    /// changed, meaning false when the id is absent or its state fails the predicate.
    /// </summary>
    private async Task<bool> UpdateStateAsync(
        string rowId,
        string state,
        string? errorCode,
        string statePredicate,
        CancellationToken cancellationToken)
    {
        await using var connection =
            await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // relayed_at is stamped only for the 'relayed' target and otherwise kept as is. last_error
        // is always replaced, so a null errorCode clears it.
        command.CommandText = $"""
            UPDATE inbox_messages
            SET relay_state = $state,
                relayed_at = CASE WHEN $state = 'relayed' THEN $now ELSE relayed_at END,
                last_error = $errorCode
            WHERE id = $id
              {statePredicate};
            """;
        command.Parameters.AddWithValue("$state", state);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        // A null errorCode must be sent as DBNull.Value; the provider does not accept a plain null
        // parameter value.
        command.Parameters.AddWithValue("$errorCode", errorCode ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$id", rowId);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 1;
    }

    /// <summary>
    /// Same transition as UpdateStateAsync but keyed by source_message_id, and always limited to
    /// rows in 'relaying' or 'awaiting_reply'. It returns true only when exactly one row changed,
    /// so any other count reports false even if rows were updated.
    /// </summary>
    private async Task<bool> UpdateStateBySourceMessageIdAsync(
        string sourceMessageId,
        string state,
        string? errorCode,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceMessageId);
        await using var connection =
            await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE inbox_messages
            SET relay_state = $state,
                relayed_at = CASE WHEN $state = 'relayed' THEN $now ELSE relayed_at END,
                last_error = $errorCode
            WHERE source_message_id = $sourceMessageId
              AND relay_state IN ('relaying', 'awaiting_reply');
            """;
        command.Parameters.AddWithValue("$state", state);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$errorCode", errorCode ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$sourceMessageId", sourceMessageId);
        // For example, a source id already in 'relayed' matches no row, updates nothing and
        // returns false.
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 1;
    }
}
