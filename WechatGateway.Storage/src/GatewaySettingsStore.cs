/*
 * Persists user settings as an indented JSON file at a fixed path, using web naming defaults such
 * as camelCase property names. Reading never fails on a missing, unreadable or malformed file; it
 * falls back to a record with all defaults. Saving writes a sibling temporary file and then moves
 * it over the target, so the target is replaced in one step.
 */
using System;
using System.Text.Json;
namespace WechatGateway.Storage;

/// <summary>
/// These defaults are used when the file is absent or unreadable, and for any parameter missing
/// from the JSON.
/// </summary>
public sealed record GatewayUserSettings(
    string ProxyMode = "none",
    string? CodexProxyUrl = null,
    string? Workbench = null,
    string? Model = null,
    string? ReasoningEffort = null,
    string UiLanguage = "zh-CN");

public sealed class GatewaySettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string settingsPath;

    public GatewaySettingsStore(string settingsPath)
    {
        this.settingsPath = settingsPath;
    }

    public async Task<GatewayUserSettings> ReadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(settingsPath))
        {
            return new GatewayUserSettings();
        }

        try
        {
            await using var stream = File.OpenRead(settingsPath);
            return await JsonSerializer.DeserializeAsync<GatewayUserSettings>(
                stream, JsonOptions, cancellationToken) ?? new GatewayUserSettings();
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new GatewayUserSettings();
        }
    }

    public async Task SaveAsync(
        GatewayUserSettings settings,
        CancellationToken cancellationToken = default)
    {
        string? directory = Path.GetDirectoryName(settingsPath);
        // A bare file name yields an empty directory. That case is rejected rather than written
        // into the current directory.
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("Settings directory is unavailable.");
        }

        Directory.CreateDirectory(directory);
        string temporaryPath = settingsPath + ".tmp";
        try
        {
            await using (var stream = new FileStream(
                temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, settings, JsonOptions, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }

            File.Move(temporaryPath, settingsPath, overwrite: true);
        }
        finally
        {
            // The temporary file is still present here only when serialization, flushing or the
            // move failed. After a successful move it no longer exists.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
