/*
 * Tests for the named-pipe IPC layer and the MCP stdio server, each driven through its public
 * entry points. The MCP server reads newline-separated requests from a StringReader and writes one
 * JSON response per line, which RunMcpAsync splits and parses. Pipe tests run the server in the
 * background only while a client callback runs, then cancel it and wait for it to stop. Several
 * tests bind the fixed tool pipe name or start child processes, so the class shares a collection
 * that runs its members one at a time.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using WechatGateway.Ipc;

namespace WechatGateway.Tests;

/// <summary>
/// xUnit runs classes in the same named collection sequentially, which keeps two tests from binding
/// the fixed tool pipe at once.
/// </summary>
[Collection("Processes")]
public sealed class IpcAndMcpTests
{
    /// <summary>
    /// Returns whatever the client callback returns; the finally block stops the server even when
    /// the client or one of its asserts throws.
    /// </summary>
    private static async Task<T> ServeWhileAsync<T>(string pipeName, Func<IpcRequest, CancellationToken, Task<IpcResponse>> handler, Func<Task<T>> client)
    {
        using var stop = new CancellationTokenSource();
        // The task is deliberately not awaited here, so the server keeps listening while the
        // client runs.
        var server = new NamedPipeJsonServer(pipeName, handler).RunAsync(stop.Token);
        try
        {
            return await client();
        }
        finally
        {
            await stop.CancelAsync();
            // If the server does not stop within 10 seconds, WaitAsync throws and fails the test
            // instead of hanging it; a faulted server task is rethrown here too.
            await server.WaitAsync(TimeSpan.FromSeconds(10));
        }
    }

    internal static async Task<List<JsonElement>> RunMcpAsync(params string[] lines)
    {
        var output = new StringWriter();
        // All lines go in as one input, and the server must exit with code 0 even though one line
        // is not valid JSON.
        Assert.Equal(0, await ZalvazoMcpServer.RunAsync(new StringReader(string.Join('\n', lines)), output));
        return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonDocument.Parse(line).RootElement).ToList();
    }

    /// <summary>
    /// Reads the first content item's text and throws if the response has no result, as with a
    /// protocol error.
    /// </summary>
    internal static string ToolText(JsonElement response) =>
        response.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!;

    internal static bool IsError(JsonElement response) =>
        response.GetProperty("result").GetProperty("isError").GetBoolean();

    [Fact]
    public async Task McpServerAnswersTheProtocolAndRefusesBadToolCalls()
    {
        var responses = await RunMcpAsync(
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            "not json",
            """{"jsonrpc":"2.0","id":"p","method":"ping"}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
            """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"mark_codex_chat","arguments":{"target":"chat","code":"12"}}}""",
            """{"jsonrpc":"2.0","id":4,"method":"tools/call","params":{"name":"push_to_zalvazo","arguments":{"text":"  "}}}""",
            """{"jsonrpc":"2.0","id":5,"method":"resources/list"}""");

        // Eight input lines yield six responses: the notification and the unparsable line get no
        // reply. Numeric and string ids both come back with their original type.
        Assert.Equal([1, "p", 2, 3, 4, 5], responses.Select(response => response.GetProperty("id")).Select(id => id.ValueKind == JsonValueKind.Number ? (object)id.GetInt32() : id.GetString()!));
        Assert.Equal("2025-06-18", responses[0].GetProperty("result").GetProperty("protocolVersion").GetString());
        Assert.Equal("zalvazo-gateway", responses[0].GetProperty("result").GetProperty("serverInfo").GetProperty("name").GetString());
        var tools = responses[2].GetProperty("result").GetProperty("tools");
        Assert.Equal(["push_to_zalvazo", "mark_codex_chat"], tools.EnumerateArray().Select(tool => tool.GetProperty("name").GetString()));
        // The code must be exactly three digits, so the call with "12" above is answered as a tool
        // error rather than a protocol error.
        Assert.Equal("^[0-9]{3}$", tools[1].GetProperty("inputSchema").GetProperty("properties").GetProperty("code").GetProperty("pattern").GetString());
        Assert.True(IsError(responses[3]));
        // Text made only of spaces is refused as a tool error.
        Assert.True(IsError(responses[4]));
        // -32601 is the JSON-RPC "method not found" code, returned for a method the server does
        // not implement.
        Assert.Equal(-32601, responses[5].GetProperty("error").GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task McpToolReportsAGatewayThatHangsUpAsUnavailable()
    {
        using var stop = new CancellationTokenSource();
        // A fake host that accepts one connection and then disposes the pipe without writing a
        // reply.
        var hangUp = Task.Run(async () =>
        {
            await using var pipe = new NamedPipeServerStream(IpcConstants.ToolPipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync(stop.Token);
        });
        // The request carries no jsonrpc field, yet it is still answered by id.
        var unavailable = await RunMcpAsync("""{"id":2,"method":"tools/call","params":{"name":"mark_codex_chat","arguments":{"target":"chat","code":"123"}}}""");
        await hangUp;
        Assert.True(IsError(unavailable[0]));
        Assert.Equal("The local zalvaZo gateway is unavailable.", ToolText(unavailable[0]));
    }

    [Fact]
    public async Task SendModeExitsTwoWithoutTextAndOneWhenTheHostRefuses()
    {
        // Without text the send mode exits with 2 and never contacts the host.
        Assert.Equal(2, (await ChildProcess.RunAsync("WechatGateway.Mcp", null, "--send")).ExitCode);
        var (exitCode, output) = await ServeWhileAsync(IpcConstants.ToolPipeName,
            (request, _) => Task.FromResult(IpcResponse.Fail(request.MessageId, "CLAWBOT_NOT_BOUND", "not bound")),
            () => ChildProcess.RunAsync("WechatGateway.Mcp", null, "--send", "hello"));
        // The host's error code and message reach the output as "code: message".
        Assert.Contains("CLAWBOT_NOT_BOUND: not bound", output);
        Assert.Equal(1, exitCode);
    }

    [Fact]
    public async Task PipeServerAnswersErrorsAndKeepsServing()
    {
        // Uses its own pipe name so it cannot collide with the tool pipe.
        const string pipeName = "WechatGateway.Test.v1";
        var calls = 0;
        await ServeWhileAsync(pipeName, async (request, cancellationToken) =>
        {
            // Interlocked because connections are handled concurrently, so handler calls can
            // overlap.
            Interlocked.Increment(ref calls);
            if (request.Type == "throw") throw new InvalidOperationException("handler failed");
            if (request.Type == "slow") await Task.Delay(500, cancellationToken);
            return IpcResponse.Ok(request.MessageId, request.Type + ".result", new { echo = request.Type });
        }, async () =>
        {
            var client = new NamedPipeJsonClient(pipeName);
            var failed = await client.SendAsync("throw", null, TimeSpan.FromSeconds(10), messageId: "m1");
            // A handler exception becomes a HOST_ERROR response that still carries the caller's
            // message id.
            Assert.Equal(("m1", "HOST_ERROR"), (failed.RequestId, failed.Error!.Code));

            // An oversized length prefix is refused with an error frame.
            await using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous))
            {
                await pipe.ConnectAsync(TimeSpan.FromSeconds(10), CancellationToken.None);
                var prefix = new byte[4];
                // Only the length prefix is written, one byte over the limit, so the server has to
                // reply without reading any body.
                BinaryPrimitives.WriteInt32LittleEndian(prefix, IpcConstants.MaximumFrameBytes + 1);
                await pipe.WriteAsync(prefix);
                var refused = await LengthPrefixedJsonProtocol.ReadAsync<IpcResponse>(pipe, CancellationToken.None);
                Assert.Equal("INVALID_REQUEST", refused.Error!.Code);
            }

            // Connections are served side by side: a slow one does not hold up the next.
            var slow = client.SendAsync("slow", null, TimeSpan.FromSeconds(10));
            var quick = await client.SendAsync("quick", null, TimeSpan.FromSeconds(10));
            // The slow request waits 500 ms in the handler, so it is still pending when the quick
            // reply has already arrived.
            Assert.False(slow.IsCompleted);
            Assert.Equal("quick", quick.Payload.GetProperty("echo").GetString());
            Assert.True((await slow).Success);
            return true;
        });
        // Three calls: throw, slow and quick. The oversized frame never reaches the handler.
        Assert.Equal(3, calls);
    }
}
