using WechatGateway.Core;
using WechatGateway.Storage;

namespace WechatGateway.ClawBot;

/// <summary>
/// Long-polls iLink for the bound bot's messages and saves each batch (context tokens, cursor and,
/// while the paid two-way relay is active, message bodies). Without a readable credential, or after
/// the bot session expired, it waits for a binding to store a new one.
/// </summary>
public sealed class ClawBotReceiverService
{
    private static readonly TimeSpan CredentialRecheckInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MaximumRetryDelay = TimeSpan.FromSeconds(60);

    private readonly IClawBotUpdateClient updateClient;
    private readonly IClawBotBindingClient bindingClient;
    private readonly BotCredentialStore credentialStore;
    private readonly InboundBatchStore inboundBatchStore;
    private readonly ReceiverStateStore receiverStateStore;
    private readonly Action<string, Exception> errorReporter;
    private readonly bool usesProxy;
    private readonly Action<ClawBotReceiverStatus> statusChanged;
    private readonly Func<bool> hasBidirectionalAccess;
    private readonly object gate = new();
    private ClawBotReceiverStatus snapshot;

    /// <summary>
    /// Message bodies are kept only while hasBidirectionalAccess answers true; otherwise a batch
    /// is saved with blank texts, which moves context tokens and the cursor only.
    /// </summary>
    public ClawBotReceiverService(
        IClawBotUpdateClient updateClient,
        IClawBotBindingClient bindingClient,
        BotCredentialStore credentialStore,
        InboundBatchStore inboundBatchStore,
        ReceiverStateStore receiverStateStore,
        Action<string, Exception> errorReporter,
        bool hasStoredCredential,
        bool usesProxy,
        Action<ClawBotReceiverStatus> statusChanged,
        Func<bool> hasBidirectionalAccess)
    {
        this.updateClient = updateClient;
        this.bindingClient = bindingClient;
        this.credentialStore = credentialStore;
        this.inboundBatchStore = inboundBatchStore;
        this.receiverStateStore = receiverStateStore;
        this.errorReporter = errorReporter;
        this.usesProxy = usesProxy;
        this.statusChanged = statusChanged;
        this.hasBidirectionalAccess = hasBidirectionalAccess;
        snapshot = hasStoredCredential
            ? new ClawBotReceiverStatus(ConnectionState.Starting, "clawbot_starting", "正在连接微信。", DateTimeOffset.UtcNow, null, 0, null, true)
            : new ClawBotReceiverStatus(ConnectionState.Stopped, "clawbot_not_bound", "尚未绑定微信。", DateTimeOffset.UtcNow, null, 0, null, false);
    }

    public ClawBotReceiverStatus Snapshot
    {
        get { lock (gate) return snapshot; }
    }

    /// <summary>
    /// Runs until the token is cancelled and then returns normally.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var read = await credentialStore.ReadActiveAsync(cancellationToken);
                    if (read.Credential is { } credential)
                    {
                        await ReceiveAsync(credential, cancellationToken);
                        continue;
                    }

                    if (read.IsUnreadable)
                    {
                        SetStatus(ConnectionState.NeedsAttention, "clawbot_credential_unreadable",
                            "已保存的微信连接无法由当前用户读取，请重新扫码绑定。", false);
                    }
                    else
                    {
                        SetStatus(ConnectionState.Stopped, "clawbot_not_bound", "尚未绑定微信。", false);
                    }

