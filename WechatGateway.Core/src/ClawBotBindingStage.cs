/*
 * Lists the stages a bot binding flow can report, from idle to outcome.
 */
namespace WechatGateway.Core;

public enum ClawBotBindingStage
{
    Idle,
    Starting,
    WaitingForScan,
    Scanned,
    NeedsVerificationCode,
    RefreshingQr,
    Connected,
    AlreadyConnected,
    Expired,
    VerificationBlocked,
    Failed
}
