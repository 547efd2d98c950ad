using System.Security.Cryptography;
using WechatGateway.Core;
using WechatGateway.Storage;

namespace WechatGateway.Tests;

/// <summary>
/// Each store's main transitions against a freshly initialized database, which is what shows a
/// schema lacking a column or a constraint.
/// </summary>
public sealed class StorageTests
{
    private sealed class ReversingProtector : ISecretProtector
    {
        public byte[] Protect(byte[] plaintext) => plaintext.Reverse().ToArray();

        public byte[] Unprotect(byte[] ciphertext) => ciphertext.Reverse().ToArray();
    }

    private readonly ISecretProtector protector = new ReversingProtector();

    private static async Task<GatewayDatabase> NewDatabaseAsync()
    {
        var paths = new GatewayDataPaths(Directory.CreateTempSubdirectory("wechatgateway-db-").FullName);
        paths.EnsureDirectories();
        var database = new GatewayDatabase(paths.DatabasePath);
        await database.InitializeAsync();
        await database.InitializeAsync();
        return database;
    }

    private static ClawBotInboundMessage Inbound(string id, string text, string sender = "user-1") =>
        new(id, sender, text, "ctx-" + id, DateTimeOffset.UtcNow);

    [Fact]
    public async Task CredentialsContextsAndInboundBatchesMoveTogether()
    {
        var database = await NewDatabaseAsync();
        var credentials = new BotCredentialStore(database, protector);
        Assert.False((await credentials.ReadActiveAsync()).HasStoredCredential);
        var first = await credentials.ReplaceActiveAsync("bot-1", "token-1", "http://127.0.0.1:1/", "user-1");
        var second = await credentials.ReplaceActiveAsync("bot-2", "token-2", "http://127.0.0.1:1/", "user-1");
        Assert.Equal(second.Id, (await credentials.GetActiveAsync())!.Id);
        Assert.Equal(["token-2", "token-1"], (await credentials.LoadRecentTokensAsync()).Select(token => token.Token));

        var batches = new InboundBatchStore(database, protector);
        var saved = await batches.SaveAsync(second.Id, new ClawBotUpdateBatch("cursor-1", [Inbound("m1", "hello"), Inbound("m2", " ")]));
        var again = await batches.SaveAsync(second.Id, new ClawBotUpdateBatch("cursor-2", [Inbound("m1", "hello")]));
        Assert.Equal(1, saved.InsertedMessageCount);
        Assert.Equal(0, again.InsertedMessageCount);
        Assert.Equal("cursor-2", await new ReceiverStateStore(database).GetCursorAsync(second.Id));
        Assert.Equal(string.Empty, await new ReceiverStateStore(database).GetCursorAsync(first.Id));

        var contexts = new ConversationContextStore(database, protector);
        Assert.Equal("ctx-m1", await contexts.GetContextTokenAsync(second.Id, " USER-1 "));
        await contexts.SaveAsync(second.Id, Inbound("m3", "later"));
        Assert.Equal("ctx-m3", await contexts.GetContextTokenAsync(second.Id, "user-1"));
        Assert.True(await contexts.RemoveAsync(second.Id, "user-1"));
        Assert.Null(await contexts.GetContextTokenAsync(second.Id, "user-1"));
    }

    [Fact]
    public async Task RelayQueueClaimsDefersAndRecoversFromTheOutbox()
    {
        var database = await NewDatabaseAsync();
        var batches = new InboundBatchStore(database, protector);
        await batches.SaveAsync("bot", new ClawBotUpdateBatch("c", [Inbound("m1", "first"), Inbound("m2", "second"), Inbound("m3", "third")]));
        var relay = new InboxRelayStore(database, protector);

        var first = (await relay.ClaimNextAsync())!;
        Assert.Equal("first", first.Text);
        Assert.Equal("m1", await relay.GetCurrentReplySourceMessageIdAsync());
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
        Assert.Equal("second", (await relay.ClaimNextAsync())!.Text);

        var third = (await relay.ClaimNextAsync())!;
        Assert.True(await relay.MarkAwaitingReplyAsync(third.RowId));
        Assert.True(await relay.MarkRelayedBySourceMessageIdAsync("m3"));
        await relay.SkipExistingReceivedAsync();
        Assert.Null(await relay.ClaimNextAsync());
    }

    [Fact]
    public async Task OutboxReservationAnswersRepeatsConflictsAndUnknownAttempts()
    {
        var outbox = new OutboundDeliveryStore(await NewDatabaseAsync(), protector);
        Assert.Equal(OutboundDeliveryReservation.Reserved, await outbox.ReserveAsync("r1", "push", null, "text"));
        Assert.Equal(OutboundDeliveryReservation.Conflict, await outbox.ReserveAsync("r1", "push", null, "other"));
        await outbox.UpdateStateAsync("r1", "sending", null);
        Assert.Equal(OutboundDeliveryReservation.Unknown, await outbox.ReserveAsync("r1", "push", null, "text"));
        await outbox.UpdateStateAsync("r1", "sent", null);
        Assert.Equal(OutboundDeliveryReservation.AlreadySent, await outbox.ReserveAsync("r1", "push", null, "text"));

        await outbox.ReserveAsync("codex.2", "codex", "m2", "reply two");
        await outbox.UpdateStateAsync("codex.2", "failed", "SEND_FAILED");
        Assert.Equal(OutboundDeliveryReservation.Reserved, await outbox.ReserveAsync("codex.2", "codex", "m2", "reply two"));
        Assert.Equal([new UnsentCodexReply("codex.2", "m2", "reply two")], await outbox.ListUnsentCodexRepliesAsync());
    }

