/*
 * Tracks each gateway process run as a row in gateway_runs. StartAsync, in one transaction, closes
 * any run that never recorded a stop as an unexpected exit and then opens a new row. CompleteAsync
 * later closes that row by the id StartAsync returned. A run whose CompleteAsync never ran stays
 * open, and the next StartAsync finds and repairs it.
 */
using Microsoft.Data.Sqlite;

namespace WechatGateway.Storage;

public sealed class GatewayRunStore
{
    private readonly GatewayDatabase database;

    public GatewayRunStore(GatewayDatabase database)
    {
        this.database = database;
    }

    public async Task<GatewayRunStartResult> StartAsync(
        string appVersion,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appVersion);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The "N" format gives 32 hex digits without hyphens, and CompleteAsync matches rows by
        // this exact text.
        string runId = Guid.NewGuid().ToString("N");
        await using SqliteConnection connection =
            await database.OpenConnectionAsync(cancellationToken);
        await using SqliteTransaction transaction =
            (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        DateTimeOffset? previousStartedAt = null;
        await using (SqliteCommand previous = connection.CreateCommand())
        {
            previous.Transaction = transaction;
            previous.CommandText =
                """
                SELECT started_at
                FROM gateway_runs
                WHERE stopped_at IS NULL
                ORDER BY started_at DESC
                LIMIT 1;
                """;
            // Start times are UtcNow written in "O" format, so they share one offset and sort as
            // text in time order. If no open row exists, or its text fails to parse,
            // previousStartedAt stays null and the repair below is skipped.
            if (await previous.ExecuteScalarAsync(cancellationToken) is string value &&
                DateTimeOffset.TryParse(value, out DateTimeOffset parsed))
            {
                previousStartedAt = parsed;
            }
        }

        if (previousStartedAt.HasValue)
        {
            // This closes every open row, not only the newest one read above, and uses this
            // start's time as their stop time. It runs before the insert, so the new row is left
            // untouched.
            await using SqliteCommand repair = connection.CreateCommand();
            repair.Transaction = transaction;
            repair.CommandText =
                """
                UPDATE gateway_runs
                SET stopped_at = $stoppedAt,
                    shutdown_kind = 'unexpected_exit',
                    last_error = 'process_ended_without_clean_shutdown'
                WHERE stopped_at IS NULL;
                """;
            repair.Parameters.AddWithValue("$stoppedAt", now.ToString("O"));
            await repair.ExecuteNonQueryAsync(cancellationToken);
        }

        await using SqliteCommand insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText =
            """
            INSERT INTO gateway_runs(
                id, started_at, stopped_at, shutdown_kind, app_version, last_error)
            VALUES($id, $startedAt, NULL, NULL, $appVersion, NULL);
            """;
        insert.Parameters.AddWithValue("$id", runId);
        insert.Parameters.AddWithValue("$startedAt", now.ToString("O"));
        insert.Parameters.AddWithValue("$appVersion", appVersion);
        await insert.ExecuteNonQueryAsync(cancellationToken);
        // The repair and the insert commit together. A failure before this point leaves the
        // transaction uncommitted, and disposing it rolls both back.
        await transaction.CommitAsync(cancellationToken);
        return new GatewayRunStartResult(runId, previousStartedAt.HasValue, previousStartedAt);
    }

    public async Task CompleteAsync(
        string runId, string shutdownKind,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runId);
        ArgumentException.ThrowIfNullOrWhiteSpace(shutdownKind);
        await using SqliteConnection connection =
            await database.OpenConnectionAsync(cancellationToken);
        await using SqliteCommand command = connection.CreateCommand();
        // Only a still-open row matches. A repeated call, or one made after StartAsync has already
        // marked the row unexpected_exit, changes nothing and raises no error.
        command.CommandText =
            """
            UPDATE gateway_runs
            SET stopped_at = $stoppedAt,
                shutdown_kind = $shutdownKind
            WHERE id = $id AND stopped_at IS NULL;
            """;
        command.Parameters.AddWithValue("$id", runId);
        command.Parameters.AddWithValue("$stoppedAt", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$shutdownKind", shutdownKind);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
