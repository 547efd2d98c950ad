/*
 * Carries four integer counts as one immutable record compared by value.
 */
namespace WechatGateway.Storage;

public sealed record InboxQueueStatus(
    int ReceivedCount,
    int RelayingCount,
    int AwaitingReplyCount,
    int FailedCount);
