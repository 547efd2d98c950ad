using WechatGateway.Core;
using WechatGateway.Host;
using WechatGateway.Storage;

namespace WechatGateway.ClawBot;

/// <summary>
/// Sends text to the bound WeChat user through the outbox: one outbox row per request id, the text
/// split into numbered chunks, each chunk sent with the client id "&lt;request id&gt;-&lt;chunk
/// index&gt;" so a retry of the same request cannot deliver a chunk twice. Error codes are those
/// Program.MapSendFailure maps.
/// </summary>
public sealed class ClawBotPushService(
    IClawBotMessageClient messageClient,
    BotCredentialStore credentialStore,
    ConversationContextStore contextStore,
    OutboundDeliveryStore outboundDeliveryStore) : IClawBotPushService
{
    private const int MaximumRequestIdLength = 128;

    public Task<ClawBotSendResult> SendAsync(string requestId, string text, CancellationToken cancellationToken) =>
        SendCoreAsync(requestId, "push", null, text, cancellationToken);

    /// <summary>
    /// Stored with source type 'codex' and the source message id as reference, which is what the
    /// inbox relay's recovery reads.
    /// </summary>
    public Task<ClawBotSendResult> SendCodexReplyAsync(
        string requestId,
        string sourceMessageId,
        string text,
        CancellationToken cancellationToken) =>
        SendCoreAsync(requestId, "codex", sourceMessageId, text, cancellationToken);

    private async Task<ClawBotSendResult> SendCoreAsync(
        string requestId,
        string sourceType,
        string? sourceReference,
        string text,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > MaximumRequestIdLength)
        {
            return Rejected("INVALID_REQUEST_ID", "The request id must be 1 to 128 characters.");
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return Rejected("INVALID_TEXT", "The text is empty.");
        }

        IReadOnlyList<string> chunks;
        try
        {
            chunks = WechatTextChunker.Split(text);
        }
        catch (ArgumentException exception)
        {
            return Rejected("MESSAGE_TOO_LARGE", exception.Message);
        }

        var credential = await credentialStore.GetActiveAsync(cancellationToken);
        if (credential is null || string.IsNullOrWhiteSpace(credential.BoundUserId))
        {
            return Rejected("NOT_BOUND", "No WeChat user is bound.");
        }

        var contextToken = await contextStore.GetContextTokenAsync(credential.Id, credential.BoundUserId, cancellationToken);
        if (string.IsNullOrWhiteSpace(contextToken))
        {
            return Rejected("CONTEXT_REQUIRED", "The bound WeChat user has to send a message first.");
        }

        switch (await outboundDeliveryStore.ReserveAsync(requestId, sourceType, sourceReference, text, cancellationToken))
        {
            case OutboundDeliveryReservation.AlreadySent:
                return new ClawBotSendResult(true, "sent");
            case OutboundDeliveryReservation.Conflict:
                return Rejected("REQUEST_ID_CONFLICT", "The request id was already used for other text.");
            case OutboundDeliveryReservation.Unknown:
                return new ClawBotSendResult(false, "unknown", "DELIVERY_UNKNOWN", "An earlier attempt with this request id may have been delivered.");
        }

        await outboundDeliveryStore.UpdateStateAsync(requestId, "sending", null, CancellationToken.None);
        var sentChunks = 0;
        try
        {
            for (; sentChunks < chunks.Count; sentChunks++)
            {
                await messageClient.SendTextMessageAsync(
                    credential.BaseUrl,
                    credential.BotToken,
                    credential.BoundUserId,
                    chunks[sentChunks],
                    $"{requestId}-{sentChunks}",
                    contextToken,
                    cancellationToken);
            }
        }
        catch (Exception exception)
        {
            var progress = $"{sentChunks} of {chunks.Count} parts were sent.";
            if (exception is IlinkApiException api)
            {
                var errorCode = api.IsSessionExpired ? "SESSION_EXPIRED" : "SEND_FAILED";
                await outboundDeliveryStore.UpdateStateAsync(requestId, "failed", errorCode, CancellationToken.None);
                return new ClawBotSendResult(false, "failed", errorCode, $"{api.Message} {progress}");
            }

            if (exception is HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError })
            {
                // Nothing reached iLink; the same request id may be sent again.
                await outboundDeliveryStore.UpdateStateAsync(requestId, "failed", "UNREACHABLE", CancellationToken.None);
                return new ClawBotSendResult(false, "failed", "SEND_FAILED", $"{exception.Message} {progress}");
            }

            // The request may have reached iLink (a timeout, a broken answer, cancellation).
            await outboundDeliveryStore.UpdateStateAsync(requestId, "unknown", "DELIVERY_UNKNOWN", CancellationToken.None);
            if (exception is OperationCanceledException && cancellationToken.IsCancellationRequested)
            {
                throw;
            }

            return new ClawBotSendResult(false, "unknown", "DELIVERY_UNKNOWN", $"{exception.Message} {progress}");
        }

        await outboundDeliveryStore.UpdateStateAsync(requestId, "sent", null, CancellationToken.None);
        return new ClawBotSendResult(true, "sent");
    }

    private static ClawBotSendResult Rejected(string errorCode, string message) =>
        new(false, "rejected", errorCode, message);
}
