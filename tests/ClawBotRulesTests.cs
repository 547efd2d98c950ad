using System.Collections.Concurrent;
using WechatGateway.ClawBot;
using WechatGateway.Core;
using WechatGateway.Host;
using WechatGateway.Storage;

namespace WechatGateway.Tests;

/// <summary>
/// The rules of the ClawBot classes, in-process against a fresh database, with scripted iLink
/// clients; the updates cursor against the iLink stand-in.
/// </summary>
[Collection("Processes")]
public sealed class ClawBotRulesTests
{
    /// <summary>
    /// One fake serves as all three client interfaces, so the binding, polling and sending calls of
    /// a test land in the same queues and lists.
    /// </summary>
    private sealed class ScriptedIlink : IClawBotBindingClient, IClawBotUpdateClient, IClawBotMessageClient
    {
        /// <summary>Status answers in order; one marked NeedsCode waits (a long poll) until a code comes.</summary>
        public readonly ConcurrentQueue<(QrBindingStatus Status, bool NeedsCode)> Statuses = new();
        /// <summary>
        /// Each status poll is logged with its base URL and code, so a test can check which host
        /// and code the last poll used.
        /// </summary>
        public readonly ConcurrentQueue<(string BaseUrl, string? Code)> Polls = new();
        /// <summary>
        /// Notify start and stop calls are logged in order as "start token" or "stop token".
        /// </summary>
        public readonly ConcurrentQueue<string> Calls = new();
        /// <summary>
        /// Successful sends only, in order, as (client id, text, context token).
        /// </summary>
        public readonly List<(string ClientId, string Text, string? Context)> Sent = [];
        /// <summary>
        /// A one-shot failure: the next send takes it and clears it in a single
        /// Interlocked.Exchange, so only that one send throws.
        /// </summary>
        public Exception? NextSendFailure;
        /// <summary>
        /// Counts BeginBindingAsync calls; it numbers the sessions (qr1, img1, …) and lets a test
        /// count QR refreshes.
        /// </summary>
        public int Begins;

        public Task<QrBindingSession> BeginBindingAsync(IReadOnlyCollection<LocalBotToken> localTokens, CancellationToken cancellationToken)
        {
            // The count starts at 1, so the first session is qr1 with image img1.
            var number = Interlocked.Increment(ref Begins);
            return Task.FromResult(new QrBindingSession($"qr{number}", $"img{number}", "https://login.example"));
        }

        public async Task<QrBindingStatus> GetBindingStatusAsync(QrBindingSession session, string? verificationCode, CancellationToken cancellationToken)
        {
            Polls.Enqueue((session.BaseUrl, verificationCode));
            // Peeking first means an entry marked NeedsCode stays queued while the code is null,
            // so that poll falls through to the endless wait below; an entry is answered once a
            // code is sent.
            if (Statuses.TryPeek(out var next) && (!next.NeedsCode || verificationCode is not null) && Statuses.TryDequeue(out next))
            {
                return next.Status;
            }

            // Blocks until the caller cancels, like a long poll that never answers; cancellation
            // ends it with an exception.
            await Task.Delay(Timeout.Infinite, cancellationToken);
            throw new InvalidOperationException();
        }

        public Task NotifyStartAsync(string baseUrl, string botToken, CancellationToken cancellationToken) { Calls.Enqueue($"start {botToken}"); return Task.CompletedTask; }

        public Task NotifyStopAsync(string baseUrl, string botToken, CancellationToken cancellationToken) { Calls.Enqueue($"stop {botToken}"); return Task.CompletedTask; }

        public async Task<ClawBotUpdateBatch> PollUpdatesAsync(string baseUrl, string botToken, string cursor, CancellationToken cancellationToken)
        {
            // Every poll answers the same one-message batch with cursor "cursor-1". The token
            // "expired" throws error -14 instead.
            await Task.Delay(50, cancellationToken);
            return botToken == "expired"
                ? throw new IlinkApiException("getupdates", -14, -14, "session expired")
                : new ClawBotUpdateBatch("cursor-1", [new ClawBotInboundMessage("m1", "user", "hello", "ctx-1", DateTimeOffset.UtcNow)]);
        }

