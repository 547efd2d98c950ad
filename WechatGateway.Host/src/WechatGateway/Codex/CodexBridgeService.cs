using WechatGateway.Core;
using WechatGateway.Host;
using WechatGateway.Storage;

namespace WechatGateway.Codex;

/// <summary>
/// The bidirectional relay: WeChat texts from the inbox become turns in the Codex thread, one at a
/// time, and each turn's final agent message goes back to the WeChat user as a Codex reply (unless
/// the thread already answered through push_to_zalvazo). Routing commands are answered by the
/// desktop router instead. Reconnects with a growing delay when the app-server goes away.
/// </summary>
public sealed class CodexBridgeService
{
    private static readonly TimeSpan IdleDelay = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan ReplyRetryInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan MaximumRetryDelay = TimeSpan.FromMinutes(1);
    private const int AttemptsBeforeAttention = 5;

    private readonly ICodexConnection connection;
    private readonly CodexBindingStore bindingStore;
    private readonly InboxRelayStore inboxRelayStore;
    private readonly OutboundDeliveryStore outboundDeliveryStore;
    private readonly IClawBotPushService pushService;
    private readonly string workingDirectory;
    private readonly bool skipBacklogOnFirstActivation;
    private readonly CodexDesktopChatRouter? router;
    private readonly Action<string, Exception> reportError;
    private readonly Action<CodexConnectionStatus>? statusChanged;
    private readonly SemaphoreSlim turnLock = new(1, 1);
    private (string RowId, string SourceMessageId)? currentTurn;
    private volatile CodexConnectionStatus snapshot =
        new(ConnectionState.Starting, null, "正在启动 Codex 桥接。", "codex_starting", DateTimeOffset.UtcNow);

    /// <summary>
    /// threadClaimStore, when given, keeps the claimed thread instead of bindingStore;
    /// claimInitialEntitledRegistration makes the first activation skip the inbox backlog.
    /// </summary>
    public CodexBridgeService(
        ICodexConnection connection,
        CodexBindingStore bindingStore,
        InboxRelayStore inboxRelayStore,
        OutboundDeliveryStore outboundDeliveryStore,
        IClawBotPushService pushService,
        string workingDirectory,
        CodexBindingStore? threadClaimStore = null,
        bool claimInitialEntitledRegistration = false,
        CodexDesktopChatRouter? desktopTargetRouter = null,
        Action<string, Exception>? operationErrorReporter = null,
        Action<CodexConnectionStatus>? statusChanged = null)
    {
        this.connection = connection;
        this.bindingStore = threadClaimStore ?? bindingStore;
        this.inboxRelayStore = inboxRelayStore;
        this.outboundDeliveryStore = outboundDeliveryStore;
        this.pushService = pushService;
        this.workingDirectory = workingDirectory;
        skipBacklogOnFirstActivation = claimInitialEntitledRegistration;
        router = desktopTargetRouter;
        reportError = operationErrorReporter ?? ((_, _) => { });
        this.statusChanged = statusChanged;
    }

    public CodexConnectionStatus Snapshot => snapshot;

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var skipBacklog = skipBacklogOnFirstActivation;
        var attempt = 0;
        try
        {
            await inboxRelayStore.RecoverInterruptedAsync(cancellationToken);
            while (!cancellationToken.IsCancellationRequested)
            {
                SetStatus(snapshot with
                {
                    State = ConnectionState.Starting,
                    Detail = "正在连接 Codex。",
                    ReasonCode = "codex_starting",
                    StateChangedAt = DateTimeOffset.UtcNow,
                    RetryAttempt = attempt,
                    NextRetryAt = null
                });
                try
                {
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        timeout.CancelAfter(ConnectTimeout);
                        await connection.ConnectAsync(timeout.Token);
                    }

                    var online = await connection.GetStatusAsync(cancellationToken);
                    await bindingStore.SaveAsync(online.ThreadId, null, workingDirectory, "online", cancellationToken);
                    if (skipBacklog)
                    {
                        await inboxRelayStore.SkipExistingReceivedAsync(cancellationToken);
                        skipBacklog = false;
                    }

                    attempt = 0;
                    SetStatus(online);
                    await RelayAsync(online.ThreadId, cancellationToken);
                }
                catch (Exception exception)
                {
                    // At shutdown whatever was under way just stops.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        reportError("bridge.connect", exception);
                    }
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                attempt++;
                var delay = TimeSpan.FromSeconds(Math.Min(Math.Pow(2, attempt - 1), MaximumRetryDelay.TotalSeconds));
                var now = DateTimeOffset.UtcNow;
                SetStatus(snapshot with
                {
                    State = attempt >= AttemptsBeforeAttention ? ConnectionState.NeedsAttention : ConnectionState.Recovering,
                    Detail = "Codex 连接中断，正在重试。",
                    ReasonCode = attempt >= AttemptsBeforeAttention ? "codex_unavailable" : "codex_reconnecting",
                    StateChangedAt = now,
                    RetryAttempt = attempt,
                    NextRetryAt = now + delay
                });
                await Task.Delay(delay, cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            await connection.DisconnectAsync(CancellationToken.None);
            SetStatus(snapshot with
            {
                State = ConnectionState.Stopped,
                Detail = "Codex 桥接已停止。",
                ReasonCode = "codex_stopped",
                StateChangedAt = DateTimeOffset.UtcNow
            });
        }
    }

