using System.Globalization;
using System.Text.Json;

namespace SymbolTracker.Localization;

/// <summary>
/// Holds the UI language chosen at startup and looks texts up in StringTables. The members that
/// touch WPF live in LocalizationManager.Wpf.cs.
/// </summary>
public static partial class LocalizationManager
{
    /// <summary>
    /// The cultures StringTables holds, in the order the language list shows them.
    /// </summary>
    private static readonly string[] SupportedCodes = ["en", "es", "fr", "de", "it", "ru", "he"];

    /// <summary>
    /// The system default ("") comes first, then every supported language.
    /// </summary>
    public static IReadOnlyList<LanguageOption> LanguageOptions { get; } =
        [new LanguageOption(string.Empty), .. SupportedCodes.Select(code => new LanguageOption(code))];

    /// <summary>
    /// The saved preference: a supported two-letter code, or "" for the system default.
    /// </summary>
    public static string PreferenceCode { get; private set; } = string.Empty;

    public static CultureInfo EffectiveCulture { get; private set; } = ResolveCulture(string.Empty);

    public static void Initialize(string? preference)
    {
        PreferenceCode = NormalizePreference(preference);
        EffectiveCulture = ResolveCulture(PreferenceCode);
    }

    /// <summary>
    /// Any code whose language is not supported, including null, means the system default.
    /// </summary>
    public static string NormalizePreference(string? code)
    {
        var trimmed = code?.Trim() ?? string.Empty;
        return SupportedCodes.FirstOrDefault(supported => string.Equals(supported, trimmed, StringComparison.OrdinalIgnoreCase))
            ?? string.Empty;
    }

    /// <summary>
    /// The "Language" value of config.json, or null when the file, the key or a readable value is
    /// missing.
    /// </summary>
    public static string? TryReadLanguageFromConfig(string configPath)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(configPath));
            return document.RootElement.TryGetProperty("Language", out var language)
                && language.ValueKind == JsonValueKind.String
                ? language.GetString()
                : null;
        }
        catch
        {
            return null;
        }
    }

    public static string Get(string key) => StringTables.Get(key, EffectiveCulture.TwoLetterISOLanguageName);

    public static string Format(string key, params object?[] args) => string.Format(EffectiveCulture, Get(key), args);

    /// <summary>
    /// The system UI culture is used when its language is supported, else English.
    /// </summary>
    private static CultureInfo ResolveCulture(string preference)
    {
        if (preference.Length > 0)
        {
            return CultureInfo.GetCultureInfo(preference);
        }

        var system = CultureInfo.CurrentUICulture;
        return NormalizePreference(system.TwoLetterISOLanguageName).Length > 0
            ? system
            : CultureInfo.GetCultureInfo("en");
    }
}
