namespace WechatGateway.Codex;

/// <summary>
/// A JSON-RPC error answer from the app-server.
/// </summary>
internal sealed class CodexAppServerException(string method, int code, string message)
    : Exception($"{method} failed ({code}): {message}");
