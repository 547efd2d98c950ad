/*
 * Immutable record pairing a connection state with an optional detail text.
 */
namespace WechatGateway.Core;

public sealed record ClawBotHealthResult(
    ConnectionState State,
    string? Detail = null);
