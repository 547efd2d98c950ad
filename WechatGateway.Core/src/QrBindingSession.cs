/*
 * Immutable record holding a QR code string with its image and base URLs.
 */
namespace WechatGateway.Core;

public sealed record QrBindingSession(
    string QrCode,
    string ImageUrl,
    string BaseUrl);
