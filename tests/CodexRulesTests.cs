/*
 * Exercises three Codex-side components in-process. CodexAppServerConnection runs against the
 * codex stub executable. CodexDesktopChatRouter's matching and confirmation run over a temporary
 * database. CodexDesktopAdapterService's delivery lifecycle runs with a scripted push service.
 * StandInHome points CODEX_HOME and the executable path at a temporary folder seeded with threads,
 * and restores both on dispose. Within a test, the stores share one database from
 * StorageTests.NewDatabaseAsync and the same protector.
 */
using System.Text.Json;
using WechatGateway.Codex;
using WechatGateway.Core;
using WechatGateway.Host;
using WechatGateway.Storage;

namespace WechatGateway.Tests;

/// <summary>
/// The rules of the Codex side: the app-server connection against the Codex stand-in, the chat
/// router's matching and confirmation, and the desktop adapter's delivery states.
/// </summary>
[Collection("Processes")]
public sealed class CodexRulesTests
{
    /// <summary>
    /// Answers Codex replies by the next scripted outcome: "sent", "retry" (the outbox row is left
    /// failed), "refuse" (rejected before the outbox), "conflict".
    /// </summary>
    private sealed class ScriptedPush(OutboundDeliveryStore outbox, params string[] outcomes) : IClawBotPushService
    {
        /// <summary>
        /// Outcomes are taken one per SendCodexReplyAsync call, in order. Once the queue is empty,
        /// every call counts as sent.
        /// </summary>
        private readonly Queue<string> outcomes = new(outcomes);

        public List<string> Sent { get; } = [];

        /// <summary>
        /// Only Codex replies are expected here, so any test that reaches the plain send path fails
        /// on this exception.
        /// </summary>
        public Task<ClawBotSendResult> SendAsync(string requestId, string text, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public async Task<ClawBotSendResult> SendCodexReplyAsync(string requestId, string sourceMessageId, string text, CancellationToken cancellationToken)
        {
            var outcome = outcomes.Count > 0 ? outcomes.Dequeue() : "sent";
            // Refuse and conflict return before touching the outbox, so no outbox row exists for
            // those replies.
            if (outcome is "refuse" or "conflict")
            {
                return new ClawBotSendResult(false, "failed", outcome == "refuse" ? "NOT_BOUND" : "REQUEST_ID_CONFLICT");
            }

            // Reserving and then setting the state gives a "retry" a failed row in the outbox. The
            // adapter's RunAsync later resends that row.
            await outbox.ReserveAsync(requestId, "codex", sourceMessageId, text, cancellationToken);
            await outbox.UpdateStateAsync(requestId, outcome == "sent" ? "sent" : "failed", null, cancellationToken);
            // Only texts that reached the sent state are recorded; the adapter test compares this
            // list.
            if (outcome == "sent") Sent.Add(text);
            return outcome == "sent" ? new ClawBotSendResult(true, "sent") : new ClawBotSendResult(false, "failed", "SEND_FAILED");
        }
    }

    private readonly ISecretProtector protector = new WindowsDataProtector();

    /// <summary>
    /// Each message gets fresh random ids, so two calls with the same text are still distinct
    /// messages.
    /// </summary>
    private static InboxRelayMessage Text(string text, string sender = "sender-a") =>
        new(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), sender, text, DateTimeOffset.UtcNow);

    /// <summary>
    /// Points CODEX_HOME (and the locator) of this process at a fresh stand-in home holding the
    /// given named threads; restored on dispose.
    /// </summary>
    private sealed class StandInHome : IDisposable
    {
        /// <summary>
        /// Holds each variable's earlier value, which is null if it was unset, so Dispose can
        /// restore the environment as it was.
        /// </summary>
        private readonly Dictionary<string, string?> saved = new();

        public StandInHome(params (string Id, string Name)[] threads)
        {
            Path = Directory.CreateTempSubdirectory("wechatgateway-codex-").FullName;
            // Each thread's updatedAt is its position in the argument list, and each thread starts
            // with no user texts.
            File.WriteAllText(System.IO.Path.Combine(Path, "stub-threads.json"), JsonSerializer.Serialize(threads.Select(
                (thread, index) => new { id = thread.Id, name = thread.Name, cwd = "/tmp", updatedAt = index, userTexts = Array.Empty<string>() })));
            Set("CODEX_HOME", Path);
            Set("WECHAT_GATEWAY_CODEX_PATH", ChildProcess.PathOf("codex"));
        }

        public string Path { get; }

        private void Set(string name, string value)
        {
            saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        public void Dispose()
        {
            // Setting a variable back to null removes it, so variables that were unset before
            // become unset again.
            foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
        }
    }

