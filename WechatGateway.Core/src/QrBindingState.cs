/*
 * Lists the states a QR binding status check can report.
 */
namespace WechatGateway.Core;

public enum QrBindingState
{
    Waiting,
    Scanned,
    NeedsVerificationCode,
    Confirmed,
    AlreadyBound,
    Expired,
    VerificationBlocked,
    Failed
}