                    await Task.Delay(CredentialRecheckInterval, cancellationToken);
                }
                catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                {
                    errorReporter("receiver.credential", exception);
                    await RetryLaterAsync(1, "clawbot_receiver_failed", "读取微信连接失败，稍后重试。", false, cancellationToken);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }

        SetStatus(ConnectionState.Stopped, "clawbot_stopped", "网关已停止接收微信消息。", Snapshot.HasCredential);
    }

    /// <summary>
    /// Polls one credential until it is replaced by another binding, its session expires (then
    /// waits for a new credential) or the token is cancelled.
    /// </summary>
    private async Task ReceiveAsync(StoredBotCredential credential, CancellationToken cancellationToken)
    {
        SetStatus(ConnectionState.Starting, "clawbot_starting", "正在连接微信。", true);
        try
        {
            await bindingClient.NotifyStartAsync(credential.BaseUrl, credential.BotToken, cancellationToken);
            // The bot session accepted the token; the first long poll may take half a minute.
            SetStatus(ConnectionState.Online, "clawbot_online", "微信消息接收正常。", true);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            errorReporter("notifystart", exception);
        }

        var sessionExpired = false;
        var failures = 0;
        try
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    if (await IsReplacedAsync(credential, cancellationToken))
                    {
                        return;
                    }

                    var cursor = await receiverStateStore.GetCursorAsync(credential.Id, cancellationToken);
                    using var poll = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    var polling = updateClient.PollUpdatesAsync(credential.BaseUrl, credential.BotToken, cursor, poll.Token);
                    // A new binding ends the long poll of the old credential instead of waiting it out.
                    while (await Task.WhenAny(polling, Task.Delay(CredentialRecheckInterval, cancellationToken)) != polling)
                    {
                        if (await IsReplacedAsync(credential, cancellationToken))
                        {
                            await poll.CancelAsync();
                            await polling.ContinueWith(_ => { }, CancellationToken.None);
                            return;
                        }
                    }

                    var batch = await polling;
                    if (!hasBidirectionalAccess())
                    {
                        batch = batch with { Messages = [.. batch.Messages.Select(message => message with { Text = string.Empty })] };
                    }

                    await inboundBatchStore.SaveAsync(credential.Id, batch, cancellationToken);
                    failures = 0;
                    SetStatus(ConnectionState.Online, "clawbot_online", "微信消息接收正常。", true);
                }
                catch (IlinkApiException exception) when (exception.IsSessionExpired)
                {
                    errorReporter("getupdates", exception);
                    sessionExpired = true;
                    SetStatus(ConnectionState.NeedsAttention, "clawbot_session_expired", "微信连接已失效，请重新扫码绑定。", false);
                    while (!await IsReplacedAsync(credential, cancellationToken))
                    {
                        await Task.Delay(CredentialRecheckInterval, cancellationToken);
                    }

                    return;
                }
                catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                {
                    errorReporter("getupdates", exception);
                    var (reason, detail) = exception switch
                    {
                        HttpRequestException when usesProxy => ("clawbot_proxy_unreachable", "无法通过代理连接微信服务，正在重试。"),
                        HttpRequestException => ("clawbot_unreachable", "无法连接微信服务，正在重试。"),
                        IlinkApiException => ("clawbot_api_error", "微信服务返回错误，正在重试。"),
                        _ => ("clawbot_poll_failed", "接收微信消息失败，正在重试。")
                    };
                    await RetryLaterAsync(++failures, reason, detail, true, cancellationToken);
                }
            }
        }
        finally
        {
            if (!sessionExpired)
            {
                // The run's token may already be cancelled; the goodbye gets a few seconds of its own.
                using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                try
                {
                    await bindingClient.NotifyStopAsync(credential.BaseUrl, credential.BotToken, stop.Token);
                }
                catch (Exception exception)
                {
                    errorReporter("notifystop", exception);
                }
            }
        }
    }

    private async Task<bool> IsReplacedAsync(StoredBotCredential credential, CancellationToken cancellationToken) =>
        (await credentialStore.GetActiveAsync(cancellationToken))?.Id != credential.Id;

    /// <summary>
    /// Recovering for a delay that doubles with each attempt up to a minute.
    /// </summary>
    private async Task RetryLaterAsync(int attempt, string reasonCode, string detail, bool hasCredential, CancellationToken cancellationToken)
    {
        var delay = TimeSpan.FromTicks(Math.Min(
            FirstRetryDelay.Ticks << Math.Min(attempt - 1, 16),
            MaximumRetryDelay.Ticks));
        SetStatus(ConnectionState.Recovering, reasonCode, detail, hasCredential, attempt, DateTimeOffset.UtcNow + delay);
        await Task.Delay(delay, cancellationToken);
    }

    /// <summary>
    /// Online refreshes LastOnlineAt; statusChanged hears only real changes.
    /// </summary>
    private void SetStatus(
        ConnectionState state,
        string reasonCode,
        string detail,
        bool hasCredential,
        int retryAttempt = 0,
        DateTimeOffset? nextRetryAt = null)
    {
        ClawBotReceiverStatus changed;
        lock (gate)
        {
            var now = DateTimeOffset.UtcNow;
            var lastOnlineAt = state == ConnectionState.Online ? now : snapshot.LastOnlineAt;
            if (snapshot.State == state && snapshot.ReasonCode == reasonCode &&
                snapshot.RetryAttempt == retryAttempt && snapshot.HasCredential == hasCredential)
            {
                snapshot = snapshot with { LastOnlineAt = lastOnlineAt };
                return;
            }

            changed = snapshot = new ClawBotReceiverStatus(
                state, reasonCode, detail, now, lastOnlineAt, retryAttempt, nextRetryAt, hasCredential);
        }

        statusChanged(changed);
    }
}
