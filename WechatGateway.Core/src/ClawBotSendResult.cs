/*
 * Immutable outcome of a send attempt: an acceptance flag, a state string, and an optional error
 * code and message.
 */
namespace WechatGateway.Core;

public sealed record ClawBotSendResult(
    bool Accepted,
    string State,
    string? ErrorCode = null,
    string? ErrorMessage = null);
