using WechatGateway.Core;
using WechatGateway.Host;
using WechatGateway.Storage;

namespace WechatGateway.Codex;

/// <summary>
/// Serves an external Codex desktop adapter: it pulls the oldest WeChat text, reports it
/// submitted (or releases it), and hands back the final reply, which goes to the WeChat user as a
/// Codex reply. Replies whose send may still succeed are queued and retried until sent.
/// </summary>
public sealed class CodexDesktopAdapterService(
    CodexDesktopAdapterStore store,
    OutboundDeliveryStore outboundDeliveryStore,
    IClawBotPushService pushService,
    Action<string, Exception> errorReporter)
{
    private static readonly TimeSpan ReplyRetryInterval = TimeSpan.FromSeconds(15);

    private volatile CodexConnectionStatus snapshot =
        new(ConnectionState.Starting, null, "正在启动 Codex 桌面适配器。", "codex_adapter_starting", DateTimeOffset.UtcNow);

    public CodexConnectionStatus Snapshot => snapshot;

    /// <summary>
    /// Settles deliveries a previous run left mid-way, then retries queued replies until stopped.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            try
            {
                await store.RecoverInterruptedAsync(cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                errorReporter("adapter.recover", exception);
            }

            var now = DateTimeOffset.UtcNow;
            snapshot = new CodexConnectionStatus(
                ConnectionState.Online, null, "Codex 桌面适配器已就绪。", "codex_adapter_ready", now, now);
            while (true)
            {
                await CodexBridgeService.RetryUnsentRepliesAsync(
                    outboundDeliveryStore,
                    pushService,
                    (_, _) => Task.FromResult(false),
                    store.MarkReplyDeliveredBySourceMessageIdAsync,
                    errorReporter,
                    "adapter.reply_retry",
                    cancellationToken);
                await Task.Delay(ReplyRetryInterval, cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            snapshot = snapshot with
            {
                State = ConnectionState.Stopped,
                Detail = "Codex 桌面适配器已停止。",
                ReasonCode = "codex_adapter_stopped",
                StateChangedAt = DateTimeOffset.UtcNow
            };
        }
    }

    /// <summary>
    /// The oldest received WeChat text, now claimed by the session; null when there is none or
    /// the session already has one in flight.
    /// </summary>
    public Task<CodexAdapterInboundMessage?> PullAsync(string sessionId, CancellationToken cancellationToken) =>
        store.ClaimNextAsync(sessionId, cancellationToken);

    public Task<bool> MarkSubmittedAsync(string sessionId, string deliveryId, CancellationToken cancellationToken) =>
        store.MarkSubmittedAsync(sessionId, deliveryId, cancellationToken);

    public Task<bool> ReleaseAsync(string sessionId, string deliveryId, string reason, CancellationToken cancellationToken) =>
        store.ReleaseClaimAsync(sessionId, deliveryId, reason, cancellationToken);

    /// <summary>
    /// Sends the reply to the session's submitted message with the same delivery id that
    /// zalvazo.push uses for it, so a message already answered that way is not answered twice.
    /// </summary>
    public async Task<CodexDesktopAdapterReplyResult> CompleteReplyAsync(
        string sessionId,
        string text,
        CancellationToken cancellationToken)
    {
        var completion = await store.BeginCompletionAsync(sessionId, cancellationToken);
        if (completion is null)
        {
            return new CodexDesktopAdapterReplyResult(false, "not_expected", null, "没有等待 Codex 回复的微信消息。");
        }

        var replyId = Program.StableDeliveryId(completion.SourceMessageId);
        ClawBotSendResult result;
        try
        {
            result = await pushService.SendCodexReplyAsync(replyId, completion.SourceMessageId, text, cancellationToken);
        }
        catch (Exception exception)
        {
            errorReporter("adapter.reply", exception);
            result = new ClawBotSendResult(false, "failed", "CLAWBOT_SEND_FAILED", "发送 Codex 回复时出错。");
        }

        // A conflict means this message already has another Codex reply (through zalvazo.push).
        if (result.Accepted || result.ErrorCode == "REQUEST_ID_CONFLICT")
        {
            await store.MarkCompletedAsync(completion.DeliveryId, CancellationToken.None);
            return new CodexDesktopAdapterReplyResult(true, "completed", completion.DeliveryId, result.Accepted ? null : result.ErrorMessage);
        }

        var errorCode = result.ErrorCode ?? "CLAWBOT_SEND_FAILED";
        if (await outboundDeliveryStore.IsUnsentCodexReplyAsync(replyId, CancellationToken.None))
        {
            await store.MarkReplyQueuedAsync(completion.DeliveryId, errorCode, CancellationToken.None);
            return new CodexDesktopAdapterReplyResult(true, "reply_queued", completion.DeliveryId, result.ErrorMessage);
        }

        await store.MarkFailedAsync(completion.DeliveryId, errorCode, CancellationToken.None);
        return new CodexDesktopAdapterReplyResult(false, "failed", completion.DeliveryId, result.ErrorMessage);
    }
}
