namespace WechatGateway.Storage;

/// <summary>
/// RecoveredUnexpectedExit is true when an earlier run never recorded its exit; PreviousStartedAt
/// is that run's start.
/// </summary>
public sealed record GatewayRunStartResult(
    string RunId,
    bool RecoveredUnexpectedExit,
    DateTimeOffset? PreviousStartedAt);
