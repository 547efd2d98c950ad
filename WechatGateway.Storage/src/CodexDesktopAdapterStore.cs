/*
 * Moves text inbox messages through a per-session handoff kept in SQLite. The steps are: claim
 * (inbox 'relaying', delivery 'claimed'), submit (delivery 'submitted', inbox 'awaiting_reply'),
 * begin completion ('completing'), then finish as completed, reply_queued or failed; a claimed
 * delivery can instead be released back to 'received'. Every mutating call except
 * RecoverInterruptedAsync opens its own connection and transaction, guards each UPDATE with the
 * expected prior state, and reads the outcome back, so a call that finds a row in another state
 * changes nothing and reports null or false. Sessions are stored only as a SHA-256 hex hash, and
 * message bodies stay encrypted until a claim has been committed.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using WechatGateway.Core;

namespace WechatGateway.Storage;

/// <summary>
/// Decrypted text of a claimed message plus the delivery id that must be handed back to
/// MarkSubmittedAsync or ReleaseClaimAsync together with the same session id.
/// </summary>
public sealed record CodexAdapterInboundMessage(
    string DeliveryId,
    string SourceMessageId,
    string Text,
    DateTimeOffset ReceivedAt);

/// <summary>
/// Identifies a delivery that BeginCompletionAsync moved into 'completing'; its DeliveryId is what
/// MarkCompletedAsync, MarkReplyQueuedAsync or MarkFailedAsync expect.
/// </summary>
public sealed record CodexAdapterCompletion(
    string DeliveryId,
    string SourceMessageId);

/// <summary>
/// Counts span all sessions: WaitingCount is inbox messages in 'received' of any content type,
/// ClaimedCount is 'claimed' deliveries, SubmittedCount is 'submitted' plus 'completing'
/// deliveries.
/// </summary>
public sealed record CodexAdapterQueueStatus(
    int WaitingCount,
    int ClaimedCount,
    int SubmittedCount);

/// <summary>
/// The database supplies a fresh connection per call, and the protector decrypts stored message
/// bodies in ClaimNextAsync.
/// </summary>
public sealed class CodexDesktopAdapterStore(
    GatewayDatabase database,
    ISecretProtector protector)
{
    /// <summary>
    /// A session holds at most one active delivery through this method: if it already has one in
    /// 'claimed', 'submitted' or 'completing', nothing is claimed. Otherwise the oldest 'received'
    /// text message, ordered by received_at then id, is claimed for it.
    /// </summary>
    public async Task<CodexAdapterInboundMessage?> ClaimNextAsync(
        string sessionId,
        CancellationToken cancellationToken = default)
    {
        // Hashing validates the id first, so a blank or over-long session id throws before any
        // connection is opened.
        var sessionHash = HashSessionId(sessionId);
        await using var connection = await database.OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();

        // Nothing has been written at this point, so committing simply ends the transaction.
        if (await HasActiveDeliveryAsync(connection, transaction, sessionHash, cancellationToken))
        {
            await transaction.CommitAsync(cancellationToken);
            return null;
        }

        string? id = null;
        string? sourceMessageId = null;
        byte[]? encryptedBody = null;
        // MinValue is only a placeholder; it is never returned because a missing row exits below.
        var receivedAt = DateTimeOffset.MinValue;
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                """
                SELECT id, source_message_id, encrypted_body, received_at
                FROM inbox_messages
                WHERE relay_state = 'received'
                  AND content_type = 'text'
                ORDER BY received_at, id
                LIMIT 1;
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
            {
                id = reader.GetString(0);
                sourceMessageId = reader.GetString(1);
                // encrypted_body is a blob holding the protector's output, not yet readable text.
                encryptedBody = (byte[])reader[2];
                receivedAt = DateTimeOffset.Parse(reader.GetString(3));
            }
        }

        // No 'received' text message is waiting, so there is nothing to claim.
        if (id is null || sourceMessageId is null || encryptedBody is null)
        {
            await transaction.CommitAsync(cancellationToken);
            return null;
        }

        // The "N" format gives 32 hex digits without hyphens.
        var deliveryId = Guid.NewGuid().ToString("N");
        var now = DateTimeOffset.UtcNow;
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The INSERT is conditioned on changes() = 1, the row count of the UPDATE just before
            // it. A delivery row is created only if this call really moved the message out of
            // 'received'. If the message had already left that state, both statements change
            // nothing.
            command.CommandText =
                """
                UPDATE inbox_messages
                SET relay_state = 'relaying', last_error = NULL
                WHERE id = $id AND relay_state = 'received';

                INSERT INTO codex_adapter_deliveries(
                    id, inbox_message_id, session_id_hash, state,
                    claimed_at, submitted_at, completed_at, last_error)
                SELECT
                    $deliveryId, $id, $sessionHash, 'claimed',
                    $claimedAt, NULL, NULL, NULL
                WHERE changes() = 1;
                """;
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$deliveryId", deliveryId);
            command.Parameters.AddWithValue("$sessionHash", sessionHash);
            command.Parameters.AddWithValue("$claimedAt", now.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // The delivery row is missing only when the conditional INSERT was skipped. Rolling back
        // returns null rather than trying the next message.
        if (!await DeliveryExistsAsync(connection, transaction, deliveryId, cancellationToken))
        {
            await transaction.RollbackAsync(cancellationToken);
            return null;
        }

        // The claim is committed before decryption, so it persists even if decryption fails; the
        // failure is then recorded through a separate call.
        await transaction.CommitAsync(cancellationToken);

        try
        {
            var plaintext = protector.Unprotect(encryptedBody);
            try
            {
                return new CodexAdapterInboundMessage(
                    deliveryId,
                    sourceMessageId,
                    Encoding.UTF8.GetString(plaintext),
                    receivedAt);
            }
            finally
            {
                // Only the byte buffer is wiped; the string built from it above remains in managed
                // memory.
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
        catch (CryptographicException)
        {
            // Only a CryptographicException from Unprotect reaches here. FinishAsync accepts
            // 'claimed' to 'failed', so the delivery and its inbox message both become 'failed'
            // with this code, and the caller gets null.
            await MarkFailedAsync(deliveryId, "MESSAGE_DECRYPT_FAILED", cancellationToken);
            return null;
        }
    }

    /// <summary>
    /// The first UPDATE moves the delivery from 'claimed' to 'submitted' only for the matching
    /// session hash. The second UPDATE finds the inbox message through the delivery's new
    /// 'submitted' state, so the two must stay in this order. A repeated call changes nothing but
    /// still returns true, because the result checks the current state rather than a row count.
    /// </summary>
    public async Task<bool> MarkSubmittedAsync(
        string sessionId,
        string deliveryId,
        CancellationToken cancellationToken = default)
    {
        var sessionHash = HashSessionId(sessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(deliveryId);
        await using var connection = await database.OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            UPDATE codex_adapter_deliveries
            SET state = 'submitted', submitted_at = $now, last_error = NULL
            WHERE id = $deliveryId
              AND session_id_hash = $sessionHash
              AND state = 'claimed';

            UPDATE inbox_messages
            SET relay_state = 'awaiting_reply', last_error = NULL
            WHERE id = (
                SELECT inbox_message_id
                FROM codex_adapter_deliveries
                WHERE id = $deliveryId
                  AND session_id_hash = $sessionHash
                  AND state = 'submitted')
              AND relay_state = 'relaying';
            """;
        command.Parameters.AddWithValue("$deliveryId", deliveryId);
        command.Parameters.AddWithValue("$sessionHash", sessionHash);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken);
        // The state is read back because the non-query count would mix rows from both statements.
        var submitted = await DeliveryHasStateAsync(
            connection, transaction, deliveryId, sessionHash, "submitted", cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return submitted;
    }

    /// <summary>
    /// Only a 'claimed' delivery of this session can be released. Its message returns to 'received'
    /// with the reason stored in last_error, which makes it claimable again by any session. The
    /// inbox update locates the message through the delivery row, so it must run before the DELETE
    /// removes that row.
    /// </summary>
    public async Task<bool> ReleaseClaimAsync(
        string sessionId,
        string deliveryId,
        string reason,
        CancellationToken cancellationToken = default)
    {
        var sessionHash = HashSessionId(sessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(deliveryId);
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        await using var connection = await database.OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            UPDATE inbox_messages
            SET relay_state = 'received', last_error = $reason
            WHERE id = (
                SELECT inbox_message_id
                FROM codex_adapter_deliveries
                WHERE id = $deliveryId
                  AND session_id_hash = $sessionHash
                  AND state = 'claimed')
              AND relay_state = 'relaying';

            DELETE FROM codex_adapter_deliveries
            WHERE id = $deliveryId
              AND session_id_hash = $sessionHash
              AND state = 'claimed';
            """;
        command.Parameters.AddWithValue("$deliveryId", deliveryId);
        command.Parameters.AddWithValue("$sessionHash", sessionHash);
        command.Parameters.AddWithValue("$reason", reason);
        // The count covers both statements, so the result is true if either the message or the
        // delivery row was touched.
        var changed = await command.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return changed > 0;
    }

    /// <summary>
    /// Takes this session's earliest 'submitted' delivery, ordered by submitted_at, then
    /// claimed_at, then id, and moves it to 'completing' in the same transaction. The result is
    /// null when none is waiting or when the guarded update does not change exactly one row.
    /// </summary>
    public async Task<CodexAdapterCompletion?> BeginCompletionAsync(
        string sessionId,
        CancellationToken cancellationToken = default)
    {
        var sessionHash = HashSessionId(sessionId);
        await using var connection = await database.OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();

        string? deliveryId = null;
        string? sourceMessageId = null;

        // Find the submitted delivery for this session
        await using (var selectCommand = connection.CreateCommand())
        {
            selectCommand.Transaction = transaction;
            selectCommand.CommandText =
                """
                SELECT d.id, i.source_message_id
                FROM codex_adapter_deliveries d
                JOIN inbox_messages i ON i.id = d.inbox_message_id
                WHERE d.session_id_hash = $sessionHash
                  AND d.state = 'submitted'
                ORDER BY d.submitted_at, d.claimed_at, d.id
                LIMIT 1;
                """;
            selectCommand.Parameters.AddWithValue("$sessionHash", sessionHash);

            await using var reader = await selectCommand.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
            {
                deliveryId = reader.GetString(0);
                sourceMessageId = reader.GetString(1);
            }
        }

        if (deliveryId is null || sourceMessageId is null)
        {
            await transaction.CommitAsync(cancellationToken);
            return null;
        }

        await using (var updateCommand = connection.CreateCommand())
        {
            updateCommand.Transaction = transaction;
            updateCommand.CommandText =
                """
                UPDATE codex_adapter_deliveries
                SET state = 'completing', last_error = NULL
                WHERE id = $deliveryId
                  AND session_id_hash = $sessionHash
                  AND state = 'submitted';
                """;
            updateCommand.Parameters.AddWithValue("$deliveryId", deliveryId);
            updateCommand.Parameters.AddWithValue("$sessionHash", sessionHash);

            var changed = await updateCommand.ExecuteNonQueryAsync(cancellationToken);
            // Zero rows means the delivery left 'submitted' between the SELECT and this UPDATE, so
            // the transaction is rolled back.
            if (changed != 1)
            {
                await transaction.RollbackAsync(cancellationToken);
                return null;
            }
        }

        await transaction.CommitAsync(cancellationToken);
        return new CodexAdapterCompletion(deliveryId, sourceMessageId);
    }

    /// <summary>
    /// From 'completing' to 'completed'; the inbox message becomes 'relayed' with relayed_at
    /// stamped and last_error cleared.
    /// </summary>
    public Task<bool> MarkCompletedAsync(string deliveryId, CancellationToken cancellationToken = default)
        => FinishAsync(deliveryId, "completed", "relayed", null, cancellationToken);

    /// <summary>
    /// The delivery becomes 'reply_queued' and the message 'awaiting_reply' with errorCode kept in
    /// last_error. MarkReplyDeliveredBySourceMessageIdAsync finishes both later.
    /// </summary>
    public Task<bool> MarkReplyQueuedAsync(
        string deliveryId,
        string errorCode,
        CancellationToken cancellationToken = default)
        => FinishAsync(deliveryId, "reply_queued", "awaiting_reply", errorCode, cancellationToken);

    /// <summary>
    /// Unlike the other two finishers, this one also accepts a delivery that is still 'claimed', as
    /// the decrypt-failure path in ClaimNextAsync needs.
    /// </summary>
    public Task<bool> MarkFailedAsync(
        string deliveryId,
        string errorCode,
        CancellationToken cancellationToken = default)
        => FinishAsync(deliveryId, "failed", "failed", errorCode, cancellationToken);

    /// <summary>
    /// Transitions the delivery from 'reply_queued' to 'completed' and the linked
    /// inbox message from 'awaiting_reply' to 'relayed'. Returns true if any row
    /// was transitioned.
    /// </summary>
    public async Task<bool> MarkReplyDeliveredBySourceMessageIdAsync(
        string sourceMessageId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceMessageId);
        await using var connection = await database.OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The inbox update does not consult the delivery, so it applies to any message with this
        // source id that is in 'awaiting_reply'.
        command.CommandText =
            """
            UPDATE codex_adapter_deliveries
            SET state = 'completed', completed_at = $now, last_error = NULL
            WHERE inbox_message_id = (
                SELECT id FROM inbox_messages WHERE source_message_id = $sourceMessageId)
              AND state = 'reply_queued';

            UPDATE inbox_messages
            SET relay_state = 'relayed', relayed_at = $now, last_error = NULL
            WHERE source_message_id = $sourceMessageId
              AND relay_state = 'awaiting_reply';
            """;
        command.Parameters.AddWithValue("$sourceMessageId", sourceMessageId);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        var changed = await command.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return changed > 0;
    }

    /// <summary>
    /// Applies only to a delivery in 'completing', or in 'claimed' when it fails. The inbox update
    /// locates its message through the delivery's new state, so it follows the delivery update.
    /// </summary>
    private async Task<bool> FinishAsync(
        string deliveryId,
        string deliveryState,
        string inboxState,
        string? errorCode,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deliveryId);
        await using var connection = await database.OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The 'claimed' exception is checked inside SQL by comparing $deliveryState, so only
        // 'failed' can start from 'claimed'. completed_at is stamped for every outcome, including
        // failure. relayed_at changes only when the inbox target is 'relayed'. The inbox update
        // has no guard on the message's previous relay_state.
        command.CommandText =
            """
            UPDATE codex_adapter_deliveries
            SET state = $deliveryState,
                completed_at = $now,
                last_error = $errorCode
            WHERE id = $deliveryId
              AND (state = 'completing' OR (state = 'claimed' AND $deliveryState = 'failed'));

            UPDATE inbox_messages
            SET relay_state = $inboxState,
                relayed_at = CASE WHEN $inboxState = 'relayed' THEN $now ELSE relayed_at END,
                last_error = $errorCode
            WHERE id = (
                SELECT inbox_message_id
                FROM codex_adapter_deliveries
                WHERE id = $deliveryId
                  AND state = $deliveryState);
            """;
        command.Parameters.AddWithValue("$deliveryId", deliveryId);
        command.Parameters.AddWithValue("$deliveryState", deliveryState);
        command.Parameters.AddWithValue("$inboxState", inboxState);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        // A null errorCode is bound as DBNull.Value, so last_error is stored as SQL NULL and
        // cleared.
        command.Parameters.AddWithValue("$errorCode", (object?)errorCode ?? DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellationToken);
        // Passing a null session hash checks the delivery regardless of session. A repeated call
        // finds the delivery already in the target state and returns true, after rewriting the
        // inbox state and last_error again.
        var completed = await DeliveryHasStateAsync(
            connection, transaction, deliveryId, null, deliveryState, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return completed;
    }

    /// <summary>
    /// The statements run without an explicit transaction. 'completing' deliveries fall back to
    /// 'submitted', so BeginCompletionAsync can pick them up again, while their messages are left
    /// as they are. 'claimed' deliveries and their 'relaying' messages are marked failed rather
    /// than requeued. The inbox update finds its messages through the 'claimed' state, so it must
    /// precede the UPDATE that clears that state. 'submitted' deliveries are untouched.
    /// </summary>
    public async Task RecoverInterruptedAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText =
            """
            UPDATE codex_adapter_deliveries
            SET state = 'submitted', last_error = 'HOST_RESTARTED_DURING_COMPLETION'
            WHERE state = 'completing';

            UPDATE inbox_messages
            SET relay_state = 'failed',
                last_error = 'ADAPTER_DELIVERY_UNKNOWN_AFTER_RESTART'
            WHERE id IN (
                SELECT inbox_message_id
                FROM codex_adapter_deliveries
                WHERE state = 'claimed')
              AND relay_state = 'relaying';

            UPDATE codex_adapter_deliveries
            SET state = 'failed', last_error = 'ADAPTER_DELIVERY_UNKNOWN_AFTER_RESTART'
            WHERE state = 'claimed';
            """;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// All three counts come from one aggregate row over codex_adapter_deliveries.
    /// </summary>
    public async Task<CodexAdapterQueueStatus> GetQueueStatusAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT
                (SELECT COUNT(*) FROM inbox_messages WHERE relay_state = 'received'),
                SUM(CASE WHEN state = 'claimed' THEN 1 ELSE 0 END),
                SUM(CASE WHEN state IN ('submitted', 'completing') THEN 1 ELSE 0 END)
            FROM codex_adapter_deliveries;
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // An aggregate without GROUP BY always yields one row, even on an empty table.
        await reader.ReadAsync(cancellationToken);
        // SUM over zero rows gives NULL, so with no delivery rows at all both delivery counts come
        // back as NULL and are reported as 0; COUNT is never NULL.
        return new CodexAdapterQueueStatus(
            reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
            reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
            reader.IsDBNull(2) ? 0 : reader.GetInt32(2));
    }

    /// <summary>
    /// 'claimed', 'submitted' and 'completing' block a new claim for the session, while
    /// 'reply_queued', 'completed' and 'failed' do not.
    /// </summary>
    private static async Task<bool> HasActiveDeliveryAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sessionHash,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT EXISTS(
                SELECT 1
                FROM codex_adapter_deliveries
                WHERE session_id_hash = $sessionHash
                  AND state IN ('claimed', 'submitted', 'completing'));
            """;
        command.Parameters.AddWithValue("$sessionHash", sessionHash);
        var value = await command.ExecuteScalarAsync(cancellationToken);
        // EXISTS yields 0 or 1, converted from SQLite's integer result.
        return Convert.ToInt32(value) == 1;
    }

    /// <summary>
    /// No session or state filter is applied. It only tells whether the conditional INSERT in
    /// ClaimNextAsync ran for the fresh id just generated.
    /// </summary>
    private static async Task<bool> DeliveryExistsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string deliveryId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT EXISTS(
                SELECT 1 FROM codex_adapter_deliveries WHERE id = $deliveryId);
            """;
        command.Parameters.AddWithValue("$deliveryId", deliveryId);
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(value) == 1;
    }

    /// <summary>
    /// The optional session filter is spliced in as fixed SQL text containing only a parameter
    /// name. Every value is still bound as a parameter, so the same helper serves both
    /// session-checked and session-free lookups.
    /// </summary>
    private static async Task<bool> DeliveryHasStateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string deliveryId,
        string? sessionHash,
        string state,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            $"""
            SELECT EXISTS(
                SELECT 1
                FROM codex_adapter_deliveries
                WHERE id = $deliveryId
                  AND state = $state
                  {(sessionHash is null ? string.Empty : "AND session_id_hash = $sessionHash")});
            """;
        command.Parameters.AddWithValue("$deliveryId", deliveryId);
        command.Parameters.AddWithValue("$state", state);
        if (sessionHash is not null)
        {
            command.Parameters.AddWithValue("$sessionHash", sessionHash);
        }
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(value) == 1;
    }

    /// <summary>
    /// Rejects blank ids and ids over 512 UTF-16 characters, then returns SHA-256 as 64 uppercase
    /// hex characters. The same id always gives the same hash, which is what lets later calls find
    /// a session's deliveries through session_id_hash.
    /// </summary>
    private static string HashSessionId(string sessionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        if (sessionId.Length > 512)
        {
            throw new ArgumentException("Session id is too long.", nameof(sessionId));
        }

        var bytes = Encoding.UTF8.GetBytes(sessionId);
        try
        {
            return Convert.ToHexString(SHA256.HashData(bytes));
        }
        finally
        {
            // The UTF-8 copy is wiped after hashing; the caller's sessionId string itself is not
            // affected.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}
