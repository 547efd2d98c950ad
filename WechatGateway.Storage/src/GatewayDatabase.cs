/*
 * Builds one connection string for a SQLite file and hands out freshly opened connections.
 * InitializeAsync runs the whole Schema script as a single command. Because every table uses
 * CREATE TABLE IF NOT EXISTS, repeated runs keep existing tables and rows as they are, and they
 * also add no new columns to tables that already exist. OpenConnectionAsync gives each connection
 * the same busy timeout, and the caller owns and must dispose what it returns.
 */
using Microsoft.Data.Sqlite;

namespace WechatGateway.Storage;

/// <summary>
/// The gateway's SQLite file. InitializeAsync creates every table the stores use and may run on
/// every start; each store opens its own connection through OpenConnectionAsync.
/// </summary>
public sealed class GatewayDatabase
{
    /// <summary>
    /// WAL journal mode is stored in the database file itself, so it remains in effect for later
    /// connections once set. Columns named encrypted hold BLOBs, and timestamps are TEXT. The CHECK
    /// on outbox_messages rejects any delivery_state outside its six listed values. The UNIQUE
    /// constraints allow one conversation context per bot account and user hash, one inbox row per
    /// source_message_id, and one alias per thread and host pair. Inserting a duplicate there fails
    /// unless the statement handles the conflict.
    /// </summary>
    private const string Schema =
        """
        PRAGMA journal_mode = WAL;

        CREATE TABLE IF NOT EXISTS bot_accounts(
            id TEXT PRIMARY KEY,
            bot_id TEXT NOT NULL,
            encrypted_bot_token BLOB NOT NULL,
            base_url TEXT NOT NULL,
            status TEXT NOT NULL,
            created_at TEXT NOT NULL,
            verified_at TEXT,
            retired_at TEXT,
            bound_user_id_encrypted BLOB);

        CREATE TABLE IF NOT EXISTS conversation_contexts(
            id TEXT PRIMARY KEY,
            bot_account_id TEXT NOT NULL,
            raw_user_id_encrypted BLOB NOT NULL,
            canonical_user_id_hash TEXT NOT NULL,
            encrypted_context_token BLOB NOT NULL,
            token_received_at TEXT NOT NULL,
            last_inbound_at TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            UNIQUE(bot_account_id, canonical_user_id_hash));

        CREATE TABLE IF NOT EXISTS receiver_state(
            bot_account_id TEXT PRIMARY KEY,
            cursor TEXT NOT NULL,
            last_poll_at TEXT,
            last_message_at TEXT,
            last_route_verified_at TEXT,
            updated_at TEXT NOT NULL);

        CREATE TABLE IF NOT EXISTS inbox_messages(
            id TEXT PRIMARY KEY,
            bot_account_id TEXT NOT NULL,
            source_message_id TEXT NOT NULL UNIQUE,
            sender_id_hash TEXT NOT NULL,
            encrypted_body BLOB NOT NULL,
            content_type TEXT NOT NULL,
            received_at TEXT NOT NULL,
            relay_state TEXT NOT NULL,
            relayed_at TEXT,
            last_error TEXT);

        CREATE TABLE IF NOT EXISTS outbox_messages(
            id TEXT PRIMARY KEY,
            source_type TEXT NOT NULL,
            source_reference TEXT,
            text_hash TEXT NOT NULL,
            encrypted_text BLOB NOT NULL,
            delivery_state TEXT NOT NULL CHECK(delivery_state IN
                ('pending', 'sending', 'sent', 'failed', 'unknown', 'abandoned')),
            attempt_count INTEGER NOT NULL DEFAULT 0,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            last_error TEXT);

        CREATE TABLE IF NOT EXISTS codex_binding(
            id TEXT PRIMARY KEY,
            thread_id TEXT,
            codex_version TEXT,
            working_directory TEXT,
            connection_status TEXT NOT NULL,
            last_connected_at TEXT,
            updated_at TEXT NOT NULL);

        CREATE TABLE IF NOT EXISTS codex_target_routes(
            id TEXT PRIMARY KEY,
            sender_id_hash TEXT NOT NULL,
            source_message_id TEXT NOT NULL,
            confirmation_code TEXT NOT NULL,
            target_thread_id TEXT NOT NULL,
            target_host_id TEXT NOT NULL,
            target_title TEXT NOT NULL,
            encrypted_prompt BLOB NOT NULL,
            state TEXT NOT NULL,
            created_at TEXT NOT NULL,
            expires_at TEXT NOT NULL,
            completed_at TEXT,
            last_error TEXT);

        CREATE TABLE IF NOT EXISTS codex_thread_aliases(
            short_code TEXT PRIMARY KEY,
            thread_id TEXT NOT NULL,
            host_id TEXT NOT NULL,
            last_title TEXT NOT NULL,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            UNIQUE(thread_id, host_id));

        CREATE TABLE IF NOT EXISTS codex_adapter_deliveries(
            id TEXT PRIMARY KEY,
            inbox_message_id TEXT NOT NULL,
            session_id_hash TEXT NOT NULL,
            state TEXT NOT NULL,
            claimed_at TEXT NOT NULL,
            submitted_at TEXT,
            completed_at TEXT,
            last_error TEXT);

        CREATE TABLE IF NOT EXISTS gateway_runs(
            id TEXT PRIMARY KEY,
            started_at TEXT NOT NULL,
            stopped_at TEXT,
            shutdown_kind TEXT,
            app_version TEXT NOT NULL,
            last_error TEXT);
        """;

    /// <summary>
    /// Built once in the constructor and reused by every OpenConnectionAsync call.
    /// </summary>
    private readonly string connectionString;

    public GatewayDatabase(string path)
    {
        // ReadWriteCreate creates the file if it is missing, but not its folder. With pooling off,
        // disposing a connection closes its file handle instead of keeping it in a pool.
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString();
    }

    /// <summary>
    /// Also sets WAL mode through the script's first statement; the statements run in order.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = Schema;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Several processes and threads share the file, so a busy database is waited for rather than
    /// failing at once.
    /// </summary>
    public async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken = default)
    {
        // A new native connection is made each time, because pooling is off.
        var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // busy_timeout is a per-connection setting, so it is applied on every open. A locked
        // database is retried for up to 5000 ms before the command fails with a busy error.
        command.CommandText = "PRAGMA busy_timeout = 5000;";
        await command.ExecuteNonQueryAsync(cancellationToken);
        // Returned open; disposing it is the caller's job.
        return connection;
    }
}
