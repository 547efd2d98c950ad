/*
 * Tests for the storage stores, each run against a database created in a new temporary directory.
 * Several stores are opened over the same database and protector, so rows written by one store can
 * be read or changed by another. This covers handoffs such as inbound batches feeding conversation
 * contexts and the relay queue, and outbox state steering queue recovery. The file-based account
 * session store is tested separately in its own temporary directory.
 */
using System.Security.Cryptography;
using WechatGateway.Core;
using WechatGateway.Host;
using WechatGateway.Storage;

namespace WechatGateway.Tests;

/// <summary>
/// Each store's main transitions against a freshly initialized database, which is what shows a
/// schema lacking a column or a constraint.
/// </summary>
public sealed class StorageTests
{
    /// <summary>
    /// One protector instance is shared by every store in a test, so encrypted values written by
    /// one store can be decrypted by another.
    /// </summary>
    private readonly ISecretProtector protector = new WindowsDataProtector();

    /// <summary>
    /// Each call creates a new temporary subdirectory, so no two tests ever share a database file.
    /// </summary>
    internal static async Task<GatewayDatabase> NewDatabaseAsync()
    {
        var database = new GatewayDatabase(Path.Combine(Directory.CreateTempSubdirectory("wechatgateway-db-").FullName, "gateway.db"));
        await database.InitializeAsync();
        return database;
    }

    /// <summary>
    /// Returns the first column of the first row, or null when the query yields no rows.
    /// </summary>
    internal static async Task<object?> ScalarAsync(GatewayDatabase database, string sql)
    {
        await using var connection = await database.OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        return await command.ExecuteScalarAsync();
    }

    /// <summary>
    /// Static and shared by every test, and incremented with Interlocked, so parallel tests still
    /// get distinct offsets.
    /// </summary>
    private static long tick;

    // The queue orders by received_at, so messages built back to back get strictly later times.
    private static ClawBotInboundMessage Inbound(string id, string text, string sender = "user-1") =>
        new(id, sender, text, "ctx-" + id, DateTimeOffset.UtcNow.AddTicks(Interlocked.Increment(ref tick)));

    [Fact]
    public async Task CredentialsContextsAndInboundBatchesMoveTogether()
    {
        var database = await NewDatabaseAsync();
        var credentials = new BotCredentialStore(database, protector);
        var first = await credentials.ReplaceActiveAsync("bot-1", "token-1", "http://127.0.0.1:1/", "user-1");
        var second = await credentials.ReplaceActiveAsync("bot-2", "token-2", "http://127.0.0.1:1/", "user-1");
        // Tokens come back newest first.
        Assert.Equal(["token-2", "token-1"], (await credentials.LoadRecentTokensAsync()).Select(token => token.Token));

        var batches = new InboundBatchStore(database, protector);
        var saved = await batches.SaveAsync(second.Id, new ClawBotUpdateBatch("cursor-1", [Inbound("m1", "hello"), Inbound("m2", " ")]));
        var again = await batches.SaveAsync(second.Id, new ClawBotUpdateBatch("cursor-2", [Inbound("m1", "hello")]));
        // Of the two messages only m1 counts; the whitespace-only m2 is not inserted.
        Assert.Equal(1, saved.InsertedMessageCount);
        Assert.Equal(0, again.InsertedMessageCount);
        // Repeating m1 inserts nothing, yet the cursor still advances to the new batch's value.
        Assert.Equal("cursor-2", await new ReceiverStateStore(database).GetCursorAsync(second.Id));
        // A bot that never saved a batch gets an empty cursor, not null.
        Assert.Equal(string.Empty, await new ReceiverStateStore(database).GetCursorAsync(first.Id));

        var contexts = new ConversationContextStore(database, protector);
        // Lookup matches the sender despite surrounding spaces and different letter case.
        Assert.Equal("ctx-m1", await contexts.GetContextTokenAsync(second.Id, " USER-1 "));
        await batches.SaveAsync(second.Id, new ClawBotUpdateBatch("cursor-3", [Inbound("m3", "later")]));
        // A later message from the same sender replaces the stored context token.
        Assert.Equal("ctx-m3", await contexts.GetContextTokenAsync(second.Id, "user-1"));
    }

