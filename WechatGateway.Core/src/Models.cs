/*
 * Immutable record types that carry a QR binding result, a registered local token, a binding
 * session snapshot and connection status; being records, they compare by value.
 */
namespace WechatGateway.Core;

public sealed record QrBindingStatus(
    QrBindingState State,
    string? BotToken = null,
    string? BotId = null,
    string? UserId = null,
    string? BaseUrl = null,
    string? RedirectHost = null,
    string? Detail = null);

public sealed record LocalBotToken(string Token, DateTimeOffset RegisteredAt);

public sealed record ClawBotBindingView(
    string SessionId,
    ClawBotBindingStage Stage,
    string? QrContent,
    string? Detail,
    DateTimeOffset UpdatedAt,
    bool IsTerminal = false);

/// <summary>
/// With no retry pending, only a reason code, detail and change time are needed, since retry
/// attempts default to zero and the times to null.
/// </summary>
public sealed record ConnectionStatusInfo(
    string ReasonCode,
    string? Detail,
    DateTimeOffset StateChangedAt,
    DateTimeOffset? LastOnlineAt = null,
    int RetryAttempt = 0,
    DateTimeOffset? NextRetryAt = null);
