/*
 * Serves the Model Context Protocol as line-delimited JSON-RPC 2.0 over standard input and output,
 * answering one request per line in the order received. It handles initialize, ping, tools/list
 * and tools/call. Tool calls for pushing text and marking a chat are validated here and then
 * forwarded as requests over the gateway's named pipe. Tool failures go back as normal results
 * with an `isError` flag. Only an unknown method becomes a JSON-RPC error. The two tool-name
 * constants are shared by the advertised tool list and the call dispatcher, so they must stay in
 * step.
 */
using System.IO.Pipes;
using System.Text.Json;
using WechatGateway.Ipc;

internal static class ZalvazoMcpServer
{
    /// <summary>
    /// Advertised in tools/list and matched in HandleToolCallAsync, so renaming it here changes
    /// both sides together.
    /// </summary>
    private const string PushToolName = "push_to_zalvazo";
    private const string MarkChatToolName = "mark_codex_chat";

    /// <summary>
    /// Wraps the process's standard streams and delegates to the TextReader/TextWriter overload,
    /// which can also be driven with in-memory readers and writers.
    /// </summary>
    public static async Task<int> RunAsync()
    {
        using var input = CreateUtf8Reader(Console.OpenStandardInput());
        using var output = CreateUtf8Writer(Console.OpenStandardOutput());
        return await RunAsync(input, output);
    }

    /// <summary>
    /// Loops until the reader returns null at end of input, then returns 0. Each line must hold one
    /// complete JSON message, and each reply is written as one line.
    /// </summary>
    internal static async Task<int> RunAsync(TextReader input, TextWriter output)
    {
        string? line;
        while ((line = await input.ReadLineAsync()) is not null)
        {
            // Blank lines and lines that are not valid JSON are dropped silently, with no error
            // reply, because a reply needs an id to answer.
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(line);
            }
            catch (JsonException)
            {
                continue;
            }

            using (document)
            {
                var root = document.RootElement;
                if (!root.TryGetProperty("method", out var methodElement) ||
                    methodElement.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var method = methodElement.GetString();
                // A message without an `id` is a notification. It gets no response at all,
                // including unknown notifications.
                if (!root.TryGetProperty("id", out var id))
                {
                    continue;
                }

                // Each branch yields an anonymous object that is serialized as the whole response.
                // Any method not listed falls through to the standard JSON-RPC "method not found"
                // code -32601.
                var response = method switch
                {
                    "initialize" => CreateSuccess(id, new
                    {
                        protocolVersion = "2025-06-18",
                        capabilities = new { tools = new { } },
                        serverInfo = new { name = "zalvazo-gateway", version = "1.0.0" },
                    }),
                    "ping" => CreateSuccess(id, new { }),
                    "tools/list" => CreateSuccess(id, new
                    {
                        tools = new object[]
                        {
                            new
                            {
                                // The input schema allows only a `text` string. HandlePushAsync
                                // still rechecks it, because clients are not bound by the schema.
                                name = PushToolName,
                                description = "Send text through the local zalvaZo gateway to the bound WeChat ClawBot conversation.",
                                inputSchema = new
                                {
                                    type = "object",
                                    properties = new
                                    {
                                        text = new
                                        {
                                            type = "string",
                                            description = "Text to send to the user's bound WeChat conversation.",
                                        },
                                    },
                                    required = new[]
                                    {
                                        "text",
                                    },
                                    additionalProperties = false,
                                },
                            },
                            new
                            {
                                name = MarkChatToolName,
                                description = "Mark a local Codex chat with a user-chosen three-digit code. Use this when the user asks in natural language to number, label, or mark a chat. The gateway finds the closest local chat, renames its visible sidebar title to include '编号：NNN', and persists the mapping. Return the tool result to the user; if it lists multiple candidates, ask the user which one they mean.",
                                inputSchema = new
                                {
                                    type = "object",
                                    properties = new
                                    {
                                        target = new
                                        {
                                            type = "string",
                                            description = "The intended Codex chat name or a concise description of it, without conversational filler such as '帮我把'.",
                                        },
                                        code = new
                                        {
                                            type = "string",
                                            pattern = "^[0-9]{3}$",
                                            description = "The exact three-digit code chosen by the user.",
                                        },
                                    },
                                    required = new[]
                                    {
                                        "target",
                                        "code",
                                    },
                                    additionalProperties = false,
                                },
                            },
                        },
                    }),
                    "tools/call" => await HandleToolCallAsync(root, id),
                    _ => CreateError(id, -32601, "Method not found."),
                };

                // The response is serialized while `document` is still undisposed. The explicit
                // flush makes sure the client sees the reply before the next line is read.
                await output.WriteLineAsync(JsonSerializer.Serialize(response, IpcJson.Options));
                await output.FlushAsync();
            }
        }

        return 0;
    }