    [Fact]
    public async Task RelayQueueClaimsDefersAndRecoversFromTheOutbox()
    {
        var database = await NewDatabaseAsync();
        var batches = new InboundBatchStore(database, protector);
        await batches.SaveAsync("bot", new ClawBotUpdateBatch("c", [Inbound("m1", "first"), Inbound("m2", "second"), Inbound("m3", "third")]));
        var relay = new InboxRelayStore(database, protector);

        // Claims follow received_at order, so the oldest message comes first.
        var first = (await relay.ClaimNextAsync())!;
        Assert.Equal("first", first.Text);
        Assert.True(await relay.MarkAwaitingReplyAsync(first.RowId));
        var second = (await relay.ClaimNextAsync())!;
        Assert.True(await relay.DeferAsync(second.RowId, "TURN_ACTIVE"));
        Assert.Equal(new InboxQueueStatus(2, 0, 1, 0), await relay.GetQueueStatusAsync());

        // A sent Codex reply in the outbox makes the interrupted message relayed on recovery; the
        // deferred one goes back to the queue.
        var outbox = new OutboundDeliveryStore(database, protector);
        Assert.Equal(OutboundDeliveryReservation.Reserved, await outbox.ReserveAsync("codex.1", "codex", "m1", "reply"));
        await outbox.UpdateStateAsync("codex.1", "sent", null);
        await relay.RecoverInterruptedAsync();
        Assert.True(await relay.IsRelayedBySourceMessageIdAsync("m1"));
        // Getting "second" rather than "third" shows the deferred row returns to the queue ahead
        // of m3, because it keeps its earlier receive time.
        Assert.Equal("second", (await relay.ClaimNextAsync())!.Text);
    }

    [Fact]
    public async Task CodexRoutesAndAliasesKeepTheirRules()
    {
        var database = await NewDatabaseAsync();
        var routes = new CodexTargetRouteStore(database, protector);
        var replaced = await routes.CreateAsync("sender", "m1", "t1", "local", "Title", "old prompt", TimeSpan.FromMinutes(5));
        var route = await routes.CreateAsync("sender", "m2", "t2", "local", "Other", "new prompt", TimeSpan.FromMinutes(5));
        // Creating a second route for the same sender withdraws the first one's code. If the two
        // random codes happen to coincide, a different fixed code is queried, so the lookup cannot
        // succeed by hitting the new route.
        Assert.Null(await routes.GetPendingAsync("sender", replaced.ConfirmationCode == route.ConfirmationCode ? "000000" : replaced.ConfirmationCode));
        var expired = await routes.CreateAsync("sender", "m3", "t3", "local", "Late", "prompt", TimeSpan.Zero);
        // A zero lifetime means the route has already expired when it is looked up.
        Assert.Null(await routes.GetPendingAsync("sender", expired.ConfirmationCode));

        var aliases = new CodexThreadAliasStore(database);
        await aliases.AssignAsync("123", "t1", "local", "One");
        await aliases.AssignAsync("123", "t2", "local", "Two", replaceCodeOwner: true);
        // replaceCodeOwner moves code 123 from t1 to t2. Then 456 replaces t2's code, leaving 123
        // mapped to nothing.
        await aliases.AssignAsync("456", "t2", "local", "Two");
        Assert.Null(await aliases.GetByCodeAsync("123"));
        Assert.Equal("456", (await aliases.GetByThreadAsync("t2", "local"))!.ShortCode);
    }

    [Fact]
    public void AccountSessionIsKeptEncryptedAndAStaleOneGrantsNoRelay()
    {
        var root = Directory.CreateTempSubdirectory("wechatgateway-account-").FullName;
        var store = new ClientEntitlementStore(root);
        var now = DateTimeOffset.UtcNow;
        store.Save(new ClientAccountSession("token", "a@example.test", "pro", 30, now.AddDays(30), now));
        // The email must not appear in plain text in the session file.
        Assert.DoesNotContain("a@example.test", File.ReadAllText(Path.Combine(root, "account.session")));
        // A session last refreshed 73 hours ago loses bidirectional access, even though it expires
        // 30 days from now.
        Assert.False((store.Read()! with { RefreshedAt = now.AddHours(-73) }).HasBidirectionalAccess);
        Assert.Equal(store.GetOrCreateDeviceId(), store.GetOrCreateDeviceId());

        // Overwriting the file with random bytes makes Read return null instead of throwing.
        File.WriteAllBytes(Path.Combine(root, "account.session"), RandomNumberGenerator.GetBytes(64));
        Assert.Null(store.Read());
    }
}
