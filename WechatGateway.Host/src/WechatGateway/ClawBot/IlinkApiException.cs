namespace WechatGateway.ClawBot;

/// <summary>
/// An iLink call answered a non-zero ret or errcode. ReturnCode or ErrorCode -14 means the bot
/// session expired and the bot must be bound again.
/// </summary>
public sealed class IlinkApiException(string operation, int returnCode, int? errorCode, string? message)
    : Exception($"iLink {operation} failed: ret={returnCode} errcode={errorCode} {message}".TrimEnd())
{
    public const int SessionExpiredCode = -14;

    public string Operation { get; } = operation;

    public int ReturnCode { get; } = returnCode;

    public int? ErrorCode { get; } = errorCode;

    public bool IsSessionExpired => ReturnCode == SessionExpiredCode || ErrorCode == SessionExpiredCode;
}
