/*
 * Defines the immutable records exchanged over the IPC channel. Responses are built through Ok or
 * Fail, and each call stamps the protocol version and a fresh message id.
 */
using System.Text.Json;

namespace WechatGateway.Ipc;

public sealed record AdapterSubmissionRequest(string SessionId, string DeliveryId);

public sealed record AdapterReleaseRequest(string SessionId, string DeliveryId, string Reason);

public sealed record AdapterReplyRequest(string SessionId, string Text);

public sealed record AdapterMessageResult(
    string DeliveryId,
    string SourceMessageId,
    string Text,
    DateTimeOffset? ReceivedAt)
{
    /// <summary>
    /// A message counts as present only when DeliveryId holds non-whitespace text. The other fields
    /// are not checked.
    /// </summary>
    public bool HasMessage => !string.IsNullOrWhiteSpace(DeliveryId);
}

public sealed record AdapterOperationResult(
    bool Accepted,
    string State,
    string? DeliveryId = null,
    string? Detail = null);

public sealed record IpcResponse(
    int ProtocolVersion,
    string MessageId,
    string RequestId,
    string Type,
    bool Success,
    JsonElement Payload,
    IpcError? Error)
{
    /// <summary>
    /// Each response gets a new 32-digit hex id from Guid format "N", while requestId ties it to
    /// the request it answers.
    /// </summary>
    public static IpcResponse Ok(string requestId, string type, object? payload = null)
        => new(
            IpcConstants.ProtocolVersion,
            Guid.NewGuid().ToString("N"),
            requestId,
            type,
            true,
            IpcJson.SerializeToElement(payload),
            null);

    /// <summary>
    /// Failures always carry type "error", Success false and a payload serialized from null, so
    /// Success or Error tells a failure apart, not the payload.
    /// </summary>
    public static IpcResponse Fail(string requestId, string code, string message)
        => new(
            IpcConstants.ProtocolVersion,
            Guid.NewGuid().ToString("N"),
            requestId,
            "error",
            false,
            IpcJson.SerializeToElement(null),
            new IpcError(code, message));
}
