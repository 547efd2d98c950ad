/*
 * Immutable value record holding one received text message, with its raw sender id, context token
 * and arrival time.
 */
namespace WechatGateway.Core;

public sealed record ClawBotInboundMessage(
    string SourceMessageId,
    string RawSenderId,
    string Text,
    string ContextToken,
    DateTimeOffset ReceivedAt);
