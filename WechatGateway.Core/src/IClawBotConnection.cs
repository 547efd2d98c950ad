/*
 * Defines the bot-side connection: start and stop it, read inbound messages as a stream, send text
 * and check health.
 */
namespace WechatGateway.Core;

public interface IClawBotConnection
{
    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);

    IAsyncEnumerable<ClawBotInboundMessage> ReadMessagesAsync(CancellationToken cancellationToken);

    Task<ClawBotSendResult> SendTextAsync(
        ClawBotOutboundMessage message,
        CancellationToken cancellationToken);

    Task<ClawBotHealthResult> CheckHealthAsync(CancellationToken cancellationToken);
}
