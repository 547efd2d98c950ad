namespace WechatGateway.Codex;

public static class CodexExecutableLocator
{
    /// <summary>
    /// WECHAT_GATEWAY_CODEX_PATH when it names an existing file, else the first codex executable on
    /// PATH; null when there is none.
    /// </summary>
    public static string? Find()
    {
        var configured = Environment.GetEnvironmentVariable("WECHAT_GATEWAY_CODEX_PATH");
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
        {
            return Path.GetFullPath(configured);
        }

        var names = OperatingSystem.IsWindows() ? new[] { "codex.cmd", "codex.exe" } : new[] { "codex" };
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(directory => names.Select(name => Path.Combine(directory, name)))
            .FirstOrDefault(File.Exists);
    }
}
