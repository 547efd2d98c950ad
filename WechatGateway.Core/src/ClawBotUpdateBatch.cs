/*
 * Pairs a cursor string with the list of inbound messages that arrived alongside it.
 */
namespace WechatGateway.Core;

public sealed record ClawBotUpdateBatch(
    string Cursor,
    IReadOnlyList<ClawBotInboundMessage> Messages);
