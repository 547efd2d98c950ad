using WechatGateway.Core;
using WechatGateway.Storage;

namespace WechatGateway.ClawBot;

/// <summary>
/// Runs one QR binding at a time for the control pipe: binding.start asks iLink for a QR code and
/// polls its status in the background until a terminal stage; a confirmed scan becomes the active
/// credential. A new start replaces the binding in progress.
/// </summary>
public sealed class ClawBotBindingCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Expired QR codes are replaced this many times within one binding before it ends as Expired.
    /// </summary>
    public const int MaximumQrRefreshes = 3;
    private const int MaximumConsecutivePollFailures = 5;
    private static readonly TimeSpan PollFailureDelay = TimeSpan.FromSeconds(2);

    private readonly IClawBotBindingClient client;
    private readonly BotCredentialStore credentialStore;
    private readonly CancellationToken shutdown;
    private readonly object gate = new();
    private ClawBotBindingView view;
    private CancellationTokenSource? bindingCancellation;
    private CancellationTokenSource? pollCancellation;
    private Task bindingTask = Task.CompletedTask;
    private string? verificationCode;

    public ClawBotBindingCoordinator(
        IClawBotBindingClient client,
        BotCredentialStore credentialStore,
        CancellationToken shutdown,
        bool hasStoredCredential,
        bool credentialUnreadable)
    {
        this.client = client;
        this.credentialStore = credentialStore;
        this.shutdown = shutdown;
        var detail = credentialUnreadable
            ? "已保存的微信连接无法由当前用户读取，请重新扫码绑定。"
            : hasStoredCredential ? "微信已绑定。" : "尚未绑定微信，请扫码绑定。";
        view = new ClawBotBindingView(string.Empty, ClawBotBindingStage.Idle, null, detail, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The current binding's view; Idle until the first binding.start.
    /// </summary>
    public ClawBotBindingView Snapshot
    {
        get { lock (gate) return view; }
    }

    /// <summary>
    /// Starts a new binding and answers its first view: WaitingForScan with the QR content, or
    /// Failed when no QR code could be had.
    /// </summary>
    public async Task<ClawBotBindingView> StartAsync(CancellationToken cancellationToken)
    {
        var sessionId = Guid.NewGuid().ToString("N");
        CancellationTokenSource cancellation;
        lock (gate)
        {
            bindingCancellation?.Cancel();
            cancellation = bindingCancellation = CancellationTokenSource.CreateLinkedTokenSource(shutdown);
            verificationCode = null;
            view = new ClawBotBindingView(sessionId, ClawBotBindingStage.Starting, null, "正在获取二维码。", DateTimeOffset.UtcNow);
        }

        QrBindingSession session;
        try
        {
            using var request = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cancellation.Token);
            session = await BeginAsync(request.Token);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !shutdown.IsCancellationRequested)
        {
            return Update(sessionId, ClawBotBindingStage.Failed, null, $"获取二维码失败：{exception.Message}", true) ?? Snapshot;
        }

        var started = Update(sessionId, ClawBotBindingStage.WaitingForScan, session.ImageUrl, "请用微信扫描二维码。", false);
        if (started is null)
        {
            return Snapshot;
        }

        lock (gate)
        {
            bindingTask = Task.Run(() => PollAsync(sessionId, session, cancellation.Token));
        }

        return started;
    }

    /// <summary>
    /// A null or the current session id answers the current view; another id answers a terminal
    /// Failed view for that id.
    /// </summary>
    public ClawBotBindingView GetStatus(string? sessionId)
    {
        lock (gate)
        {
            return sessionId is null || sessionId == view.SessionId
                ? view
                : new ClawBotBindingView(sessionId, ClawBotBindingStage.Failed, null, "该绑定会话已结束，请重新开始绑定。", DateTimeOffset.UtcNow, true);
        }
    }

    /// <summary>
    /// Takes the number shown in WeChat while the binding asks for it; the next status poll sends
    /// it at once. Any other time the view is answered unchanged.
    /// </summary>
    public ClawBotBindingView SubmitVerificationCode(string sessionId, string verificationCode)
    {
        lock (gate)
        {
            if (sessionId != view.SessionId || view.Stage != ClawBotBindingStage.NeedsVerificationCode)
            {
                return GetStatus(sessionId);
            }

            if (string.IsNullOrWhiteSpace(verificationCode))
            {
                return view with { Detail = "请输入微信中显示的验证码。", UpdatedAt = DateTimeOffset.UtcNow };
            }

            this.verificationCode = verificationCode.Trim();
            view = view with { Stage = ClawBotBindingStage.Scanned, Detail = "正在核对验证码。", UpdatedAt = DateTimeOffset.UtcNow };
            // The poll in flight was sent without the code; cut it short so the code goes now.
            pollCancellation?.Cancel();
            return view;
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task task;
        lock (gate)
        {
            bindingCancellation?.Cancel();
            task = bindingTask;
        }

        try
        {
            await task;
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task<QrBindingSession> BeginAsync(CancellationToken cancellationToken)
    {
        var tokens = await credentialStore.LoadRecentTokensAsync(cancellationToken);
        return await client.BeginBindingAsync(tokens, cancellationToken);
    }

    private async Task PollAsync(string sessionId, QrBindingSession session, CancellationToken cancellationToken)
    {
        var refreshes = 0;
        var failures = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            string? code;
            CancellationTokenSource poll;
            lock (gate)
            {
                if (sessionId != view.SessionId) return;
                code = verificationCode;
                verificationCode = null;
                poll = pollCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            }

            QrBindingStatus status;
            try
            {
                status = await client.GetBindingStatusAsync(session, code, poll.Token);
                failures = 0;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Cut short by a submitted code (sent with the next poll), or the code was lost
                // with this poll; either way poll again, keeping an unsent code.
                lock (gate) verificationCode ??= code;
                continue;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception exception)
            {
                if (++failures >= MaximumConsecutivePollFailures)
                {
                    Update(sessionId, ClawBotBindingStage.Failed, null, $"查询绑定状态失败：{exception.Message}", true);
                    return;
                }

                await Task.Delay(PollFailureDelay, cancellationToken);
                continue;
            }
            finally
            {
                lock (gate)
                {
                    if (pollCancellation == poll) pollCancellation = null;
                }

                poll.Dispose();
            }

            switch (status.State)
            {
                case QrBindingState.Waiting:
                    Update(sessionId, ClawBotBindingStage.WaitingForScan, null, "请用微信扫描二维码。", false);
                    break;
                case QrBindingState.Scanned:
                    if (!string.IsNullOrWhiteSpace(status.RedirectHost))
                    {
                        session = session with { BaseUrl = $"https://{status.RedirectHost}" };
                    }

                    Update(sessionId, ClawBotBindingStage.Scanned, null, "已扫码，请在微信中确认。", false);
                    break;
                case QrBindingState.NeedsVerificationCode:
                    Update(sessionId, ClawBotBindingStage.NeedsVerificationCode, null,
                        code is null ? "请输入微信中显示的验证码。" : "验证码不正确，请重新输入。", false);
                    break;
                case QrBindingState.Confirmed:
                    await ConfirmAsync(sessionId, session, status, cancellationToken);
                    return;
                case QrBindingState.AlreadyBound:
                    Update(sessionId, ClawBotBindingStage.AlreadyConnected, null, "此微信已绑定到本机。", true);
                    return;
                case QrBindingState.Expired when refreshes < MaximumQrRefreshes:
                    refreshes++;
                    Update(sessionId, ClawBotBindingStage.RefreshingQr, null, "二维码已过期，正在刷新。", false);
                    try
                    {
                        session = await BeginAsync(cancellationToken);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        Update(sessionId, ClawBotBindingStage.Failed, null, $"刷新二维码失败：{exception.Message}", true);
                        return;
                    }

                    Update(sessionId, ClawBotBindingStage.WaitingForScan, session.ImageUrl, "二维码已刷新，请重新扫描。", false);
                    break;
                case QrBindingState.Expired:
                    Update(sessionId, ClawBotBindingStage.Expired, null, "二维码已过期，请重新开始绑定。", true);
                    return;
                case QrBindingState.VerificationBlocked:
                    Update(sessionId, ClawBotBindingStage.VerificationBlocked, null, "验证码错误次数过多，请稍后重新绑定。", true);
                    return;
                default:
                    Update(sessionId, ClawBotBindingStage.Failed, null, status.Detail ?? "绑定失败，请重新开始。", true);
                    return;
            }
        }
    }

    private async Task ConfirmAsync(
        string sessionId,
        QrBindingSession session,
        QrBindingStatus status,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(status.BotId) || string.IsNullOrWhiteSpace(status.BotToken) ||
            string.IsNullOrWhiteSpace(status.UserId))
        {
            Update(sessionId, ClawBotBindingStage.Failed, null, "微信确认结果缺少机器人凭据。", true);
            return;
        }

        try
        {
            await credentialStore.ReplaceActiveAsync(
                status.BotId, status.BotToken, status.BaseUrl ?? session.BaseUrl, status.UserId, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Update(sessionId, ClawBotBindingStage.Failed, null, $"保存微信连接失败：{exception.Message}", true);
            return;
        }

        Update(sessionId, ClawBotBindingStage.Connected, null, "微信已绑定。", true);
    }

    /// <summary>
    /// Changes the view of the given binding only while it is still the current one; answers the
    /// new view, or null for a binding that was replaced. A null qrContent keeps the shown QR.
    /// </summary>
    private ClawBotBindingView? Update(string sessionId, ClawBotBindingStage stage, string? qrContent, string detail, bool terminal)
    {
        lock (gate)
        {
            if (sessionId != view.SessionId) return null;
            view = new ClawBotBindingView(sessionId, stage, terminal ? null : qrContent ?? view.QrContent, detail, DateTimeOffset.UtcNow, terminal);
            return view;
        }
    }
}
