/*
 * Drives the built Host with both the iLink stub and the codex stub executable, starting from
 * fresh data, working and Codex home folders. NewRun sets the environment the bridge reads and can
 * write a settings.json that selects the Codex workbench. Tests then bind a WeChat user and mark
 * the run paid. They send texts through the stub, then read back what the bot sent and what the
 * codex stub wrote to its threads file. The tests cover Codex status reasons, relay replies,
 * thread reuse across restarts, routing to and marking other threads, and the desktop adapter
 * pipe.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using WechatGateway.Core;
using WechatGateway.Host;
using WechatGateway.Ipc;
using WechatGateway.Storage;

namespace WechatGateway.Tests;

/// <summary>
/// The Codex bridge, chat routing and the desktop adapter through the built Host with the iLink and
/// Codex stand-ins, from a fresh data folder as a new user would start.
/// </summary>
[Collection("Processes")]
public sealed class HostCodexTests
{
    private const string User = "wx-codex-user";
    /// <summary>
    /// The Host gives its relay thread this name; tests check it against the stub's threads file.
    /// </summary>
    private const string RelayThreadName = "zalvaZoLink聊天记录";

    /// <summary>
    /// Matches the objects in the stub's threads file, read with IpcJson.Options.
    /// </summary>
    internal sealed record StubThread(string Id, string? Name, List<string> UserTexts);

    /// <summary>
    /// A run set up for the bridge: the Codex stand-in with its own home, an existing working
    /// folder, bidirectional on and (unless workbench is false) Codex chosen in settings.
    /// </summary>
    private static HostRun NewRun(string ilinkBaseUrl, bool workbench = true)
    {
        var run = new HostRun(ilinkBaseUrl);
        // The root must exist before settings.json can be written into it.
        Directory.CreateDirectory(run.RootDirectory);
        // Without this file, Codex status reports codex_workbench_not_selected.
        if (workbench) File.WriteAllText(Path.Combine(run.RootDirectory, "settings.json"), """{"workbench":"codex"}""");
        run.Environment["WECHAT_GATEWAY_CODEX_PATH"] = ChildProcess.PathOf("codex");
        run.Environment["CODEX_HOME"] = Directory.CreateTempSubdirectory("wechatgateway-codex-").FullName;
        run.Environment["WECHAT_GATEWAY_CODEX_CWD"] = Directory.CreateTempSubdirectory("wechatgateway-cwd-").FullName;
        // These runs turn on bidirectional relay through the environment.
        run.Environment["WECHAT_GATEWAY_BIDIRECTIONAL"] = "1";
        return run;
    }

    /// <summary>
    /// The stand-in's threads file (retried while the stand-in holds its lock).
    /// </summary>
    internal static List<StubThread> Threads(string codexHome)
    {
        // An IOException is retried 50 times, 50 ms apart. The filter lets the exception at
        // attempt 50 propagate.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var path = Path.Combine(codexHome, "stub-threads.json");
                // A missing file reads as no threads.
                return File.Exists(path) ? JsonSerializer.Deserialize<List<StubThread>>(File.ReadAllText(path), IpcJson.Options)! : [];
            }
            catch (IOException) when (attempt < 50) { Thread.Sleep(50); }
        }
    }

    private static List<StubThread> Threads(HostRun run) => Threads(run.Environment["CODEX_HOME"]!);

    private static async Task<List<string>> SentAsync(HostRun run) =>
        (await HostRun.IlinkAsync(run.IlinkBaseUrl, "control/sent"))["messages"]!.AsArray().Select(message => (string)message!["text"]!).ToList();

    private static Task SayAsync(HostRun run, string text) => HostRun.IlinkAsync(run.IlinkBaseUrl, "control/inbound", new { user_id = User, text });

    /// <summary>
    /// Sends a WeChat text and returns the next text the bot sends back.
    /// </summary>
    private static async Task<string> ReplyToAsync(HostRun run, string text)
    {
        // Counting before sending makes the returned text the first one sent after this call, even
        // when earlier replies exist.
        var before = (await SentAsync(run)).Count;
        await SayAsync(run, text);
        var sent = await HostRun.EventuallyAsync(() => SentAsync(run), sent => sent.Count > before);
        Assert.True(sent.Count > before, $"no reply to {text}");
        return sent[before];
    }

    private static async Task<GatewayStatus> CodexOnlineAsync()
    {
        var status = await HostRun.EventuallyAsync(() => HostRun.StatusAsync(), status => status.Codex == ConnectionState.Online);
        Assert.Equal(ConnectionState.Online, status.Codex);
        return status;
    }

    [Fact]
    public async Task CodexStatusNamesAMissingExecutableFolderOrWorkbench()
    {
        async Task<ConnectionStatusInfo> CodexInfoAsync(HostRun run)
        {
            await using var host = await run.StartAsync();
            return (await HostRun.StatusAsync()).CodexInfo!;
        }

        var noExecutable = NewRun("http://127.0.0.1:9/");
        noExecutable.Environment["WECHAT_GATEWAY_CODEX_PATH"] = "/nonexistent/codex";
        // PATH is narrowed too, so searching PATH cannot find the executable either.
        noExecutable.Environment["PATH"] = "/usr/bin:/bin";
        Assert.Equal("codex_not_found", (await CodexInfoAsync(noExecutable)).ReasonCode);

        var noFolder = NewRun("http://127.0.0.1:9/");
        noFolder.Environment["WECHAT_GATEWAY_CODEX_CWD"] = "/nonexistent/folder";
        Assert.Equal("codex_working_directory_missing", (await CodexInfoAsync(noFolder)).ReasonCode);

        // Each case changes one input from NewRun and checks the reason code that status reports.
        Assert.Equal("codex_workbench_not_selected", (await CodexInfoAsync(NewRun("http://127.0.0.1:9/", workbench: false))).ReasonCode);
    }

    [Fact]
    public async Task RelayAnswersAPaidTextOnceInTheNamedThreadThatARestartResumes()
    {
        var (ilink, baseUrl) = await HostRun.StartIlinkAsync();
        await using var _ = ilink;
        var run = NewRun(baseUrl);
        string threadId;
        // The first run creates the relay thread and keeps its id, and the second run must come
        // back to that same id.
        await using (var host = await run.StartAsync())
        {
            await run.BindAsync(User);
            var status = await CodexOnlineAsync();
            threadId = status.CodexThreadId!;
            Assert.Equal(["gpt-5.1-codex", "gpt-5.1-codex-mini"], status.CodexModels!.Select(model => model.Model));
            Assert.Equal("gpt-5.1-codex", status.CodexModel);
            Assert.Equal(RelayThreadName, Assert.Single(Threads(run), thread => thread.Id == threadId).Name);
            // Pay comes before the text, because unpaid texts are not stored.
            run.Pay();
            Assert.Equal("Codex received: paid hello", await ReplyToAsync(run, "paid hello"));
        }

        await using (var host = await run.StartAsync())
        {
            Assert.Equal(threadId, (await CodexOnlineAsync()).CodexThreadId);
        }

        // After both runs there is still one thread with one user text, and only one reply was
        // sent. The restart neither created a thread nor answered the text again.
        var thread = Assert.Single(Threads(run));
        Assert.Equal(["paid hello"], thread.UserTexts);
        Assert.Equal(["Codex received: paid hello"], await SentAsync(run));
    }

    [Fact]
    public async Task RoutingAndMarkingReachOtherThreadsFromWechatTheToolPipeAndTheMcpTool()
    {
        var (ilink, baseUrl) = await HostRun.StartIlinkAsync();
        await using var _ = ilink;
        var run = NewRun(baseUrl);
        var codexHome = run.Environment["CODEX_HOME"]!;
        // The threads are written before the Host starts, so the stub lists them from the first
        // call.
        File.WriteAllText(Path.Combine(codexHome, "stub-threads.json"), JsonSerializer.Serialize(
            new[] { ("t-deploy", "部署脚本"), ("t-release", "发布说明") }
                .Select(thread => new { id = thread.Item1, name = thread.Item2, cwd = "/tmp", updatedAt = 1, userTexts = Array.Empty<string>() })));
        StubThread ThreadOf(string id) => Threads(codexHome).Single(thread => thread.Id == id);

        await using var host = await run.StartAsync();
        await run.BindAsync(User);
        run.Pay();
        await CodexOnlineAsync();

        // A unique match returns a /确认 code, and confirming delivers the text exactly once into
        // that thread.
        var code = Regex.Match(await ReplyToAsync(run, "给部署脚本那个窗口发送：检查日志"), @"/确认 (\d{6})").Groups[1].Value;
        Assert.Contains("已投递到《部署脚本》", await ReplyToAsync(run, $"/确认 {code}"));
        Assert.Contains("检查日志", Assert.Single(ThreadOf("t-deploy").UserTexts));

        // /取消 with its code cancels the delivery, and the thread keeps only the earlier text.
        var cancelled = Regex.Match(await ReplyToAsync(run, "给部署脚本那个窗口发送：不要发"), @"/取消 (\d{6})").Groups[1].Value;
        Assert.Equal("已取消这次投递。", await ReplyToAsync(run, $"/取消 {cancelled}"));
        Assert.Single(ThreadOf("t-deploy").UserTexts);

        // /标记 title|code renames the thread to include 编号：code, and the code alone then addresses
        // it, as "123: ..." shows.
        Assert.Contains("《部署脚本 编号：123》", await ReplyToAsync(run, "/标记 部署脚本|123"));
        Assert.Equal("部署脚本 编号：123", ThreadOf("t-deploy").Name);
        Assert.Contains("准备投递到《部署脚本 编号：123》[123]", await ReplyToAsync(run, "123: 总结进度"));

        // The MCP tool does the same marking by target title and code.
        var marked = await IpcAndMcpTests.RunMcpAsync(
            """{"id":1,"method":"tools/call","params":{"name":"mark_codex_chat","arguments":{"target":"发布说明","code":"789"}}}""");
        Assert.Contains("发布说明 编号：789", IpcAndMcpTests.ToolText(marked[0]));
        Assert.Equal("发布说明 编号：789", ThreadOf("t-release").Name);
    }

    [Fact]
    public async Task DesktopAdapterHandsOutTextsAndDeliversRepliesAndPushes()
    {
        // Each adapter request opens a new pipe client with a 30-second timeout.
        static async Task<IpcResponse> AdapterAsync(string type, object payload) =>
            await new NamedPipeJsonClient(IpcConstants.CodexAdapterPipeName).SendAsync(type, payload, TimeSpan.FromSeconds(30));
        static async Task<AdapterMessageResult> PullAsync() =>
            (await AdapterAsync("adapter.pull", new AdapterSessionRequest("s1"))).Payload.Deserialize<AdapterMessageResult>(IpcJson.Options)!;

        var (ilink, baseUrl) = await HostRun.StartIlinkAsync();
        await using var _ = ilink;
        var run = new HostRun(baseUrl);
        // This run is a plain HostRun with only the adapter variable added.
        run.Environment["WECHAT_GATEWAY_CODEX_DESKTOP_ADAPTER"] = "1";
        await using var host = await run.StartAsync();
        await run.BindAsync(User);
        run.Pay();

        // An empty session id is rejected, and a reply before anything is submitted gets
        // ADAPTER_REPLY_NOT_EXPECTED.
        Assert.Equal("ADAPTER_SESSION_REQUIRED", (await AdapterAsync("adapter.pull", new AdapterSessionRequest(""))).Error!.Code);
        Assert.False((await PullAsync()).HasMessage);
        Assert.Equal("ADAPTER_REPLY_NOT_EXPECTED", (await AdapterAsync("adapter.reply", new AdapterReplyRequest("s1", "x"))).Error!.Code);

        await SayAsync(run, "first");
        var first = await HostRun.EventuallyAsync(PullAsync, message => message.HasMessage);
        Assert.Equal("first", first.Text);
        // Releasing with a reason puts the delivery back, so the next pull returns the same text.
        Assert.True((await AdapterAsync("adapter.released", new AdapterReleaseRequest("s1", first.DeliveryId, "busy"))).Success);
        var again = await PullAsync();
        Assert.Equal("first", again.Text);
        Assert.True((await AdapterAsync("adapter.submitted", new AdapterSubmissionRequest("s1", again.DeliveryId))).Success);
        Assert.True((await AdapterAsync("adapter.reply", new AdapterReplyRequest("s1", "answer first"))).Success);

        // zalvazo.push answers the submitted message under its stable id and marks it relayed, so
        // the adapter's own reply to it sends nothing more.
        await SayAsync(run, "second");
        var second = await HostRun.EventuallyAsync(PullAsync, message => message.HasMessage);
        Assert.True((await AdapterAsync("adapter.submitted", new AdapterSubmissionRequest("s1", second.DeliveryId))).Success);
        var pushed = await HostRun.ToolAsync("zalvazo.push", new ZalvazoPushRequest("pushed second"));
        // The push's delivery id is "codex." followed by 32 uppercase hex digits.
        Assert.Matches("^codex\\.[0-9A-F]{32}$", pushed.Payload.Deserialize<PushTextResult>(IpcJson.Options)!.DeliveryId);
        var relay = new InboxRelayStore(new GatewayDatabase(Path.Combine(run.RootDirectory, "gateway.db")), new WindowsDataProtector());
        Assert.True(await relay.IsRelayedBySourceMessageIdAsync(second.SourceMessageId));
        Assert.True((await AdapterAsync("adapter.reply", new AdapterReplyRequest("s1", "answer second"))).Success);
        // For the second message only the push was sent; "answer second" produced nothing.
        Assert.Equal(["answer first", "pushed second"], await SentAsync(run));
    }
}
