/*
 * Stores one polled batch of inbound bot messages in a single transaction. Non-blank message texts
 * go into inbox_messages, non-blank context tokens update a per-sender row in
 * conversation_contexts, and the poll cursor is written to receiver_state. Message bodies, raw
 * sender ids and context tokens are encrypted with the injected protector before storage, and
 * senders are matched by a hash of their normalised id. The cursor is saved in the same
 * transaction as the messages, so a failed save keeps neither and leaves the stored cursor where
 * it was.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using WechatGateway.Core;

namespace WechatGateway.Storage;

public sealed class InboundBatchStore
{
    private readonly GatewayDatabase database;
    private readonly ISecretProtector protector;

    public InboundBatchStore(
        GatewayDatabase database,
        ISecretProtector protector)
    {
        this.database = database;
        this.protector = protector;
    }

    public async Task<InboundBatchSaveResult> SaveAsync(
        string botAccountId,
        ClawBotUpdateBatch batch,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(botAccountId);
        ArgumentNullException.ThrowIfNull(batch);
        await using SqliteConnection connection =
            await database.OpenConnectionAsync(cancellationToken);
        await using SqliteTransaction transaction = connection.BeginTransaction();
        // This counts only rows actually added; a message skipped for blank text, or ignored by
        // INSERT OR IGNORE, adds 0. For example, three messages, one blank and one already stored,
        // give a count of 1.
        int insertedMessageCount = 0;
        foreach (ClawBotInboundMessage message in batch.Messages)
        {
            if (!string.IsNullOrWhiteSpace(message.Text))
            {
                insertedMessageCount += await SaveMessageAsync(
                    connection,
                    transaction,
                    botAccountId,
                    message,
                    cancellationToken);
            }
            // This check is independent of the text check, so a message with a token but blank
            // text still refreshes the sender's context.
            if (!string.IsNullOrWhiteSpace(message.ContextToken))
            {
                await SaveContextAsync(
                    connection,
                    transaction,
                    botAccountId,
                    message,
                    cancellationToken);
            }
        }

        // The flag is true whenever the batch held any message, even if none was stored because
        // all had blank text.
        await SaveCursorAsync(
            connection,
            transaction,
            botAccountId,
            batch.Cursor,
            batch.Messages.Count > 0,
            cancellationToken);
        // Nothing is kept until this commit. An exception earlier disposes the transaction
        // uncommitted, which rolls back every row written for the batch.
        await transaction.CommitAsync(cancellationToken);
        return new InboundBatchSaveResult(insertedMessageCount);
    }

    private async Task<int> SaveMessageAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string botAccountId,
        ClawBotInboundMessage message,
        CancellationToken cancellationToken)
    {
        // Callers reach this method only with non-blank text. The encrypted copy is zeroed in
        // finally once the command has run.
        byte[] encryptedBody = ProtectString(message.Text);
        try
        {
            await using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // New rows start in relay_state 'received' with no relay time or error. Each attempt
            // gets a fresh random id, so a repeat is dropped only if a table constraint rejects
            // it; the insert is then ignored and 0 rows are reported.
            command.CommandText =
                """
                INSERT OR IGNORE INTO inbox_messages(
                    id, bot_account_id, source_message_id, sender_id_hash,
                    encrypted_body, content_type, received_at, relay_state,
                    relayed_at, last_error)
                VALUES(
                    $id, $botAccountId, $sourceMessageId, $senderHash,
                    $encryptedBody, 'text', $receivedAt, 'received',
                    NULL, NULL);
                """;
            command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
            command.Parameters.AddWithValue("$botAccountId", botAccountId);
            command.Parameters.AddWithValue("$sourceMessageId", message.SourceMessageId);
            command.Parameters.AddWithValue(
                "$senderHash", HashUserId(message.RawSenderId));
            command.Parameters.Add("$encryptedBody", SqliteType.Blob).Value = encryptedBody;
            command.Parameters.AddWithValue(
                "$receivedAt", message.ReceivedAt.ToString("O"));
            // The result is the number of rows affected: 1 when inserted, 0 when ignored.
            return await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encryptedBody);
        }
    }

    private async Task SaveContextAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string botAccountId,
        ClawBotInboundMessage message,
        CancellationToken cancellationToken)
    {
        byte[] encryptedUserId = ProtectString(message.RawSenderId);
        byte[] encryptedContextToken = ProtectString(message.ContextToken);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        try
        {
            await using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // The row is keyed on bot account plus user hash. On conflict the existing row keeps
            // its id, and only the encrypted values and timestamps are replaced. Two messages from
            // one sender in a batch therefore leave the later one's token.
            command.CommandText =
                """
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
            command.Parameters.Add("$rawUserId", SqliteType.Blob).Value = encryptedUserId;
            command.Parameters.AddWithValue(
                "$userHash", HashUserId(message.RawSenderId));
            command.Parameters.Add("$contextToken", SqliteType.Blob).Value = encryptedContextToken;
            // Token and inbound times both come from the message's own receipt time, while
            // updated_at comes from the store's clock.
            command.Parameters.AddWithValue(
                "$receivedAt", message.ReceivedAt.ToString("O"));
            command.Parameters.AddWithValue(
                "$lastInboundAt", message.ReceivedAt.ToString("O"));
            command.Parameters.AddWithValue(
                "$updatedAt", now.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encryptedUserId);
            CryptographicOperations.ZeroMemory(encryptedContextToken);
        }
    }

    private static async Task SaveCursorAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string botAccountId,
        string cursor,
        bool receivedMessage,
        CancellationToken cancellationToken)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // On first insert, last_message_at is NULL when no message came. On update, the CASE keeps
        // the previous value unless this batch had messages, so an empty poll refreshes
        // last_poll_at and the cursor but not the message time. last_route_verified_at is set to
        // NULL on insert and is left alone by the update.
        command.CommandText =
            """
            INSERT INTO receiver_state(
                bot_account_id, cursor, last_poll_at, last_message_at,
                last_route_verified_at, updated_at)
            VALUES(
                $botAccountId, $cursor, $lastPollAt, $lastMessageAt,
                NULL, $updatedAt)
            ON CONFLICT(bot_account_id) DO UPDATE SET
                cursor = excluded.cursor,
                last_poll_at = excluded.last_poll_at,
                last_message_at = CASE
                    WHEN $receivedMessage = 1 THEN excluded.last_message_at
                    ELSE receiver_state.last_message_at
                END,
                updated_at = excluded.updated_at;
            """;
        command.Parameters.AddWithValue("$botAccountId", botAccountId);
        command.Parameters.AddWithValue("$cursor", cursor);
        command.Parameters.AddWithValue("$lastPollAt", now.ToString("O"));
        // last_message_at uses the save time, not any message's receipt time.
        command.Parameters.AddWithValue("$lastMessageAt", receivedMessage ? now.ToString("O") : DBNull.Value);
        command.Parameters.AddWithValue("$receivedMessage", receivedMessage ? 1 : 0);
        command.Parameters.AddWithValue("$updatedAt", now.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private static string HashUserId(string value)
    {
        // Trimming and upper-casing before SHA-256 make " abc " and "ABC" hash alike. The result
        // is 64 uppercase hex characters, and the UTF-8 copy is zeroed afterwards.
        byte[] bytes = Encoding.UTF8.GetBytes(value.Trim().ToUpperInvariant());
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
        // Only the plaintext buffer is zeroed here. The returned ciphertext goes to the caller,
        // which zeroes it after use.
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        try
        {
            return protector.Protect(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}

/// <summary>
/// Holds the number of inbox rows newly inserted by one SaveAsync call.
/// </summary>
public sealed record InboundBatchSaveResult(int InsertedMessageCount);
