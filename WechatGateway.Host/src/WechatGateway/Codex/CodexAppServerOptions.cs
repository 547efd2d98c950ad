namespace WechatGateway.Codex;

/// <summary>
/// How to start and attach to `codex app-server`. With ResumeExisting the InitialThreadId is
/// resumed; otherwise a new thread is started in WorkingDirectory and named ThreadName.
/// </summary>
public sealed record CodexAppServerOptions(
    string Executable,
    string WorkingDirectory,
    string? InitialThreadId,
    string? Model,
    string ClientVersion,
    string? ProxyUrl,
    bool ResumeExisting,
    string ThreadName,
    string? ReasoningEffort,
    string? ApprovalsReviewer);