    /// <summary>
    /// Claims inbox texts and reads turn ends until the app-server's output ends.
    /// </summary>
    private async Task RelayAsync(string? threadId, CancellationToken cancellationToken)
    {
        using var relay = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var reader = Task.Run(
            async () =>
            {
                try
                {
                    await foreach (var output in connection.ReadOutputAsync(relay.Token))
                    {
                        await OnTurnEndedAsync(output, relay.Token);
                    }
                }
                finally
                {
                    relay.Cancel();
                }
            },
            CancellationToken.None);

        var nextReplyRetry = DateTimeOffset.MinValue;
        try
        {
            while (!relay.IsCancellationRequested)
            {
                if (DateTimeOffset.UtcNow >= nextReplyRetry)
                {
                    nextReplyRetry = DateTimeOffset.UtcNow + ReplyRetryInterval;
                    await RetryUnsentRepliesAsync(
                        outboundDeliveryStore,
                        pushService,
                        inboxRelayStore.IsRelayedBySourceMessageIdAsync,
                        inboxRelayStore.MarkRelayedBySourceMessageIdAsync,
                        reportError,
                        "bridge.reply_retry",
                        relay.Token);
                }

                var message = await inboxRelayStore.ClaimNextAsync(relay.Token);
                if (message is null)
                {
                    await Task.Delay(IdleDelay, relay.Token);
                    continue;
                }

                try
                {
                    if (!await HandleAsync(message, threadId, relay.Token))
                    {
                        break;
                    }
                }
                catch (Exception exception) when (!relay.IsCancellationRequested)
                {
                    reportError("bridge.relay", exception);
                    await inboxRelayStore.MarkFailedAsync(message.RowId, "RELAY_FAILED", CancellationToken.None);
                }
            }
        }
        catch (OperationCanceledException) when (relay.IsCancellationRequested)
        {
        }
        finally
        {
            relay.Cancel();
            try
            {
                await reader;
            }
            catch (OperationCanceledException)
            {
            }

            // The app-server went away mid-turn: settle the claimed row by what reached WeChat.
            if (currentTurn is { } interrupted)
            {
                currentTurn = null;
                await inboxRelayStore.RecoverClaimAsync(interrupted.RowId, CancellationToken.None);
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        throw new IOException("The Codex app-server connection ended.");
    }

    /// <summary>
    /// Routes, forwards or defers one claimed text; false when the app-server is not connected.
    /// </summary>
    private async Task<bool> HandleAsync(InboxRelayMessage message, string? threadId, CancellationToken cancellationToken)
    {
        if (router is not null)
        {
            string? answer = null;
            try
            {
                answer = await router.TryHandleAsync(message, threadId, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Without the router the text is still an ordinary message for the thread.
                reportError("bridge.route", exception);
            }

            if (answer is not null)
            {
                await ReplyAsync(message.RowId, message.SourceMessageId, answer, cancellationToken);
                return true;
            }
        }

        await turnLock.WaitAsync(cancellationToken);
        try
        {
            if (currentTurn is not null)
            {
                await inboxRelayStore.DeferAsync(message.RowId, "CODEX_TURN_ACTIVE", cancellationToken);
                return true;
            }

            currentTurn = (message.RowId, message.SourceMessageId);
            var result = await connection.ForwardUserTextAsync(
                new CodexUserText(message.SourceMessageId, message.Text, message.ReceivedAt),
                cancellationToken);
            if (result.Accepted)
            {
                await inboxRelayStore.MarkAwaitingReplyAsync(message.RowId, cancellationToken);
                return true;
            }

            currentTurn = null;
            switch (result.State)
            {
                case "busy":
                    await inboxRelayStore.DeferAsync(message.RowId, "CODEX_TURN_ACTIVE", cancellationToken);
                    break;
                case "offline":
                    await inboxRelayStore.ReleaseAsync(message.RowId, result.ErrorCode ?? "CODEX_OFFLINE", cancellationToken);
                    return false;
                default:
                    await inboxRelayStore.MarkFailedAsync(message.RowId, result.ErrorCode ?? "CODEX_FORWARD_FAILED", cancellationToken);
                    break;
            }

            return true;
        }
        finally
        {
            turnLock.Release();
        }
    }

    private async Task OnTurnEndedAsync(CodexOutputEvent output, CancellationToken cancellationToken)
    {
        await turnLock.WaitAsync(cancellationToken);
        try
        {
            if (currentTurn is not { } turn || turn.SourceMessageId != output.SourceMessageId)
            {
                return;
            }

            currentTurn = null;
            if (output.EventType != "turn_completed")
            {
                await inboxRelayStore.MarkFailedAsync(turn.RowId, "CODEX_TURN_FAILED", cancellationToken);
            }
            else if (await inboxRelayStore.IsRelayedBySourceMessageIdAsync(turn.SourceMessageId, cancellationToken))
            {
                // The thread already answered through push_to_zalvazo.
            }
            else if (string.IsNullOrWhiteSpace(output.Text))
            {
                await inboxRelayStore.MarkFailedAsync(turn.RowId, "CODEX_EMPTY_REPLY", cancellationToken);
            }
            else
            {
                await ReplyAsync(turn.RowId, turn.SourceMessageId, output.Text, cancellationToken);
            }

            await inboxRelayStore.ReleaseDeferredAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            reportError("bridge.reply", exception);
        }
        finally
        {
            turnLock.Release();
        }
    }

    /// <summary>
    /// Sends a Codex reply for the source message; a send that may still succeed later stays
    /// awaiting its retry, any other failure marks the message failed.
    /// </summary>
    private async Task ReplyAsync(string rowId, string sourceMessageId, string text, CancellationToken cancellationToken)
    {
        var deliveryId = Program.StableDeliveryId(sourceMessageId);
        var result = await pushService.SendCodexReplyAsync(deliveryId, sourceMessageId, text, cancellationToken);
        if (result.Accepted)
        {
            await inboxRelayStore.MarkRelayedAsync(rowId, cancellationToken);
        }
        else if (await outboundDeliveryStore.IsUnsentCodexReplyAsync(deliveryId, cancellationToken))
        {
            await inboxRelayStore.MarkAwaitingReplyAsync(rowId, cancellationToken);
        }
        else
        {
            await inboxRelayStore.MarkFailedAsync(rowId, result.ErrorCode ?? "CLAWBOT_SEND_FAILED", cancellationToken);
        }
    }

    /// <summary>
    /// Resends Codex replies left pending or failed (for example across a restart), except those
    /// whose source message isAnswered already; markSent gets the source message of each one sent.
    /// </summary>
    internal static async Task RetryUnsentRepliesAsync(
        OutboundDeliveryStore outboundDeliveryStore,
        IClawBotPushService pushService,
        Func<string, CancellationToken, Task<bool>> isAnswered,
        Func<string, CancellationToken, Task> markSent,
        Action<string, Exception> reportError,
        string operation,
        CancellationToken cancellationToken)
    {
        try
        {
            foreach (var reply in await outboundDeliveryStore.ListUnsentCodexRepliesAsync(cancellationToken))
            {
                if (await isAnswered(reply.SourceMessageId, cancellationToken))
                {
                    continue;
                }

                var result = await pushService.SendCodexReplyAsync(reply.DeliveryId, reply.SourceMessageId, reply.Text, cancellationToken);
                if (result.Accepted)
                {
                    await markSent(reply.SourceMessageId, cancellationToken);
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            reportError(operation, exception);
        }
    }

    private void SetStatus(CodexConnectionStatus status)
    {
        snapshot = status;
        statusChanged?.Invoke(status);
    }
}