    [Fact]
    public async Task ConnectionRefusesASecondTurnDeclinesRequestsAndSeesTheProcessEnd()
    {
        using var home = new StandInHome();
        // A wrapper that records the stand-in's process id (exec keeps it), so the test can end it.
        var wrapper = Path.Combine(home.Path, "codex-wrapper.sh");
        // "$@" passes the connection's arguments through unchanged to the stub.
        File.WriteAllText(wrapper, $"#!/bin/sh\necho $$ > '{home.Path}/pid'\nexec '{ChildProcess.PathOf("codex")}' \"$@\"\n");
        // Without the execute bit, the connection could not launch the wrapper.
        File.SetUnixFileMode(wrapper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var events = new List<string>();
        // The error callback records "error <operation>". The event callback locks the list before
        // adding.
        var connection = new CodexAppServerConnection(
            new CodexAppServerOptions(wrapper, home.Path, null, null, "1.0", null, false, "relay", null, "auto_review"),
            (operation, exception) => events.Add($"error {operation}"),
            operation => { lock (events) events.Add(operation); });
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        await connection.ConnectAsync(timeout.Token);
        var status = await connection.GetStatusAsync(timeout.Token);
        Assert.Equal(ConnectionState.Online, status.State);
        // The stub reports two models plus a default model and reasoning effort. Connecting
        // creates exactly one thread, named after the "relay" option.
        Assert.Equal(("gpt-5.1-codex", "medium", 2), (status.ActiveModel, status.ActiveReasoningEffort, status.AvailableModels!.Count));
        Assert.Equal("relay", Assert.Single(HostCodexTests.Threads(home.Path)).Name);

        // One enumerator is kept for the whole test, so a later MoveNextAsync can observe the
        // output ending after the kill.
        await using var output = connection.ReadOutputAsync(timeout.Token).GetAsyncEnumerator();
        // One turn at a time: the second text, forwarded before the first turn ends, is refused.
        var command = connection.ForwardUserTextAsync(new CodexUserText("m1", "!ls", DateTimeOffset.UtcNow), timeout.Token);
        Assert.Equal("busy", (await connection.ForwardUserTextAsync(new CodexUserText("m2", "too soon", DateTimeOffset.UtcNow), timeout.Token)).State);
        Assert.True((await command).Accepted);
        Assert.True(await output.MoveNextAsync());
        // "!ls" triggers a command approval request, which the connection declines. The completed
        // turn carries the source message id m1.
        Assert.Equal(("turn_completed", "Command ls was declined.", "m1"), (output.Current.EventType, output.Current.Text, output.Current.SourceMessageId));
        Assert.Contains("server_request.declined item/commandExecution/requestApproval", events);

        // Killing the stub by its recorded pid ends the output stream. Afterwards, status reports
        // codex_process_exited and forwarding answers "offline" instead of throwing.
        System.Diagnostics.Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(home.Path, "pid")))).Kill();
        Assert.False(await output.MoveNextAsync());
        Assert.Equal("codex_process_exited", (await connection.GetStatusAsync(timeout.Token)).ReasonCode);
        Assert.Equal("offline", (await connection.ForwardUserTextAsync(new CodexUserText("m4", "late", DateTimeOffset.UtcNow), timeout.Token)).State);
    }

    [Fact]
    public async Task RouterMatchesTitlesAndConfirmsOnlyForTheSenderWhoAsked()
    {
        // Two titles share 部署 and one is the relay thread's own name, so ambiguous, self-targeting
        // and unique matches are all covered.
        using var home = new StandInHome(("t-relay", "zalvaZoLink聊天记录"), ("t-deploy", "部署脚本"), ("t-backup", "部署脚本备份"), ("t-build", "构建流水线"));
        var database = await StorageTests.NewDatabaseAsync();
        await using var client = new CodexDesktopAppToolsClient();
        var router = new CodexDesktopChatRouter(client, new CodexTargetRouteStore(database, protector), new CodexThreadAliasStore(database));
        // caller is the thread a request comes from; null means no calling thread is connected.
        Task<string?> Say(string text, string sender = "sender-a", string? caller = "t-relay") => router.TryHandleAsync(Text(text, sender), caller);

        // Plain chat, and a note that is not a send request, both return null, meaning the router
        // leaves the text unhandled.
        Assert.Null(await Say("你好"));
        Assert.Null(await Say("注意: 今天下雨"));
        // With no caller, the router answers with a not-connected message instead of routing.
        Assert.Contains("尚未连接", await Say("给构建流水线那个窗口发送：跑一次", caller: null));
        // Targeting the caller's own thread finds no match.
        Assert.Contains("没有找到", await Say("给zalvaZoLink聊天记录那个窗口发送：跑一次"));
        var choices = await Say("给部署那个窗口发送：检查");
        // The ambiguous title lists each candidate with its own six-digit /确认 code, two here.
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(choices!, "/确认 \\d{6}").Count);

        var code = System.Text.RegularExpressions.Regex.Match((await Say("给构建流水线那个窗口发送：跑一次"))!, "/确认 (\\d{6})").Groups[1].Value;
        // A code belongs to the sender who asked. Another sender's /确认 is invalid and does not use
        // up the code. The asker can use it once, after which it too is invalid.
        Assert.Contains("无效", await Say($"/确认 {code}", sender: "sender-b"));
        Assert.Contains("已投递到《构建流水线》", await Say($"/确认 {code}"));
        Assert.Contains("无效", await Say($"/确认 {code}"));
        // The confirmed text reached the target thread exactly once.
        Assert.Contains("跑一次", Assert.Single(HostCodexTests.Threads(home.Path).Single(thread => thread.Id == "t-build").UserTexts));
        // The router remembers the last target, so referring to the previous window prepares a
        // delivery to it.
        Assert.Contains("准备投递到《构建流水线》", await Say("和刚才那个窗口：再跑一次"));
    }

    [Fact]
    public async Task AdapterMovesDeliveriesThroughReplyQueueFailureAndRecovery()
    {
        var database = await StorageTests.NewDatabaseAsync();
        var inbox = new InboundBatchStore(database, protector);
        async Task ReceiveAsync(string id) =>
            await inbox.SaveAsync("bot", new ClawBotUpdateBatch(id, [new ClawBotInboundMessage(id, "user", "text " + id, "ctx", DateTimeOffset.UtcNow)]));
        // Three inbox messages saved before the adapter exists give three deliveries to drive
        // through the scripted outcomes.
        foreach (var id in new[] { "m1", "m2", "m3" }) await ReceiveAsync(id);
        var outbox = new OutboundDeliveryStore(database, protector);
        // The replies r1, r2 and r3 meet these outcomes in order: r1 fails and waits for retry, r2
        // is refused and r3 conflicts. Any later reply is sent.
        var push = new ScriptedPush(outbox, "retry", "refuse", "conflict");
        var adapter = new CodexDesktopAdapterService(new CodexDesktopAdapterStore(database, protector), outbox, push, (_, _) => { });
        var relay = new InboxRelayStore(database, protector);
        // Each answer follows pull, then submit, then reply. Completing a reply before any
        // delivery is submitted returns not_expected.
        async Task<CodexDesktopAdapterReplyResult> AnswerNextAsync(string text)
        {
            var message = (await adapter.PullAsync("s1", default))!;
            Assert.True(await adapter.MarkSubmittedAsync("s1", message.DeliveryId, default));
            return await adapter.CompleteReplyAsync("s1", text, default);
        }

        var first = (await adapter.PullAsync("s1", default))!;
        // A session holds one claimed delivery at a time, so a second pull returns null while the
        // first is open.
        Assert.Null(await adapter.PullAsync("s1", default));
        Assert.Equal("not_expected", (await adapter.CompleteReplyAsync("s1", "before submit", default)).State);
        // Releasing returns the delivery to the queue, so the next pull hands out m1 again.
        Assert.True(await adapter.ReleaseAsync("s1", first.DeliveryId, "not now", default));
        var queued = await AnswerNextAsync("r1");
        Assert.Equal(("reply_queued", true), (queued.State, queued.Accepted));
        var failed = await AnswerNextAsync("r2");
        Assert.Equal(("failed", false), (failed.State, failed.Accepted));
        // The adapter reports completed for a request-id conflict, unlike the failed state it
        // reports for a refusal.
        Assert.Equal("completed", (await AnswerNextAsync("r3")).State);

        // A stored body that no longer decrypts fails its delivery and leaves the session free.
        await ReceiveAsync("m4");
        // Overwriting the ciphertext with a single zero byte makes decryption fail for m4 alone.
        await StorageTests.ScalarAsync(database, "UPDATE inbox_messages SET encrypted_body = x'00' WHERE source_message_id = 'm4'");
        Assert.Null(await adapter.PullAsync("s1", default));

        // A claim left open across a restart fails; the queued reply is resent and relays m1.
        await ReceiveAsync("m5");
        // m5's claim is never submitted or released, so it is still open when RunAsync starts.
        Assert.Equal("m5", (await adapter.PullAsync("s1", default))!.SourceMessageId);
        using var stop = new CancellationTokenSource();
        var running = adapter.RunAsync(stop.Token);
        // The resend happens in the background, so the test polls until m1 shows as relayed.
        Assert.True(await HostRun.EventuallyAsync(() => relay.IsRelayedBySourceMessageIdAsync("m1"), relayed => relayed));
        Assert.Equal(ConnectionState.Online, adapter.Snapshot.State);
        Assert.Equal(["r1"], push.Sent);
        // Three deliveries failed: m2 was refused, m4 could not be decrypted and m5's claim was
        // left open.
        Assert.Equal(3, (await relay.GetQueueStatusAsync()).FailedCount);
        await stop.CancelAsync();
        await running;
        // Cancelling the token ends RunAsync, and the snapshot then shows Stopped.
        Assert.Equal(ConnectionState.Stopped, adapter.Snapshot.State);
    }
}
