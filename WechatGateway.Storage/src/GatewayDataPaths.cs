namespace WechatGateway.Storage;

/// <summary>
/// Where the gateway keeps its files: one folder under the user's local application data.
/// </summary>
public sealed record GatewayDataPaths(string RootDirectory)
{
    public string SettingsPath => Path.Combine(RootDirectory, "settings.json");

    public string DatabasePath => Path.Combine(RootDirectory, "gateway.db");

    public string LogDirectory => Path.Combine(RootDirectory, "logs");

    public static GatewayDataPaths ForCurrentUser() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "WechatGateway"));

    public void EnsureDirectories()
    {
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(LogDirectory);
    }
}
