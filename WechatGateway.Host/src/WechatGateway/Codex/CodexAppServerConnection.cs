using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using WechatGateway.Core;

namespace WechatGateway.Codex;

/// <summary>
/// Drives `codex app-server` over stdio for the relay thread: initialize, resume or start the
/// thread and name it, list the models, start one turn at a time and report each turn's end as
/// one output event (its final agent message, or the failure) tied to the source message of the
/// text that started it. Server requests are declined. The output ends when the process does.
/// </summary>
public sealed class CodexAppServerConnection(
    CodexAppServerOptions options,
    Action<string, Exception> errorReporter,
    Action<string> eventReporter) : ICodexConnection
{
    private readonly object gate = new();
    private readonly Dictionary<string, StringBuilder> deltas = [];
    private CodexAppServerProcess? server;
    private Channel<CodexOutputEvent>? output;
    private CodexConnectionStatus status = new(ConnectionState.Stopped, options.InitialThreadId, "Codex 尚未连接。", "codex_stopped");
    private string? threadId;
    private string? activeSource;
    private string? activeTurnId;
    private string? lastAgentMessage;

    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        await DisconnectAsync(cancellationToken);
        var session = Channel.CreateUnbounded<CodexOutputEvent>();
        var process = await CodexAppServerProcess.StartAsync(
            options.Executable,
            options.WorkingDirectory,
            options.ProxyUrl,
            "wechat_gateway",
            options.ClientVersion,
            OnNotification,
            method => eventReporter($"server_request.declined {method}"),
            cancellationToken);
        try
        {
            JsonObject? opened = null;
            if (options.ResumeExisting && !string.IsNullOrWhiteSpace(options.InitialThreadId))
            {
                try
                {
                    opened = await process.RequestAsync(
                        "thread/resume",
                        WithOptional(new JsonObject { ["threadId"] = options.InitialThreadId }, "model", options.Model),
                        cancellationToken);
                }
                catch (CodexAppServerException exception)
                {
                    // The stored thread is gone (another Codex home, deleted): start a new one.
                    errorReporter("thread.resume", exception);
                }
            }

            opened ??= await process.RequestAsync(
                "thread/start",
                WithOptional(
                    WithOptional(new JsonObject { ["cwd"] = options.WorkingDirectory }, "model", options.Model),
                    "approvalsReviewer",
                    options.ApprovalsReviewer),
                cancellationToken);
            var thread = opened["thread"] as JsonObject;
            var openedThreadId = CodexAppServerProcess.Text(thread, "id")
                ?? throw new InvalidDataException("The Codex app-server answered without a thread id.");
            if (CodexAppServerProcess.Text(thread, "name") != options.ThreadName)
            {
                await process.RequestAsync(
                    "thread/name/set",
                    new JsonObject { ["threadId"] = openedThreadId, ["name"] = options.ThreadName },
                    cancellationToken);
            }

            var models = ReadModels(await process.RequestAsync("model/list", [], cancellationToken));
            var defaultModel = models.FirstOrDefault(model => model.IsDefault) ?? models.FirstOrDefault();
            var activeModel = Present(options.Model) ?? CodexAppServerProcess.Text(opened, "model") ?? defaultModel?.Model;
            var activeEffort = Present(options.ReasoningEffort)
                ?? CodexAppServerProcess.Text(opened, "reasoningEffort")
                ?? models.FirstOrDefault(model => model.Model == activeModel)?.DefaultReasoningEffort;
            var now = DateTimeOffset.UtcNow;
            lock (gate)
            {
                server = process;
                output = session;
                threadId = openedThreadId;
                status = new CodexConnectionStatus(
                    ConnectionState.Online,
                    openedThreadId,
                    "Codex 已连接。",
                    "codex_online",
                    now,
                    now,
                    ActiveModel: activeModel,
                    ActiveReasoningEffort: activeEffort,
                    AvailableModels: models);
            }

            eventReporter("connected");
            _ = process.Exited.ContinueWith(_ => OnExited(process), TaskScheduler.Default);
        }
        catch
        {
            await process.DisposeAsync();
            throw;
        }
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        CodexAppServerProcess? running;
        lock (gate)
        {
            running = server;
            server = null;
            output?.Writer.TryComplete();
            activeSource = null;
            status = status with { State = ConnectionState.Stopped, ReasonCode = "codex_stopped", Detail = "Codex 连接已停止。", StateChangedAt = DateTimeOffset.UtcNow };
        }

        if (running is not null)
        {
            await running.DisposeAsync();
        }
    }

    /// <summary>
    /// Starts a turn with the text; refused (State "busy") while another turn runs and
    /// ("offline") without a running app-server. DeliveryId is the turn id.
    /// </summary>
    public async Task<CodexDeliveryResult> ForwardUserTextAsync(CodexUserText message, CancellationToken cancellationToken)
    {
        CodexAppServerProcess? process;
        string? thread;
        lock (gate)
        {
            process = server;
            thread = threadId;
            if (process is null || thread is null)
            {
                return new CodexDeliveryResult(false, "offline", "CODEX_OFFLINE", "Codex 未连接。");
            }

            if (activeSource is not null)
            {
                return new CodexDeliveryResult(false, "busy", "CODEX_TURN_ACTIVE", "Codex 正在处理上一条消息。");
            }

            activeSource = message.SourceMessageId;
            activeTurnId = null;
            lastAgentMessage = null;
            deltas.Clear();
        }

        try
        {
            var parameters = new JsonObject
            {
                ["threadId"] = thread,
                ["input"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = message.Text })
            };
            var result = await process.RequestAsync(
                "turn/start",
                WithOptional(WithOptional(parameters, "model", options.Model), "effort", options.ReasoningEffort),
                cancellationToken);
            var turnId = CodexAppServerProcess.Text(result["turn"] as JsonObject, "id");
            lock (gate)
            {
                if (activeSource == message.SourceMessageId)
                {
                    activeTurnId ??= turnId;
                }
            }

            return new CodexDeliveryResult(true, "turn_started", DeliveryId: turnId);
        }
        catch (Exception exception)
        {
            lock (gate)
            {
                if (activeSource == message.SourceMessageId)
                {
                    activeSource = null;
                }
            }

            if (exception is OperationCanceledException)
            {
                throw;
            }

            errorReporter("turn.start", exception);
            return new CodexDeliveryResult(false, "failed", "CODEX_TURN_START_FAILED", exception.Message);
        }
    }

    /// <summary>
    /// One event per ended turn: "turn_completed" with the final agent message as Text, or
    /// "turn_failed" with the error; SourceMessageId is that of the turn's text. Ends when the
    /// app-server process ends.
    /// </summary>
    public async IAsyncEnumerable<CodexOutputEvent> ReadOutputAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        Channel<CodexOutputEvent>? session;
        lock (gate)
        {
            session = output;
        }

        if (session is null)
        {
            yield break;
        }

        await foreach (var item in session.Reader.ReadAllAsync(cancellationToken))
        {
            yield return item;
        }
    }

    public Task<CodexConnectionStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        lock (gate)
        {
            return Task.FromResult(status);
        }
    }

    private void OnNotification(string method, JsonObject parameters)
    {
        lock (gate)
        {
            if (CodexAppServerProcess.Text(parameters, "threadId") is { } notifiedThread && notifiedThread != threadId && threadId is not null)
            {
                return;
            }

            switch (method)
            {
                case "turn/started":
                    activeTurnId ??= CodexAppServerProcess.Text(parameters["turn"] as JsonObject, "id");
                    break;
                case "item/agentMessage/delta":
                {
                    var itemId = CodexAppServerProcess.Text(parameters, "itemId") ?? string.Empty;
                    if (!deltas.TryGetValue(itemId, out var text))
                    {
                        deltas[itemId] = text = new StringBuilder();
                    }

                    text.Append(CodexAppServerProcess.Text(parameters, "delta"));
                    break;
                }
                case "item/completed":
                {
                    var item = parameters["item"] as JsonObject;
                    if (CodexAppServerProcess.Text(item, "type") == "agentMessage")
                    {
                        var text = CodexAppServerProcess.Text(item, "text");
                        lastAgentMessage = string.IsNullOrEmpty(text)
                            && deltas.TryGetValue(CodexAppServerProcess.Text(item, "id") ?? string.Empty, out var joined)
                            ? joined.ToString()
                            : text;
                    }

                    break;
                }
                case "turn/completed":
                {
                    var turn = parameters["turn"] as JsonObject;
                    var turnId = CodexAppServerProcess.Text(turn, "id");
                    if (activeSource is null || (activeTurnId is not null && turnId != activeTurnId))
                    {
                        break;
                    }

                    var completed = CodexAppServerProcess.Text(turn, "status") == "completed";
                    output?.Writer.TryWrite(new CodexOutputEvent(
                        turnId ?? Guid.NewGuid().ToString("N"),
                        completed ? "turn_completed" : "turn_failed",
                        completed
                            ? lastAgentMessage ?? string.Empty
                            : CodexAppServerProcess.Text(turn?["error"] as JsonObject, "message")
                                ?? CodexAppServerProcess.Text(turn, "status") ?? "failed",
                        DateTimeOffset.UtcNow,
                        activeSource));
                    activeSource = null;
                    activeTurnId = null;
                    lastAgentMessage = null;
                    deltas.Clear();
                    break;
                }
            }
        }
    }

    private void OnExited(CodexAppServerProcess process)
    {
        lock (gate)
        {
            if (server != process)
            {
                return;
            }

            server = null;
            activeSource = null;
            output?.Writer.TryComplete();
            status = status with
            {
                State = ConnectionState.Offline,
                ReasonCode = "codex_process_exited",
                Detail = "Codex app-server 已退出。",
                StateChangedAt = DateTimeOffset.UtcNow
            };
        }

        eventReporter("process.exited");
    }

    private static IReadOnlyList<CodexModelOption> ReadModels(JsonObject result) =>
        (result["data"] as JsonArray ?? [])
        .OfType<JsonObject>()
        .Select(model => new CodexModelOption(
            CodexAppServerProcess.Text(model, "model") ?? CodexAppServerProcess.Text(model, "id") ?? string.Empty,
            CodexAppServerProcess.Text(model, "displayName") ?? CodexAppServerProcess.Text(model, "model") ?? string.Empty,
            model["isDefault"] is JsonValue isDefault && isDefault.TryGetValue<bool>(out var flag) && flag,
            CodexAppServerProcess.Text(model, "defaultReasoningEffort"),
            (model["supportedReasoningEfforts"] as JsonArray ?? [])
                .OfType<JsonObject>()
                .Select(effort => new CodexReasoningEffortOption(
                    CodexAppServerProcess.Text(effort, "reasoningEffort") ?? string.Empty,
                    CodexAppServerProcess.Text(effort, "description")))
                .ToArray()))
        .Where(model => model.Model.Length > 0)
        .ToArray();

    private static JsonObject WithOptional(JsonObject parameters, string name, string? value)
    {
        if (Present(value) is { } present)
        {
            parameters[name] = present;
        }

        return parameters;
    }

    private static string? Present(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
