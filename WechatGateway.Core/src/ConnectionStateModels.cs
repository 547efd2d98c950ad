/*
 * Immutable records describing model choices and a connection snapshot: reasoning-effort options
 * nest inside model options, and model options nest inside the status.
 */
namespace WechatGateway.Core;

public sealed record CodexReasoningEffortOption(
    string Value,
    string? Description = null);

public sealed record CodexModelOption(
    string Model,
    string DisplayName,
    bool IsDefault,
    string? DefaultReasoningEffort = null,
    IReadOnlyList<CodexReasoningEffortOption>? SupportedReasoningEfforts = null);

/// <summary>
/// Only State is required; the other members default to null, to zero retry attempts, or to the
/// reason code "unknown".
/// </summary>
public sealed record CodexConnectionStatus(
    ConnectionState State,
    string? ThreadId = null,
    string? Detail = null,
    string ReasonCode = "unknown",
    DateTimeOffset? StateChangedAt = null,
    DateTimeOffset? LastOnlineAt = null,
    int RetryAttempt = 0,
    DateTimeOffset? NextRetryAt = null,
    string? ActiveModel = null,
    string? ActiveReasoningEffort = null,
    IReadOnlyList<CodexModelOption>? AvailableModels = null);