    [Fact]
    public async Task AdapterDeliveriesGoFromClaimToCompletion()
    {
        var database = await NewDatabaseAsync();
        await new InboundBatchStore(database, protector).SaveAsync("bot", new ClawBotUpdateBatch("c", [Inbound("m1", "one"), Inbound("m2", "two")]));
        var adapter = new CodexDesktopAdapterStore(database, protector);

        var claimed = (await adapter.ClaimNextAsync("session"))!;
        Assert.Null(await adapter.ClaimNextAsync("session"));
        Assert.Null(await adapter.BeginCompletionAsync("session"));
        Assert.True(await adapter.MarkSubmittedAsync("session", claimed.DeliveryId));
        var completion = (await adapter.BeginCompletionAsync("session"))!;
        Assert.Equal("m1", completion.SourceMessageId);
        Assert.True(await adapter.MarkReplyQueuedAsync(completion.DeliveryId, "SEND_FAILED"));
        Assert.True(await adapter.MarkReplyDeliveredBySourceMessageIdAsync("m1"));

        var next = (await adapter.ClaimNextAsync("session"))!;
        Assert.Equal("two", next.Text);
        Assert.True(await adapter.ReleaseClaimAsync("session", next.DeliveryId, "not now"));
        Assert.Equal(new CodexAdapterQueueStatus(1, 0, 0), await adapter.GetQueueStatusAsync());
    }

    [Fact]
    public async Task CodexBindingRoutesAndAliasesKeepTheirRules()
    {
        var database = await NewDatabaseAsync();
        var binding = new CodexBindingStore(database);
        await binding.SaveAsync("thread-1", "1.0", "/work", "online");
        await binding.SaveAsync(null, null, "/work", "recovering");
        var stored = (await binding.GetAsync())!;
        Assert.Equal(("thread-1", "recovering"), (stored.ThreadId, stored.ConnectionStatus));

        var routes = new CodexTargetRouteStore(database, protector);
        var replaced = await routes.CreateAsync("sender", "m1", "t1", "local", "Title", "old prompt", TimeSpan.FromMinutes(5));
        var route = await routes.CreateAsync("sender", "m2", "t2", "local", "Other", "new prompt", TimeSpan.FromMinutes(5));
        Assert.Null(await routes.GetPendingAsync("sender", replaced.ConfirmationCode == route.ConfirmationCode ? "000000" : replaced.ConfirmationCode));
        Assert.Equal("new prompt", (await routes.GetPendingAsync("sender", route.ConfirmationCode))!.Prompt);
        await routes.MarkSentAsync(route.Id);
        Assert.Equal("t2", (await routes.GetMostRecentSentTargetAsync("sender"))!.TargetThreadId);
        var expired = await routes.CreateAsync("sender", "m3", "t3", "local", "Late", "prompt", TimeSpan.Zero);
        Assert.Null(await routes.GetPendingAsync("sender", expired.ConfirmationCode));

        var aliases = new CodexThreadAliasStore(database);
        await aliases.AssignAsync("123", "t1", "local", "One");
        await Assert.ThrowsAsync<InvalidOperationException>(() => aliases.AssignAsync("123", "t2", "local", "Two"));
        await aliases.AssignAsync("123", "t2", "local", "Two", replaceCodeOwner: true);
        await aliases.AssignAsync("456", "t2", "local", "Two");
        Assert.Null(await aliases.GetByCodeAsync("123"));
        Assert.Equal("456", (await aliases.GetByThreadAsync("t2", "local"))!.ShortCode);
    }

    [Fact]
    public async Task SecondStartReportsTheUnexpectedExitOfAnOpenRun()
    {
        var runs = new GatewayRunStore(await NewDatabaseAsync());
        var first = await runs.StartAsync("1.0");
        Assert.False(first.RecoveredUnexpectedExit);
        var second = await runs.StartAsync("1.0");
        Assert.True(second.RecoveredUnexpectedExit);
        Assert.NotNull(second.PreviousStartedAt);
        await runs.CompleteAsync(second.RunId, "clean_exit");
        Assert.False((await runs.StartAsync("1.0")).RecoveredUnexpectedExit);
    }

    [Fact]
    public void AccountSessionIsKeptEncryptedAndOnlyAFreshPaidOneGrantsTheRelay()
    {
        var root = Directory.CreateTempSubdirectory("wechatgateway-account-").FullName;
        var store = new ClientEntitlementStore(root);
        var now = DateTimeOffset.UtcNow;
        store.Save(new ClientAccountSession("token", "a@example.test", "pro", 30, now.AddDays(30), now));
        Assert.True(store.Read()!.HasBidirectionalAccess);
        Assert.DoesNotContain("a@example.test", File.ReadAllText(Path.Combine(root, "account.session")));
        Assert.False((store.Read()! with { Plan = "free" }).HasBidirectionalAccess);
        Assert.False((store.Read()! with { RefreshedAt = now.AddHours(-73) }).HasBidirectionalAccess);
        Assert.Equal(store.GetOrCreateDeviceId(), store.GetOrCreateDeviceId());

        File.WriteAllBytes(Path.Combine(root, "account.session"), RandomNumberGenerator.GetBytes(64));
        Assert.Null(store.Read());
        store.Delete();
        Assert.Null(store.Read());
    }
}
