/*
 * Runs the built Host executable end to end. Each test gets its own data folder from HostRun and
 * an iLink stub from HostRun.StartIlinkAsync. Tests send requests over the control and tool pipes
 * and steer the stub through its control/ endpoints. The helpers read binding views from control
 * responses, poll until a binding stage is reached, query the Host's gateway.db directly and
 * reduce a push to its error code. Together they cover single-instance start, QR binding with
 * expiry and verification codes, inbound gating by payment, push chunking and idempotency, and
 * shutdown and crash recovery.
 */
using System.Text.Json;
using WechatGateway.Core;
using WechatGateway.Ipc;
using WechatGateway.Storage;

namespace WechatGateway.Tests;

/// <summary>
/// The Host as a new user meets it: the built executable with its own data folder, pointed at the
/// iLink stand-in, driven over the control and tool pipes.
/// </summary>
[Collection("Processes")]
public sealed class HostClawBotTests
{
    /// <summary>
    /// The null-forgiving operator assumes every binding response carries a payload.
    /// </summary>
    private static async Task<ClawBotBindingView> BindingAsync(string type, object? payload = null) =>
        (await HostRun.ControlAsync(type, payload)).Payload.Deserialize<ClawBotBindingView>(IpcJson.Options)!;

    /// <summary>
    /// Polls the binding until it reaches the stage, and fails if it does not.
    /// </summary>
    private static async Task<ClawBotBindingView> UntilStageAsync(string sessionId, ClawBotBindingStage stage)
    {
        // Polling alone does not fail the test; the assert that follows turns a stage that never
        // arrives into a failure.
        var view = await HostRun.EventuallyAsync(() => BindingAsync("binding.status", new BindingStatusRequest(sessionId)), view => view.Stage == stage);
        Assert.Equal(stage, view.Stage);
        return view;
    }

    /// <summary>
    /// Opens its own connection to the Host's database file, so tests read stored rows directly.
    /// </summary>
    private static Task<object?> ScalarAsync(HostRun run, string sql) =>
        StorageTests.ScalarAsync(new GatewayDatabase(Path.Combine(run.RootDirectory, "gateway.db")), sql);

    /// <summary>
    /// Returns null when the push succeeded. The message id serves as the request id that repeats
    /// are matched by.
    /// </summary>
    private static async Task<string?> PushAsync(string text, string messageId) =>
        (await HostRun.ToolAsync("push.send", new PushTextRequest(text), messageId)).Error?.Code;

