/*
 * Immutable value record describing one text message to send, addressed by message id, raw
 * recipient id and context token.
 */
namespace WechatGateway.Core;

public sealed record ClawBotOutboundMessage(
    string MessageId,
    string RawRecipientId,
    string Text,
    string ContextToken);
