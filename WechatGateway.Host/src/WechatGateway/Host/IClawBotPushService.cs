/*
 * Contract for sending text through ClawBot, either as a plain message or as a Codex reply tied to
 * its source message.
 */
namespace WechatGateway.Host;

public interface IClawBotPushService
{
    Task<WechatGateway.Core.ClawBotSendResult> SendAsync(
        string requestId,
        string text,
        CancellationToken cancellationToken);

    Task<WechatGateway.Core.ClawBotSendResult> SendCodexReplyAsync(
        string requestId,
        string sourceMessageId,
        string text,
        CancellationToken cancellationToken);
}
