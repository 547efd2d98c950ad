namespace WechatGateway.Codex;

/// <summary>
/// Outcome of an adapter's final reply. State: "completed", "reply_queued" (the Host keeps
/// retrying the send), "failed", or "not_expected" when no submitted message awaits a reply.
/// </summary>
public sealed record CodexDesktopAdapterReplyResult(
    bool Accepted,
    string State,
    string? DeliveryId = null,
    string? Detail = null);
