/*
 * Defines a connection that forwards user text, streams output events back and reports its status,
 * together with the records passed across it.
 */
namespace WechatGateway.Core;

public sealed record CodexUserText(
    string SourceMessageId,
    string Text,
    DateTimeOffset ReceivedAt);

/// <summary>
/// Only Accepted and State are required, and the error and delivery fields default to null.
/// </summary>
public sealed record CodexDeliveryResult(
    bool Accepted,
    string State,
    string? ErrorCode = null,
    string? ErrorMessage = null,
    string? DeliveryId = null);

/// <summary>
/// SourceMessageId is optional, so an output event need not point back to a forwarded message.
/// </summary>
public sealed record CodexOutputEvent(
    string EventId,
    string EventType,
    string Text,
    DateTimeOffset CreatedAt,
    string? SourceMessageId = null);

public interface ICodexConnection
{
    Task ConnectAsync(CancellationToken cancellationToken);

    Task DisconnectAsync(CancellationToken cancellationToken);

    Task<CodexDeliveryResult> ForwardUserTextAsync(
        CodexUserText message,
        CancellationToken cancellationToken);

    /// <summary>
    /// Output comes as an async stream rather than a single result, so callers enumerate it.
    /// </summary>
    IAsyncEnumerable<CodexOutputEvent> ReadOutputAsync(CancellationToken cancellationToken);

    Task<CodexConnectionStatus> GetStatusAsync(CancellationToken cancellationToken);
}
