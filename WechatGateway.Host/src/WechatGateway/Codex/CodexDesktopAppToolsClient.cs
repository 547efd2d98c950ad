/*
 * Sends thread listing, renaming and message sending as JSON requests to one local Codex
 * app-server child process. Every public call goes through RequestAsync, which holds a one-slot
 * semaphore. Only one request is in flight at a time, and the process is started or replaced under
 * that same lock. SendMessageAsync and SetTitleAsync turn any error other than cancellation into a
 * failure result. ListThreadsAsync lets errors propagate. DisposeAsync takes the same lock, so it
 * waits for a running request before stopping the process.
 */
using System.Text.Json.Nodes;
using WechatGateway.Host;

namespace WechatGateway.Codex;

/// <summary>
/// Lists, renames and sends to the local Codex threads through its own `codex app-server`
/// (started on first use, restarted after it ends; calls run one at a time). Every thread it
/// reaches has HostId "local".
/// </summary>
public sealed class CodexDesktopAppToolsClient : ICodexDesktopChatClient, IAsyncDisposable
{
    private const string LocalHostId = "local";
    /// <summary>
    /// Together with MaximumPages this caps a listing at 10 × 100 = 1000 threads, even if the
    /// server still returns a nextCursor.
    /// </summary>
    private const int PageSize = 100;
    private const int MaximumPages = 10;

    /// <summary>
    /// Guards the server field as well as serializing requests: initial and maximum count are both
    /// 1.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Null before the first request and after DisposeAsync; replaced by RequestAsync once its
    /// Exited task has completed.
    /// </summary>
    private CodexAppServerProcess? server;

    public async Task<IReadOnlyList<CodexDesktopThread>> ListThreadsAsync(
        string callerThreadId,
        CancellationToken cancellationToken = default)
    {
        var threads = new List<CodexDesktopThread>();
        string? cursor = null;
        for (var page = 0; page < MaximumPages; page++)
        {
            var parameters = new JsonObject { ["limit"] = PageSize, ["sortKey"] = "updated_at" };
            if (cursor is not null)
            {
                parameters["cursor"] = cursor;
            }

            var result = await RequestAsync("thread/list", parameters, cancellationToken);
            // A missing or non-array data field counts as an empty page, and entries that are not
            // objects are skipped.
            foreach (var thread in (result["data"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var preview = CodexAppServerProcess.Text(thread, "preview") ?? string.Empty;
                // Missing fields become empty strings. An empty or missing name falls back to the
                // preview as the title, and an updatedAt that is not a long becomes 0.
                threads.Add(new CodexDesktopThread(
                    CodexAppServerProcess.Text(thread, "id") ?? string.Empty,
                    LocalHostId,
                    CodexAppServerProcess.Text(thread, "name") is { Length: > 0 } name ? name : preview,
                    preview,
                    CodexAppServerProcess.Text(thread, "cwd") ?? string.Empty,
                    CodexAppServerProcess.Text(thread["status"] as JsonObject, "type") ?? string.Empty,
                    thread["updatedAt"] is JsonValue updated && updated.TryGetValue<long>(out var updatedAt) ? updatedAt : 0));
            }

            // Paging ends when the response yields no nextCursor; otherwise the next request
            // passes it on.
            cursor = CodexAppServerProcess.Text(result, "nextCursor");
            if (cursor is null)
            {
                break;
            }
        }

        return threads;
    }

    public async Task<CodexDesktopSendResult> SendMessageAsync(
        string callerThreadId,
        CodexDesktopThread target,
        string prompt,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The thread is resumed before the turn starts; if resume throws, turn/start is never
            // sent.
            await RequestAsync("thread/resume", new JsonObject { ["threadId"] = target.Id }, cancellationToken);
            await RequestAsync(
                "turn/start",
                new JsonObject
                {
                    ["threadId"] = target.Id,
                    ["input"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = prompt })
                },
                cancellationToken);
            return new CodexDesktopSendResult(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is rethrown to the caller. Every other error, including a missing
            // executable thrown from RequestAsync, becomes the failure detail.
            return new CodexDesktopSendResult(false, exception.Message);
        }
    }

    public async Task<CodexDesktopTitleResult> SetTitleAsync(
        string callerThreadId,
        CodexDesktopThread target,
        string title,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await RequestAsync("thread/name/set", new JsonObject { ["threadId"] = target.Id, ["name"] = title }, cancellationToken);
            return new CodexDesktopTitleResult(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new CodexDesktopTitleResult(false, exception.Message);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Waits without a token, so disposal cannot be cancelled and happens only after any
        // in-flight request releases the gate.
        await gate.WaitAsync();
        try
        {
            if (server is not null)
            {
                await server.DisposeAsync();
                server = null;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<JsonObject> RequestAsync(string method, JsonObject parameters, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            // A process whose Exited task has completed is disposed and replaced before the
            // request is sent, so one crash only costs the restart.
            if (server is null || server.Exited.IsCompleted)
            {
                if (server is not null)
                {
                    await server.DisposeAsync();
                    server = null;
                }

                // Notifications from the process are discarded by the two empty callbacks. A
                // missing executable throws here, before any process starts.
                server = await CodexAppServerProcess.StartAsync(
                    CodexExecutableLocator.Find() ?? throw new InvalidOperationException("Codex was not found; set WECHAT_GATEWAY_CODEX_PATH."),
                    Program.ResolveCodexWorkingDirectory(null),
                    GatewayProxyConfiguration.ResolveCodexProxy(),
                    "wechat_gateway_desktop_tools",
                    typeof(CodexDesktopAppToolsClient).Assembly.GetName().Version?.ToString() ?? "0.0.0",
                    (_, _) => { },
                    _ => { },
                    cancellationToken);
            }

            return await server.RequestAsync(method, parameters, cancellationToken);
        }
        finally
        {
            // Released in finally so a failed start or request does not block later callers.
            gate.Release();
        }
    }
}