        public Task SendTextMessageAsync(string baseUrl, string botToken, string rawRecipientId, string text, string clientId, string? contextToken, CancellationToken cancellationToken)
        {
            // The failure is thrown before anything is recorded, so a failed send never shows up
            // in Sent.
            if (Interlocked.Exchange(ref NextSendFailure, null) is { } failure) throw failure;
            Sent.Add((clientId, text, contextToken));
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task PushServiceAnswersEachErrorCode()
    {
        var database = await StorageTests.NewDatabaseAsync();
        var protector = new WindowsDataProtector();
        var credentials = new BotCredentialStore(database, protector);
        var contexts = new ConversationContextStore(database, protector);
        var ilink = new ScriptedIlink();
        var push = new ClawBotPushService(ilink, credentials, contexts, new OutboundDeliveryStore(database, protector));
        // Returns only the error code; null means the send was accepted.
        async Task<string?> CodeAsync(string id, string text) => (await push.SendAsync(id, text, default)).ErrorCode;

        Assert.Equal("INVALID_REQUEST_ID", await CodeAsync(" ", "text"));
        Assert.Equal("INVALID_TEXT", await CodeAsync("r1", " "));
        // 1,700 × 101 = 171,700 characters, which the service rejects as too large. This is
        // checked before any credential exists.
        Assert.Equal("MESSAGE_TOO_LARGE", await CodeAsync("r1", new string('x', 1_700 * 101)));
        var credential = await credentials.ReplaceActiveAsync("bot", "token", "https://base.example", "user");
        // A credential alone is not enough: no conversation context exists yet for "user".
        Assert.Equal("CONTEXT_REQUIRED", await CodeAsync("r1", "text"));
        // The saved inbound message supplies ctx-1, which every later send carries.
        await contexts.SaveAsync(credential.Id, new ClawBotInboundMessage("m1", "user", "", "ctx-1", DateTimeOffset.UtcNow));

        // Nothing reached iLink, so the same request id is sent again.
        ilink.NextSendFailure = new HttpRequestException(HttpRequestError.ConnectionError);
        // With a connection error, the retry with the same id r1 is accepted, and only one r1 row
        // is kept.
        Assert.Equal("SEND_FAILED", await CodeAsync("r1", "text"));
        Assert.Null(await CodeAsync("r1", "text"));
        ilink.NextSendFailure = new TaskCanceledException("timed out");
        // A timeout leaves delivery unknown. Repeating r2 gives the same code, and r2 never
        // appears in Sent.
        Assert.Equal("DELIVERY_UNKNOWN", await CodeAsync("r2", "text"));
        Assert.Equal("DELIVERY_UNKNOWN", await CodeAsync("r2", "text"));
        Assert.True((await push.SendCodexReplyAsync("c1", "source-9", "reply", default)).Accepted);
        // Client ids are the request id with "-0" added.
        Assert.Equal([("r1-0", "text", "ctx-1"), ("c1-0", "reply", "ctx-1")], ilink.Sent);

        // The outbox rows, ordered by id: the Codex reply keeps its source reference, push rows
        // have none, and r2 stays unknown.
        Assert.Equal("c1:codex:source-9:sent r1:push::sent r2:push::unknown", await StorageTests.ScalarAsync(
            database, "SELECT group_concat(id || ':' || source_type || ':' || ifnull(source_reference, '') || ':' || delivery_state, ' ') FROM (SELECT * FROM outbox_messages ORDER BY id)"));
    }

    [Fact]
    public async Task BindingCoordinatorMapsEachPolledStateToAStage()
    {
        var database = await StorageTests.NewDatabaseAsync();
        var credentials = new BotCredentialStore(database, new WindowsDataProtector());
        var ilink = new ScriptedIlink();
        await using var coordinator = new ClawBotBindingCoordinator(ilink, credentials, CancellationToken.None, false, false);
        Assert.Equal(ClawBotBindingStage.Idle, coordinator.Snapshot.Stage);
        // Polls the coordinator's Snapshot until the condition holds.
        Task<ClawBotBindingView> UntilAsync(Func<ClawBotBindingView, bool> condition) =>
            HostRun.EventuallyAsync(() => Task.FromResult(coordinator.Snapshot), condition, 10);

        // The queue holds Scanned with a redirect host, then a code request, then Confirmed.
        // Confirmed is marked NeedsCode, so it is held back until a code is submitted.
        ilink.Statuses.Enqueue((new QrBindingStatus(QrBindingState.Scanned, RedirectHost: "redirect.example"), false));
        ilink.Statuses.Enqueue((new QrBindingStatus(QrBindingState.NeedsVerificationCode), false));
        ilink.Statuses.Enqueue((new QrBindingStatus(QrBindingState.Confirmed, "token", "bot", "user"), true));
        var view = await coordinator.StartAsync(default);
        Assert.Equal((ClawBotBindingStage.WaitingForScan, "img1"), (view.Stage, view.QrContent));
        Assert.Equal(
            ClawBotBindingStage.NeedsVerificationCode,
            (await UntilAsync(current => current.Stage == ClawBotBindingStage.NeedsVerificationCode)).Stage);
        // Submitting the code moves the view back to Scanned at once, before the next poll
        // answers.
        Assert.Equal(ClawBotBindingStage.Scanned, coordinator.SubmitVerificationCode(view.SessionId, "123").Stage);
        Assert.Equal(ClawBotBindingStage.Connected, (await UntilAsync(current => current.IsTerminal)).Stage);
        Assert.Equal(("https://redirect.example", "123"), ilink.Polls.Last());
        Assert.Equal("https://redirect.example", (await credentials.GetActiveAsync())!.BaseUrl);
        // An unknown session id reads as Failed rather than throwing.
        Assert.Equal(ClawBotBindingStage.Failed, coordinator.GetStatus("another session").Stage);

        // Queues MaximumQrRefreshes + 1 expiries: each one up to the limit starts a new QR, and
        // the last one ends the run as Expired. With a limit of 3, four expiries give 1 + 1 + 3 =
        // 5 begins.
        for (var expiry = 0; expiry <= ClawBotBindingCoordinator.MaximumQrRefreshes; expiry++)
        {
            ilink.Statuses.Enqueue((new QrBindingStatus(QrBindingState.Expired), false));
        }

        await coordinator.StartAsync(default);
        Assert.Equal(ClawBotBindingStage.Expired, (await UntilAsync(current => current.IsTerminal)).Stage);
        Assert.Equal(2 + ClawBotBindingCoordinator.MaximumQrRefreshes, ilink.Begins);

        // Each remaining terminal state is tried as a fresh StartAsync and must map to its stage.
        foreach (var (state, stage) in new[]
        {
            (QrBindingState.AlreadyBound, ClawBotBindingStage.AlreadyConnected),
            (QrBindingState.VerificationBlocked, ClawBotBindingStage.VerificationBlocked),
            (QrBindingState.Failed, ClawBotBindingStage.Failed)
        })
        {
            ilink.Statuses.Enqueue((new QrBindingStatus(state), false));
            await coordinator.StartAsync(default);
            Assert.Equal(stage, (await UntilAsync(current => current.IsTerminal)).Stage);
        }
    }

    [Fact]
    public async Task ReceiverNeedsAttentionOnAnExpiredSessionUntilANewBinding()
    {
        var database = await StorageTests.NewDatabaseAsync();
        var protector = new WindowsDataProtector();
        var credentials = new BotCredentialStore(database, protector);
        var contexts = new ConversationContextStore(database, protector);
        // The token "expired" makes every scripted poll throw error -14.
        await credentials.ReplaceActiveAsync("bot", "expired", "https://base.example", "user");
        var ilink = new ScriptedIlink();
        var changes = new ConcurrentQueue<ClawBotReceiverStatus>();
        var receiver = new ClawBotReceiverService(
            ilink, ilink, credentials, new InboundBatchStore(database, protector), new ReceiverStateStore(database),
            (_, _) => { }, true, false, changes.Enqueue, hasBidirectionalAccess: () => false);
        using var stop = new CancellationTokenSource();
        var running = receiver.RunAsync(stop.Token);

        var status = await HostRun.EventuallyAsync(() => Task.FromResult(receiver.Snapshot), current => current.State == ConnectionState.NeedsAttention, 10);
        // After the expiry the stored credential no longer counts: HasCredential is false.
        Assert.Equal(("clawbot_session_expired", false), (status.ReasonCode, status.HasCredential));
        // Replacing the active credential while the receiver runs brings it back Online without a
        // restart.
        var credential = await credentials.ReplaceActiveAsync("bot2", "live", "https://base.example", "user");
        status = await HostRun.EventuallyAsync(() => Task.FromResult(receiver.Snapshot), current => current.State == ConnectionState.Online, 10);
        Assert.True(status.HasCredential);
        // The polled message's context and cursor are stored under the new credential's id.
        Assert.Equal("ctx-1", await HostRun.EventuallyAsync(() => contexts.GetContextTokenAsync(credential.Id, "user"), token => token is not null, 10));
        Assert.Equal("cursor-1", await new ReceiverStateStore(database).GetCursorAsync(credential.Id));

        await stop.CancelAsync();
        await running.WaitAsync(TimeSpan.FromSeconds(10));
        // The expired session is started but never stopped; only the live one gets a stop when
        // cancelled.
        Assert.Equal(["start expired", "start live", "stop live"], ilink.Calls);
        Assert.Contains(changes, change => change.ReasonCode == "clawbot_session_expired");
        Assert.Equal(ConnectionState.Stopped, receiver.Snapshot.State);
    }

    [Fact]
    public async Task IlinkApiClientAdvancesTheUpdatesCursor()
    {
        var (stub, url) = await HostRun.StartIlinkAsync("--long-poll-seconds", "1");
        await using var _ = stub;
        using var http = new HttpClient();
        var client = new IlinkApiClient(http, url);
        var session = await client.BeginBindingAsync([], default);
        // No code was required, so confirming binds at once and the status poll returns a bot
        // token.
        await HostRun.IlinkAsync(url, "control/confirm", new { user_id = "erin" });
        var token = (await client.GetBindingStatusAsync(session, null, default)).BotToken!;

        await HostRun.IlinkAsync(url, "control/inbound", new { user_id = "erin", text = "hi" });
        // An empty cursor reads from the start and returns the one inbound message. Passing back
        // the returned cursor yields nothing new.
        var batch = await client.PollUpdatesAsync(url, token, "", default);
        Assert.Single(batch.Messages);
        Assert.Empty((await client.PollUpdatesAsync(url, token, batch.Cursor, default)).Messages);
    }
}
