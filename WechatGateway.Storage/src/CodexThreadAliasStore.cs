/*
 * Keeps three-digit short codes that point at a thread on a host, one SQLite row per alias, so a
 * thread can be found by its code or by its thread and host pair. AssignAsync validates the code,
 * checks inside one transaction who holds it, then replaces by delete and insert. Both reads map
 * the first matching row's four columns into a CodexThreadAlias. The private Find helpers take an
 * open connection and transaction from the caller, so the check and the write in AssignAsync share
 * one transaction.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace WechatGateway.Storage;

public sealed record CodexThreadAlias(
    string ShortCode,
    string ThreadId,
    string HostId,
    string LastTitle);

/// <summary>
/// Opens a new connection from the database for each call; no connection is held between calls.
/// </summary>
public sealed class CodexThreadAliasStore
{
    private readonly GatewayDatabase database;

    public CodexThreadAliasStore(GatewayDatabase database)
    {
        this.database = database;
    }

    /// <summary>
    /// Binds a code to a thread and host and returns the stored alias; replaceCodeOwner lets the
    /// caller take a code that another thread already holds.
    /// </summary>
    public async Task<CodexThreadAlias> AssignAsync(
        string shortCode,
        string threadId,
        string hostId,
        string title,
        CancellationToken cancellationToken = default,
        bool replaceCodeOwner = false)
    {
        // Exactly three characters, each '0' to '9': "042" passes, while "42", "1234" and
        // full-width digits throw.
        if (shortCode.Length != 3 || !shortCode.All(char.IsAsciiDigit))
        {
            throw new ArgumentException("Code must contain three ASCII digits.",
                nameof(shortCode));
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(threadId);
        ArgumentException.ThrowIfNullOrWhiteSpace(hostId);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);

        await using var connection = await database.OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        var occupant = await FindByCodeAsync(connection, transaction, shortCode,
            cancellationToken);
        // The code is refused only when another thread or host holds it; reassigning a code to the
        // same pair (compared ignoring case) goes on and refreshes the title.
        if (!replaceCodeOwner && occupant is not null &&
            (!StringComparer.OrdinalIgnoreCase.Equals(occupant.ThreadId, threadId) ||
             !StringComparer.OrdinalIgnoreCase.Equals(occupant.HostId, hostId)))
        {
            throw new InvalidOperationException(
                $"Code {shortCode} is already assigned to {occupant.LastTitle}.");
        }

        var now = DateTimeOffset.UtcNow;
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The delete clears both the row that holds the code and any earlier code of this thread
        // and host. If thread T on host H held "007" and is given "123", the "007" row and any
        // "123" row both go, so T is left with "123" alone. Because the row is recreated,
        // created_at is reset to now as well.
        command.CommandText = """
            DELETE FROM codex_thread_aliases
            WHERE short_code = $code
               OR (thread_id = $threadId AND host_id = $hostId);

            INSERT INTO codex_thread_aliases(
                short_code, thread_id, host_id, last_title, created_at, updated_at)
            VALUES($code, $threadId, $hostId, $title, $now, $now);
            """;
        command.Parameters.AddWithValue("$code", shortCode);
        command.Parameters.AddWithValue("$threadId", threadId);
        command.Parameters.AddWithValue("$hostId", hostId);
        command.Parameters.AddWithValue("$title", title);
        // Timestamps are stored as round-trip ISO 8601 text.
        command.Parameters.AddWithValue("$now", now.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken);
        // Without the commit, disposing the transaction undoes the delete and insert.
        await transaction.CommitAsync(cancellationToken);
        return new CodexThreadAlias(shortCode, threadId, hostId, title);
    }

    /// <summary>
    /// Returns null rather than throwing for a code that fails the three-digit rule, and does so
    /// without touching the database.
    /// </summary>
    public async Task<CodexThreadAlias?> GetByCodeAsync(
        string shortCode,
        CancellationToken cancellationToken = default)
    {
        if (shortCode.Length != 3 || !shortCode.All(char.IsAsciiDigit))
        {
            return null;
        }
        await using var connection = await database.OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT short_code, thread_id, host_id, last_title
            FROM codex_thread_aliases
            WHERE short_code = $code;
            """;
        command.Parameters.AddWithValue("$code", shortCode);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // Only the first row is read; null when nothing matches.
        return await reader.ReadAsync(cancellationToken)
            ? new CodexThreadAlias(
                reader.GetString(0), reader.GetString(1),
                reader.GetString(2), reader.GetString(3))
            : null;
    }

    /// <summary>
    /// Runs the lookup inside a transaction only because FindByThreadAsync expects one; nothing is
    /// written.
    /// </summary>
    public async Task<CodexThreadAlias?> GetByThreadAsync(
        string threadId,
        string hostId,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        var result = await FindByThreadAsync(connection, transaction, threadId, hostId,
            cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// Matches thread and host exactly as SQL compares them; the caller's command must run on the
    /// same connection as the transaction it passes.
    /// </summary>
    private static async Task<CodexThreadAlias?> FindByThreadAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string threadId,
        string hostId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT short_code, thread_id, host_id, last_title
            FROM codex_thread_aliases
            WHERE thread_id = $threadId AND host_id = $hostId;
            """;
        command.Parameters.AddWithValue("$threadId", threadId);
        command.Parameters.AddWithValue("$hostId", hostId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken)
            ? new CodexThreadAlias(
                reader.GetString(0), reader.GetString(1),
                reader.GetString(2), reader.GetString(3))
            : null;
    }

    /// <summary>
    /// Used by AssignAsync to find the current holder of a code inside its transaction.
    /// </summary>
    private static async Task<CodexThreadAlias?> FindByCodeAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string code,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT short_code, thread_id, host_id, last_title
            FROM codex_thread_aliases
            WHERE short_code = $code;
            """;
        command.Parameters.AddWithValue("$code", code);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken)
            ? new CodexThreadAlias(
                reader.GetString(0), reader.GetString(1),
                reader.GetString(2), reader.GetString(3))
            : null;
    }
}
