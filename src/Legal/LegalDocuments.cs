/*
 * Holds one process-wide pack in a static field and routes title and body lookups to it once set.
 * Before SetCurrent is called, callers get built-in Italian text when the fallback language starts
 * with "it", and English otherwise.
 */
namespace SymbolTracker.Legal;

public enum LegalDocumentKind
{
    Eula,
    Terms,
    Privacy
}

/// <summary>
/// Serves legal documents to the UI. Prefer a <see cref="LegalDocumentPack"/> loaded from the gateway.
/// Falls back to a minimal placeholder when the gateway is unreachable.
/// </summary>
public static class LegalDocuments
{
    private static LegalDocumentPack? _current;

    public static LegalDocumentPack? Current => _current;

    /// <summary>
    /// Replaces any earlier pack, and nothing here resets it back to null.
    /// </summary>
    public static void SetCurrent(LegalDocumentPack pack) => _current = pack;

    public static string GetMarkdown(LegalDocumentKind kind, string? fallbackLanguage = null)
    {
        if (_current != null)
        {
            return _current.GetMarkdown(kind);
        }

        // A null or non-Italian language selects English. The match is a case-insensitive prefix,
        // so "it-IT" and "IT" both pick Italian.
        return fallbackLanguage?.StartsWith("it", StringComparison.OrdinalIgnoreCase) == true
            ? "Documenti legali non ancora scaricati dal gateway."
            : "Legal documents have not been downloaded from the gateway yet.";
    }

    public static string GetTitle(LegalDocumentKind kind, string? fallbackLanguage = null)
    {
        if (_current != null)
        {
            return _current.GetTitle(kind);
        }

        var italian = fallbackLanguage?.StartsWith("it", StringComparison.OrdinalIgnoreCase) == true;
        return kind switch
        {
            LegalDocumentKind.Eula => italian ? "Contratto di licenza (EULA)" : "End User License Agreement (EULA)",
            LegalDocumentKind.Terms => italian ? "Termini di servizio" : "Terms of Service",
            LegalDocumentKind.Privacy => italian ? "Informativa privacy" : "Privacy Policy",
            _ => kind.ToString()
        };
    }
}
