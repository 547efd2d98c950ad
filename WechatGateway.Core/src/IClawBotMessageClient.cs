/*
 * Sends one text message to a raw recipient id, and the context token may be null.
 */
namespace WechatGateway.Core;

public interface IClawBotMessageClient
{
    Task SendTextMessageAsync(
        string baseUrl,
        string botToken,
        string rawRecipientId,
        string text,
        string clientId,
        string? contextToken,
        CancellationToken cancellationToken);
}
