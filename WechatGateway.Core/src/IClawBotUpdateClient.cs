/*
 * Polls one batch of updates from an endpoint, starting at a cursor.
 */
namespace WechatGateway.Core;

public interface IClawBotUpdateClient
{
    Task<ClawBotUpdateBatch> PollUpdatesAsync(
        string baseUrl,
        string botToken,
        string cursor,
        CancellationToken cancellationToken);
}
