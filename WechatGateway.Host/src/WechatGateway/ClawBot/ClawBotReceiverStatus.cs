using WechatGateway.Core;

namespace WechatGateway.ClawBot;

/// <summary>
/// The receiver's state for the status pipes. HasCredential is true while a readable, live bot
/// credential is being polled; RetryAttempt and NextRetryAt describe the pending retry after
/// failed polls.
/// </summary>
public sealed record ClawBotReceiverStatus(
    ConnectionState State,
    string ReasonCode,
    string? Detail,
    DateTimeOffset? StateChangedAt,
    DateTimeOffset? LastOnlineAt,
    int RetryAttempt,
    DateTimeOffset? NextRetryAt,
    bool HasCredential);