    /// <summary>
    /// Uses UTF-8 without byte-order-mark detection, and invalid byte sequences throw instead of
    /// being replaced. `leaveOpen` means disposing the reader leaves the underlying console stream
    /// open.
    /// </summary>
    internal static StreamReader CreateUtf8Reader(Stream input) =>
        new(input, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true),
            detectEncodingFromByteOrderMarks: false, bufferSize: 4096, leaveOpen: true);

    /// <summary>
    /// Writes UTF-8 with no byte-order mark, since a leading BOM would corrupt the first JSON line.
    /// AutoFlush pushes each write out immediately.
    /// </summary>
    internal static StreamWriter CreateUtf8Writer(Stream output) =>
        new(output, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false), bufferSize: 4096, leaveOpen: true)
        {
            AutoFlush = true,
        };

    /// <summary>
    /// Requires `params.name` as a string and `params.arguments` of any JSON kind. The argument
    /// contents are checked by each tool handler.
    /// </summary>
    private static async Task<object> HandleToolCallAsync(JsonElement root, JsonElement id)
    {
        if (!root.TryGetProperty("params", out var parameters) ||
            !parameters.TryGetProperty("name", out var nameElement) ||
            nameElement.ValueKind != JsonValueKind.String)
        {
            return CreateToolResult(id, "Unknown zalvaZo tool.", isError: true);
        }

        if (!parameters.TryGetProperty("arguments", out var arguments))
        {
            return CreateToolResult(id, "Tool arguments are required.", isError: true);
        }

        return nameElement.GetString() switch
        {
            PushToolName => await HandlePushAsync(arguments, id),
            MarkChatToolName => await HandleMarkChatAsync(arguments, id),
            _ => CreateToolResult(id, "Unknown zalvaZo tool.", isError: true),
        };
    }

    /// <summary>
    /// Needs a non-blank `text` string, otherwise it fails before any pipe connection. The
    /// gateway's reply is mapped to a short tool message, using the gateway's error text when one
    /// is given.
    /// </summary>
    private static async Task<object> HandlePushAsync(JsonElement arguments, JsonElement id)
    {
        if (!arguments.TryGetProperty("text", out var textElement) ||
            textElement.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(textElement.GetString()))
        {
            return CreateToolResult(id, "Push text is required.", isError: true);
        }

        try
        {
            var response = await new NamedPipeJsonClient(IpcConstants.ToolPipeName).SendAsync(
                "zalvazo.push",
                new ZalvazoPushRequest(textElement.GetString()!),
                TimeSpan.FromSeconds(60));

            return response.Success
                ? CreateToolResult(id, "zalvaZo accepted the WeChat push.", isError: false)
                : CreateToolResult(id, response.Error?.Message ?? "zalvaZo rejected the WeChat push.", isError: true);
        }
        catch (OperationCanceledException)
        {
            // This catch assumes cancellation came from the 60-second timeout. The request may
            // already have reached the gateway, so delivery is reported as unknown rather than
            // failed. Only the listed I/O, JSON, data and access exceptions become "unavailable".
            // Any other exception propagates out of the server loop.
            return CreateToolResult(id, "zalvaZo delivery timed out; the result may be unknown.", isError: true);
        }
        catch (Exception exception) when (exception is IOException or JsonException or InvalidDataException or UnauthorizedAccessException)
        {
            return CreateToolResult(id, "The local zalvaZo gateway is unavailable.", isError: true);
        }
    }

    /// <summary>
    /// Validates both arguments before contacting the gateway. `target` must be non-blank and is
    /// sent trimmed. `code` must be exactly three ASCII digits: "042" passes, "42" fails the length
    /// test, and "4a2" or full-width digits fail IsAsciiDigit.
    /// </summary>
    private static async Task<object> HandleMarkChatAsync(JsonElement arguments, JsonElement id)
    {
        if (!arguments.TryGetProperty("target", out var targetElement) ||
            targetElement.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(targetElement.GetString()) ||
            !arguments.TryGetProperty("code", out var codeElement) ||
            codeElement.ValueKind != JsonValueKind.String ||
            codeElement.GetString() is not { Length: 3 } code ||
            !code.All(char.IsAsciiDigit))
        {
            return CreateToolResult(id, "A target chat and an exact three-digit code are required.", isError: true);
        }

        try
        {
            // Uses a 30-second timeout, half the push timeout.
            var response = await new NamedPipeJsonClient(IpcConstants.ToolPipeName).SendAsync(
                "codex.chat.mark",
                new CodexChatMarkRequest(targetElement.GetString()!.Trim(), code),
                TimeSpan.FromSeconds(30));

            if (!response.Success)
            {
                return CreateToolResult(
                    id,
                    response.Error?.Message ?? "zalvaZo could not mark the Codex chat.",
                    isError: true);
            }

            // A successful pipe reply still carries its own outcome. The payload is deserialized
            // as a chat operation result, and `Accepted` false is returned as an error whose
            // message comes from the gateway, such as a list of candidates.
            var result = JsonSerializer.Deserialize<CodexChatOperationResult>(response.Payload, IpcJson.Options);
            return result is null
                ? CreateToolResult(id, "zalvaZo returned an invalid chat result.", isError: true)
                : CreateToolResult(id, result.Message, isError: !result.Accepted);
        }
        catch (OperationCanceledException)
        {
            return CreateToolResult(id, "The Codex chat operation timed out.", isError: true);
        }
        catch (Exception exception) when (exception is IOException or JsonException or InvalidDataException or UnauthorizedAccessException)
        {
            return CreateToolResult(id, "The local zalvaZo gateway is unavailable.", isError: true);
        }
    }

    /// <summary>
    /// Clone copies the id out of the parsed document, so the response does not depend on that
    /// document's lifetime. The id is echoed back whatever its JSON kind.
    /// </summary>
    private static object CreateSuccess(JsonElement id, object result) => new
    {
        jsonrpc = "2.0",
        id = id.Clone(),
        result,
    };

    /// <summary>
    /// Builds a JSON-RPC error object in place of `result`. It is used only for unknown methods.
    /// </summary>
    private static object CreateError(JsonElement id, int code, string message) => new
    {
        jsonrpc = "2.0",
        id = id.Clone(),
        error = new { code, message },
    };

    /// <summary>
    /// Every tool outcome, including failures, is sent as a JSON-RPC success holding a single text
    /// content item. The `isError` flag tells the client whether the tool itself failed.
    /// </summary>
    private static object CreateToolResult(JsonElement id, string text, bool isError) =>
        CreateSuccess(id, new
        {
            content = new[]
            {
                new { type = "text", text },
            },
            isError,
        });
}
