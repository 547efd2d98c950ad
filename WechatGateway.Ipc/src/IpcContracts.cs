/*
 * Shared definitions for a named-pipe IPC protocol: the pipe names, protocol version and size and
 * timing limits, a single JSON serializer configuration, a request envelope with an untyped JSON
 * Payload, and typed request, result and error records.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace WechatGateway.Ipc;

public static class IpcConstants
{
    public const int ProtocolVersion = 1;
    /// <summary>
    /// Equals 1,048,576 bytes (1 MiB).
    /// </summary>
    public const int MaximumFrameBytes = 1024 * 1024;
    public const string ControlPipeName = "WechatGateway.Control.v1";
    public const string ToolPipeName = "WechatGateway.Tool.v1";
    public const string CodexAdapterPipeName = "WechatGateway.CodexAdapter.v1";
    public static readonly TimeSpan ClientFrameReadTimeout = TimeSpan.FromSeconds(2);
}

public static class IpcJson
{
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive matching when reading.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);

    public static JsonElement SerializeToElement(object value)
    {
        // A null value becomes an empty object {}, never JSON null.
        return JsonSerializer.SerializeToElement(value ?? new { }, Options);
    }
}

public sealed record IpcRequest(int ProtocolVersion, string MessageId, string Type, DateTimeOffset CreatedAt, JsonElement Payload);

public sealed record IpcError(string Code, string Message);

public sealed record BindingStatusRequest(string SessionId);
public sealed record BindingVerificationRequest(string SessionId, string VerificationCode);
public sealed record PushTextRequest(string Text);
public sealed record ZalvazoPushRequest(string Text);
public sealed record CodexChatMarkRequest(string Target, string Code);
public sealed record CodexChatOperationResult(bool Accepted, string Message);
public sealed record PushTextResult(string DeliveryId, DateTimeOffset SentAt);
public sealed record AdapterSessionRequest(string SessionId);
