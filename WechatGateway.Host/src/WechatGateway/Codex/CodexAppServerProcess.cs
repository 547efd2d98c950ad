using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WechatGateway.Codex;

/// <summary>
/// One running `codex app-server` and its JSON-RPC plumbing: JSON-RPC 2.0 without the "jsonrpc"
/// member, one object per line on stdin/stdout. Answers are matched to requests by id; server
/// requests (approvals) get `{ id, result: { decision: "decline" } }`, since nobody can approve;
/// notifications go to the given callback, on the reading thread and in arrival order.
/// </summary>
internal sealed class CodexAppServerProcess : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Wire = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);

    private readonly Process process;
    private readonly Action<string, JsonObject> onNotification;
    private readonly Action<string> onServerRequest;
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonNode?>> pending = new();
    private readonly SemaphoreSlim writeLock = new(1, 1);
    private long nextId;

    private CodexAppServerProcess(Process process, Action<string, JsonObject> onNotification, Action<string> onServerRequest)
    {
        this.process = process;
        this.onNotification = onNotification;
        this.onServerRequest = onServerRequest;
        Exited = Task.Run(ReadAsync);
        _ = Task.Run(DrainErrorsAsync);
    }

    /// <summary>
    /// Completes when the process's output ends (it exited or closed stdout).
    /// </summary>
    public Task Exited { get; }

    /// <summary>
    /// Starts `executable app-server` in workingDirectory (a .cmd/.bat runs through cmd.exe /c; a
    /// proxy is passed as HTTPS_PROXY and HTTP_PROXY) and does the handshake: initialize with this
    /// client's info, then the initialized notification. A failed handshake ends the process.
    /// </summary>
    public static async Task<CodexAppServerProcess> StartAsync(
        string executable,
        string workingDirectory,
        string? proxyUrl,
        string clientName,
        string version,
        Action<string, JsonObject> onNotification,
        Action<string> onServerRequest,
        CancellationToken cancellationToken)
    {
        var isScript = OperatingSystem.IsWindows()
            && (executable.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
                || executable.EndsWith(".bat", StringComparison.OrdinalIgnoreCase));
        var startInfo = new ProcessStartInfo(isScript ? "cmd.exe" : executable)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false)
        };
        if (isScript)
        {
            startInfo.ArgumentList.Add("/c");
            startInfo.ArgumentList.Add(executable);
        }

        startInfo.ArgumentList.Add("app-server");
        if (!string.IsNullOrWhiteSpace(proxyUrl))
        {
            startInfo.Environment["HTTPS_PROXY"] = proxyUrl;
            startInfo.Environment["HTTP_PROXY"] = proxyUrl;
        }

        var server = new CodexAppServerProcess(
            Process.Start(startInfo) ?? throw new InvalidOperationException("The Codex app-server did not start."),
            onNotification,
            onServerRequest);
        try
        {
            await server.RequestAsync(
                "initialize",
                new JsonObject
                {
                    ["clientInfo"] = new JsonObject
                    {
                        ["name"] = clientName,
                        ["title"] = "WechatGateway",
                        ["version"] = version
                    }
                },
                cancellationToken);
            await server.WriteAsync(new JsonObject { ["method"] = "initialized" }, cancellationToken);
            return server;
        }
        catch
        {
            await server.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Sends a request and returns its result; an error answer throws CodexAppServerException, an
    /// ended process IOException, and no answer within a minute TimeoutException.
    /// </summary>
    public async Task<JsonObject> RequestAsync(string method, JsonObject parameters, CancellationToken cancellationToken)
    {
        var id = Interlocked.Increment(ref nextId);
        var answer = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = answer;
        try
        {
            if (Exited.IsCompleted)
            {
                throw new IOException("The Codex app-server has exited.");
            }

            await WriteAsync(new JsonObject { ["id"] = id, ["method"] = method, ["params"] = parameters }, cancellationToken);
            var message = await answer.Task.WaitAsync(RequestTimeout, cancellationToken) as JsonObject
                ?? throw new IOException("The Codex app-server has exited.");
            if (message["error"] is JsonObject error)
            {
                throw new CodexAppServerException(
                    method,
                    error["code"] is JsonValue code && code.TryGetValue<int>(out var number) ? number : 0,
                    Text(error, "message") ?? "unknown error");
            }

            return message["result"] as JsonObject ?? [];
        }
        finally
        {
            pending.TryRemove(id, out _);
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(TimeSpan.FromSeconds(2)))
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
        {
        }

        await Exited.ConfigureAwait(false);
        process.Dispose();
    }

    internal static string? Text(JsonObject? node, string name) =>
        node?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private async Task WriteAsync(JsonObject message, CancellationToken cancellationToken)
    {
        var line = message.ToJsonString(Wire);
        await writeLock.WaitAsync(cancellationToken);
        try
        {
            await process.StandardInput.WriteAsync(line + "\n");
            await process.StandardInput.FlushAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is ObjectDisposedException or InvalidOperationException)
        {
            throw new IOException("The Codex app-server has exited.", exception);
        }
        finally
        {
            writeLock.Release();
        }
    }

    private async Task ReadAsync()
    {
        try
        {
            while (await process.StandardOutput.ReadLineAsync() is { } line)
            {
                JsonObject? message;
                try
                {
                    message = JsonNode.Parse(line) as JsonObject;
                }
                catch (JsonException)
                {
                    continue;
                }

                if (message is null)
                {
                    continue;
                }

                var method = Text(message, "method");
                var hasId = message.TryGetPropertyValue("id", out var id) && id is not null;
                if (method is null)
                {
                    // A response: ids are the numbers this side sent.
                    if (hasId && id is JsonValue value && value.TryGetValue<long>(out var number)
                        && pending.TryGetValue(number, out var answer))
                    {
                        answer.TrySetResult(message);
                    }
                }
                else if (hasId)
                {
                    onServerRequest(method);
                    await WriteAsync(
                        new JsonObject { ["id"] = id!.DeepClone(), ["result"] = new JsonObject { ["decision"] = "decline" } },
                        CancellationToken.None);
                }
                else
                {
                    onNotification(method, message["params"] as JsonObject ?? []);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
        finally
        {
            foreach (var answer in pending.Values)
            {
                answer.TrySetResult(null);
            }
        }
    }

    private async Task DrainErrorsAsync()
    {
        try
        {
            while (await process.StandardError.ReadLineAsync() is not null)
            {
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }
}