    [Fact]
    public async Task StartsOnceAnswersStatusAndBindsByQrCode()
    {
        var (ilink, url) = await HostRun.StartIlinkAsync();
        await using var _ = ilink;
        var run = new HostRun(url);
        await using var host = await run.StartAsync();
        Assert.True(File.Exists(Path.Combine(run.RootDirectory, "gateway.db")));

        // A second Host with the same XDG_DATA_HOME exits with code 2 and reports "already
        // running".
        var second = await ChildProcess.RunAsync("WechatGateway.Host", new Dictionary<string, string?> { ["XDG_DATA_HOME"] = run.DataHome });
        Assert.Equal(2, second.ExitCode);
        Assert.Contains("already running", second.Output);

        // Before binding, both pipes answer status the same way.
        foreach (var status in new[] { await HostRun.StatusAsync(), await HostRun.StatusAsync(toolPipe: true) })
        {
            Assert.Equal(ConnectionState.Online, status.Host);
            Assert.False(status.IsBound);
        }

        // Pushes fail with CLAWBOT_NOT_BOUND until a binding reaches Connected.
        Assert.Equal("CLAWBOT_NOT_BOUND", await PushAsync("too early", "early-1"));

        var view = await BindingAsync("binding.start");
        Assert.Equal(ClawBotBindingStage.WaitingForScan, view.Stage);
        // The QR content points at the stub's base URL.
        Assert.StartsWith(url, view.QrContent);
        // Scan and confirm are separate stub events, and each moves the binding one stage forward.
        await HostRun.IlinkAsync(url, "control/scan", new { });
        await UntilStageAsync(view.SessionId, ClawBotBindingStage.Scanned);
        await HostRun.IlinkAsync(url, "control/confirm", new { user_id = "alice" });
        Assert.True((await UntilStageAsync(view.SessionId, ClawBotBindingStage.Connected)).IsTerminal);
        Assert.True((await HostRun.StatusAsync()).IsBound);

        // A new binding: its QR code expires and is replaced, then WeChat asks for a code.
        view = await BindingAsync("binding.start");
        // On expiry the binding keeps its session id but gets new QR content, so the poll waits
        // for both the stage and a changed QR.
        await HostRun.IlinkAsync(url, "control/expire_qr", new { });
        var refreshed = await HostRun.EventuallyAsync(
            () => BindingAsync("binding.status", new BindingStatusRequest(view.SessionId)),
            current => current.Stage == ClawBotBindingStage.WaitingForScan && current.QrContent != view.QrContent);
        Assert.NotEqual(view.QrContent, refreshed.QrContent);
        await HostRun.IlinkAsync(url, "control/require_code", new { code = "4711" });
        await HostRun.IlinkAsync(url, "control/confirm", new { user_id = "bob" });
        await UntilStageAsync(view.SessionId, ClawBotBindingStage.NeedsVerificationCode);
        // A wrong code sends the binding back to Scanned, after which the stub asks for the code
        // again.
        var wrong = await BindingAsync("binding.verify", new BindingVerificationRequest(view.SessionId, "1234"));
        Assert.Equal(ClawBotBindingStage.Scanned, wrong.Stage);
        await UntilStageAsync(view.SessionId, ClawBotBindingStage.NeedsVerificationCode);
        await BindingAsync("binding.verify", new BindingVerificationRequest(view.SessionId, "4711"));
        await UntilStageAsync(view.SessionId, ClawBotBindingStage.Connected);
        // The second binding adds a bot instead of replacing the first, and only the newer bot
        // ends up polling.
        var bots = (await HostRun.IlinkAsync(url, "control/state"))["bots"]!.AsArray();
        Assert.Equal(["alice", "bob"], bots.Select(bot => (string?)bot!["user_id"]));
        var polling = await HostRun.EventuallyAsync(() => HostRun.IlinkAsync(url, "control/state"), state => (bool)state["bots"]![1]!["polling"]!);
        Assert.Equal([false, true], polling["bots"]!.AsArray().Select(bot => (bool)bot!["polling"]!));
    }

