/*
 * Holds a Host start attempt's outcome: whether the Host answers, plus localized detail text.
 */
namespace WechatGateway.App;

/// <summary>
/// Detail falls back to the resource key when no translation is found.
/// </summary>
internal sealed record GatewayHostStartResult(bool IsRunning, string Detail);
