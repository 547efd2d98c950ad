using System.Globalization;
using System.Windows;
using System.Text.Json;

namespace WechatGateway.App;

/// <summary>Normalizes the display language code and swaps the running App's language dictionary.</summary>
internal static class LocalizationManager
{
    private const string ResourcePrefix = "Localization/Strings.";
    public static string CurrentLanguageCode { get; private set; } = "zh-CN";

    /// <summary>The one rule that normalizes the display language, at startup and when the setting is saved.</summary>
    public static string NormalizeLanguageCode(string? languageCode) => languageCode?.ToLowerInvariant() switch
    {
        "zh-tw" => "zh-TW",
        "en" or "en-us" or "en-gb" => "en",
        _ => "zh-CN"
    };

    /// <summary>Replaces the running resource dictionary and the default culture. Call it from the UI thread only.</summary>
    public static void Apply(string languageCode)
    {
        // Unknown, null or empty codes normalize to zh-CN, so Apply always loads one of three
        // dictionaries.
        var normalized = NormalizeLanguageCode(languageCode);
        var resources = Application.Current.Resources;
        // Only the first merged dictionary whose Source contains the prefix is treated as the
        // language dictionary.
        var existing = resources.MergedDictionaries.FirstOrDefault(dictionary =>
            dictionary.Source?.OriginalString.Contains(ResourcePrefix, StringComparison.Ordinal) == true);
        var targetSource = new Uri($"{ResourcePrefix}{normalized}.xaml", UriKind.Relative);
        if (existing is null)
        {
            resources.MergedDictionaries.Add(new ResourceDictionary { Source = targetSource });
        }
        else if (!string.Equals(existing.Source?.OriginalString, targetSource.OriginalString, StringComparison.Ordinal))
        {
            // Replacing at the same index keeps the dictionary's lookup precedence relative to
            // other merged dictionaries.
            var index = resources.MergedDictionaries.IndexOf(existing);
            resources.MergedDictionaries[index] = new ResourceDictionary { Source = targetSource };
        }

        CurrentLanguageCode = normalized;
        // "en" is mapped to en-US for the culture, since the dictionary key stays "en".
        var culture = CultureInfo.GetCultureInfo(normalized == "en" ? "en-US" : normalized);
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }

    /// <summary>
    /// Falls back to the key itself when no resource is found, so missing translations show the key
    /// rather than failing.
    /// </summary>
    public static string Get(string key) => Application.Current.TryFindResource(key)?.ToString() ?? key;
    public static string Format(string key, params object[] arguments) => string.Format(CultureInfo.CurrentCulture, Get(key), arguments);
}