    [Fact]
    public async Task ReceivesAndPushesThroughTheStandIn()
    {
        var (ilink, url) = await HostRun.StartIlinkAsync();
        await using var _ = ilink;
        var run = new HostRun(url);
        await using var host = await run.StartAsync();
        await run.BindAsync("dave");

        await HostRun.IlinkAsync(url, "control/inbound", new { user_id = "dave", text = "unpaid hello" });
        // An unpaid user's text still brings the bot online and makes outbound available, but
        // nothing is stored in inbox_messages.
        var status = await HostRun.EventuallyAsync(() => HostRun.StatusAsync(), current => current.OutboundAvailable);
        Assert.Equal(ConnectionState.Online, status.ClawBot);
        Assert.True(status.OutboundAvailable);
        Assert.Equal(0L, await ScalarAsync(run, "SELECT COUNT(*) FROM inbox_messages"));

        // After Pay, the inbound text is stored under the message id the stub assigned.
        run.Pay();
        var paid = await HostRun.IlinkAsync(url, "control/inbound", new { user_id = "dave", text = "paid hello" });
        Assert.Equal((string?)paid["message_id"], await HostRun.EventuallyAsync(
            () => ScalarAsync(run, "SELECT source_message_id FROM inbox_messages"), id => id is not null));

        // 900 four-letter words with 899 spaces make 4499 characters, which the Host sends as
        // three chunks.
        var longText = string.Join(' ', Enumerable.Repeat("word", 900));
        Assert.Null(await PushAsync("first push", "push-1"));
        Assert.Null(await PushAsync(longText, "push-2"));
        // Repeating an id with the same text succeeds without a second send, as the sent list
        // below shows. The same id with other text is a conflict, and blank text is invalid.
        Assert.Null(await PushAsync("first push", "push-1"));
        Assert.Equal("REQUEST_ID_CONFLICT", await PushAsync("other text", "push-1"));
        Assert.Equal("INVALID_REQUEST", await PushAsync("   ", "push-3"));

        // Both the MCP tool call and the Mcp --send command line push through the running Host.
        Assert.False(IpcAndMcpTests.IsError((await IpcAndMcpTests.RunMcpAsync(
            """{"id":1,"method":"tools/call","params":{"name":"push_to_zalvazo","arguments":{"text":"via mcp"}}}"""))[0]));
        var send = await ChildProcess.RunAsync("WechatGateway.Mcp", null, "--send", "via --send");
        Assert.True(send.ExitCode == 0, send.Output);

        var sent = (await HostRun.IlinkAsync(url, "control/sent"))["messages"]!.AsArray();
        Assert.All(sent, message => Assert.Equal("dave", (string?)message!["to_user_id"]));
        // Every sent message goes to the bound user with a context token starting with ctx-.
        Assert.All(sent, message => Assert.StartsWith("ctx-", (string?)message!["context_token"]));
        var texts = sent.Select(message => (string)message!["text"]!).ToList();
        // Each chunk starts with a five-character 【n/3】 header and a newline, so text[6..] strips
        // both and the concatenation rebuilds the original text exactly.
        Assert.Equal(["first push", "【1/3】", "【2/3】", "【3/3】", "via mcp", "via --send"], texts.Select(text => text.Split('\n')[0]));
        Assert.Equal(longText, string.Concat(texts[1..4].Select(text => text[6..])));

        // Expiring the stub's session moves ClawBot to NeedsAttention, and pushes then fail with
        // CLAWBOT_SESSION_EXPIRED.
        await HostRun.IlinkAsync(url, "control/expire_session", new { });
        status = await HostRun.EventuallyAsync(() => HostRun.StatusAsync(), current => current.ClawBot == ConnectionState.NeedsAttention);
        Assert.Equal("clawbot_session_expired", status.ClawBotInfo!.ReasonCode);
        Assert.Equal("CLAWBOT_SESSION_EXPIRED", await PushAsync("after expiry", "push-4"));
    }

    [Fact]
    public async Task EndsCleanlyStaysBoundRecoversAfterAKillAndFollowsItsParent()
    {
        var (ilink, url) = await HostRun.StartIlinkAsync();
        await using var _ = ilink;
        var run = new HostRun(url);
        var host = await run.StartAsync();
        await run.BindAsync("carol");
        // settings.apply makes the Host exit with code 0, and gateway_runs records that run as
        // clean_exit.
        Assert.True((await HostRun.ControlAsync("settings.apply")).Success);
        Assert.Equal(0, await host.WaitForExitAsync(TimeSpan.FromSeconds(30)));
        await host.DisposeAsync();
        Assert.Equal("clean_exit", await ScalarAsync(run, "SELECT shutdown_kind FROM gateway_runs ORDER BY started_at DESC LIMIT 1"));

        host = await run.StartAsync();
        var status = await HostRun.StatusAsync();
        Assert.True(status.IsBound);
        // After a clean exit, the next start reports host_online and keeps the binding.
        Assert.Equal("host_online", status.HostInfo!.ReasonCode);
        // A kill leaves no clean shutdown, so the next start reports
        // host_recovered_after_unexpected_exit.
        host.Process.Kill();
        await host.DisposeAsync();

        host = await run.StartAsync();
        status = await HostRun.EventuallyAsync(() => HostRun.StatusAsync(), current => current.ClawBot == ConnectionState.Online);
        Assert.Equal("host_recovered_after_unexpected_exit", status.HostInfo!.ReasonCode);
        Assert.True(status.IsBound);
        await HostRun.ControlAsync("settings.apply");
        await host.WaitForExitAsync(TimeSpan.FromSeconds(30));
        await host.DisposeAsync();

        // A second iLink stub process serves only as a parent for the Host to watch.
        var (parent, _) = await HostRun.StartIlinkAsync();
        await using (host = await run.StartAsync("--parent-pid", parent.Process.Id.ToString()))
        {
            // Once the parent exits, the Host follows it and exits with code 0.
            await parent.DisposeAsync();
            Assert.Equal(0, await host.WaitForExitAsync(TimeSpan.FromSeconds(30)));
        }
    }
}
