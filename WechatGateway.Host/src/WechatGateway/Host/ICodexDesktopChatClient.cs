/*
 * Contract for working with Codex desktop threads on behalf of a calling thread: listing threads,
 * sending a prompt to one, or retitling it, each with an optional cancellation token.
 */
namespace WechatGateway.Host;

public interface ICodexDesktopChatClient
{
    Task<IReadOnlyList<CodexDesktopThread>> ListThreadsAsync(
        string callerThreadId,
        CancellationToken cancellationToken = default);

    Task<CodexDesktopSendResult> SendMessageAsync(
        string callerThreadId,
        CodexDesktopThread target,
        string prompt,
        CancellationToken cancellationToken = default);

    Task<CodexDesktopTitleResult> SetTitleAsync(
        string callerThreadId,
        CodexDesktopThread target,
        string title,
        CancellationToken cancellationToken = default);
}
