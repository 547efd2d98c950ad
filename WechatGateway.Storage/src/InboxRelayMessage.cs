/*
 * Carries one inbox row for relaying: its ids, sender hash, text and receipt time.
 */
namespace WechatGateway.Storage;

public sealed record InboxRelayMessage(
    string RowId,
    string SourceMessageId,
    string SenderIdHash,
    string Text,
    DateTimeOffset ReceivedAt);
