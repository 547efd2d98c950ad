namespace WechatGateway.Storage;

/// <summary>
/// Reads the polling cursor that InboundBatchStore saves with each batch.
/// </summary>
public sealed class ReceiverStateStore(GatewayDatabase database)
{
    /// <summary>
    /// An empty cursor, the start of the bot's updates, when nothing was saved yet.
    /// </summary>
    public async Task<string> GetCursorAsync(
        string botAccountId,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await database.OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT cursor
            FROM receiver_state
            WHERE bot_account_id = $botAccountId;
            """;
        command.Parameters.AddWithValue("$botAccountId", botAccountId);
        return await command.ExecuteScalarAsync(cancellationToken) as string ?? string.Empty;
    }
}
