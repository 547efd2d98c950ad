/*
 * Binding starts with a call that builds a session from local tokens. That session is then passed
 * back, with an optional verification code, to read the status. The client also sends start and
 * stop notices for an endpoint and token.
 */
namespace WechatGateway.Core;

public interface IClawBotBinding
{
    Task<QrBindingSession> BeginBindingAsync(
        IReadOnlyCollection<LocalBotToken> localTokens,
        CancellationToken cancellationToken);

    Task<QrBindingStatus> GetBindingStatusAsync(
        QrBindingSession session,
        string? verificationCode,
        CancellationToken cancellationToken);
}

public interface IClawBotBindingClient : IClawBotBinding
{
    Task NotifyStartAsync(
        string baseUrl,
        string botToken,
        CancellationToken cancellationToken);

    Task NotifyStopAsync(
        string baseUrl,
        string botToken,
        CancellationToken cancellationToken);
}
