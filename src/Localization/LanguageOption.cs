using System.Globalization;

namespace SymbolTracker.Localization;

/// <summary>
/// One entry of the language list; an empty code stands for the system default.
/// </summary>
public sealed class LanguageOption(string code)
{
    public string Code { get; } = code;

    /// <summary>
    /// The language's own name, such as "Deutsch", shown by the combo box.
    /// </summary>
    public override string ToString()
    {
        if (Code.Length == 0)
        {
            return LocalizationManager.Get("Language_SystemDefault");
        }

        var culture = CultureInfo.GetCultureInfo(Code);
        return culture.TextInfo.ToTitleCase(culture.NativeName);
    }
}
