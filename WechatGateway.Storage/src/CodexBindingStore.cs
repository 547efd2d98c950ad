/*
 * Keeps a single Codex binding, the codex_binding row with id "primary", on connections opened
 * from the gateway database. SaveAsync inserts that row on first use and updates it in place
 * afterwards. GetAsync maps it back to a StoredCodexBinding, or returns null if nothing was saved.
 * Timestamps are stored as round-trip "O" text.
 */
namespace WechatGateway.Storage;

public sealed record StoredCodexBinding(
    string? ThreadId,
    string? CodexVersion,
    string WorkingDirectory,
    string ConnectionStatus,
    DateTimeOffset UpdatedAt);

public sealed class CodexBindingStore(GatewayDatabase database)
{
    /// <summary>
    /// Both methods use this fixed key, so the store reads and writes at most one row.
    /// </summary>
    private const string PrimaryBindingId = "primary";

    public async Task<StoredCodexBinding?> GetAsync(
        CancellationToken cancellationToken = default)
    {
        await using var connection =
            await database.OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT thread_id, codex_version, working_directory,
                   connection_status, updated_at
            FROM codex_binding
            WHERE id = $id
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$id", PrimaryBindingId);

        await using var reader = await command.ExecuteReaderAsync(
            cancellationToken);
        // No row means SaveAsync has not yet run for the primary id.
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        // Column indexes follow the SELECT order. updated_at is parsed from the text SaveAsync
        // wrote, and last_connected_at is not read here.
        return new StoredCodexBinding(
            ThreadId: reader.IsDBNull(0) ? null : reader.GetString(0),
            CodexVersion: reader.IsDBNull(1) ? null : reader.GetString(1),
            WorkingDirectory: reader.IsDBNull(2) ? null! : reader.GetString(2),
            ConnectionStatus: reader.GetString(3),
            UpdatedAt: DateTimeOffset.Parse(reader.GetString(4)));
    }

    public async Task SaveAsync(
        string? threadId,
        string? codexVersion,
        string? workingDirectory,
        string connectionStatus,
        CancellationToken cancellationToken = default)
    {
        // These two columns are overwritten on every save, unlike the nullable thread and version
        // fields.
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionStatus);

        var now = DateTimeOffset.UtcNow;
        await using var connection =
            await database.OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // A null threadId or codexVersion keeps the stored value through COALESCE, so saving "t1"
        // and later null still leaves "t1". last_connected_at takes the save time only when the
        // status is exactly 'online'. Otherwise it keeps its earlier value, or NULL on first
        // insert.
        command.CommandText = """
            INSERT INTO codex_binding(
                id, thread_id, codex_version, working_directory,
                connection_status, last_connected_at, updated_at)
            VALUES(
                $id, $threadId, $codexVersion, $workingDirectory,
                $connectionStatus,
                CASE WHEN $connectionStatus = 'online' THEN $now ELSE NULL END,
                $now)
            ON CONFLICT(id) DO UPDATE SET
                thread_id = COALESCE(excluded.thread_id, codex_binding.thread_id),
                codex_version = COALESCE(excluded.codex_version, codex_binding.codex_version),
                working_directory = excluded.working_directory,
                connection_status = excluded.connection_status,
                last_connected_at = CASE
                    WHEN excluded.connection_status = 'online' THEN excluded.updated_at
                    ELSE codex_binding.last_connected_at
                END,
                updated_at = excluded.updated_at;
            """;
        command.Parameters.AddWithValue("$id", PrimaryBindingId);
        // DBNull reaches SQL as NULL, which COALESCE then replaces with the existing value.
        command.Parameters.AddWithValue(
            "$threadId", threadId is null ? DBNull.Value : threadId);
        command.Parameters.AddWithValue(
            "$codexVersion", codexVersion is null ? DBNull.Value : codexVersion);
        command.Parameters.AddWithValue("$workingDirectory", workingDirectory);
        command.Parameters.AddWithValue("$connectionStatus", connectionStatus);
        // One string feeds both updated_at and an online last_connected_at, so the two match
        // exactly.
        command.Parameters.AddWithValue("$now", now.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
