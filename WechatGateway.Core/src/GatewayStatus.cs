/*
 * Immutable snapshot of the gateway: connection states for host, ClawBot and Codex, binding and
 * outbound flags, observation time and version.
 */
namespace WechatGateway.Core;

/// <summary>
/// All parameters after Version default to null, so callers may leave out the per-connection
/// details and Codex model data.
/// </summary>
public sealed record GatewayStatus(
    ConnectionState Host,
    ConnectionState ClawBot,
    ConnectionState Codex,
    bool IsBound,
    bool OutboundAvailable,
    DateTimeOffset ObservedAt,
    string Version,
    ConnectionStatusInfo? ClawBotInfo = null,
    ConnectionStatusInfo? CodexInfo = null,
    string? CodexThreadId = null,
    ConnectionStatusInfo? HostInfo = null,
    string? CodexModel = null,
    string? CodexReasoningEffort = null,
    IReadOnlyList<CodexModelOption>? CodexModels = null);
