/*
 * Defines the JSON shapes for legal metadata, single documents, the bundled set and EULA
 * acceptance status, plus an immutable pack that lookups read from. FromBundle copies the bundle's
 * meta, language and three markdown bodies into a pack and fills any blank title with an English
 * default. The pack then answers title and body lookups by document kind and works out which EULA
 * version must be accepted.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace SymbolTracker.Legal;

public sealed class LegalMetaDto
{
    public int EulaVersion { get; set; }

    public int TermsVersion { get; set; }

    public int PrivacyVersion { get; set; }

    public int RequiredEulaVersion { get; set; }

    public string EffectiveDate { get; set; } = "";

    public string ProviderCountry { get; set; } = "";

    public string ProductName { get; set; } = "";

    public string ContactEmail { get; set; } = "";
}

public sealed class LegalDocumentDto
{
    public int Version { get; set; }

    public int RequiredEulaVersion { get; set; }

    public string Document { get; set; } = "";

    public string Language { get; set; } = "";

    public string EffectiveDate { get; set; } = "";

    public string Title { get; set; } = "";

    public string Markdown { get; set; } = "";
}

public sealed class LegalBundleDto
{
    /// <summary>
    /// The initializers keep every section non-null on construction and when the JSON omits that
    /// section.
    /// </summary>
    public LegalMetaDto Meta { get; set; } = new();

    public string Language { get; set; } = "en";

    public LegalDocumentDto Eula { get; set; } = new();

    public LegalDocumentDto Terms { get; set; } = new();

    public LegalDocumentDto Privacy { get; set; } = new();
}

public sealed class EulaAcceptanceStatusDto
{
    public int RequiredVersion { get; set; }

    public int? AcceptedVersion { get; set; }

    public DateTimeOffset? AcceptedAt { get; set; }

    public bool NeedsAcceptance { get; set; }
}

public sealed class LegalDocumentPack
{
    public required LegalMetaDto Meta { get; init; }

    public required string Language { get; init; }

    public required string EulaMarkdown { get; init; }

    public required string TermsMarkdown { get; init; }

    public required string PrivacyMarkdown { get; init; }

    public required string EulaTitle { get; init; }

    public required string TermsTitle { get; init; }

    public required string PrivacyTitle { get; init; }

    /// <summary>
    /// A positive explicit required version wins. Otherwise the EULA version is used with a floor
    /// of 1, so required 0 with EULA 0 gives 1, and required 0 with EULA 4 gives 4.
    /// </summary>
    public int RequiredEulaVersion => Meta.RequiredEulaVersion > 0
        ? Meta.RequiredEulaVersion
        : Math.Max(1, Meta.EulaVersion);

    /// <summary>
    /// An unknown kind value yields an empty body rather than throwing.
    /// </summary>
    public string GetMarkdown(LegalDocumentKind kind) => kind switch
    {
        LegalDocumentKind.Eula => EulaMarkdown,
        LegalDocumentKind.Terms => TermsMarkdown,
        LegalDocumentKind.Privacy => PrivacyMarkdown,
        _ => string.Empty
    };

    /// <summary>
    /// Unlike GetMarkdown, an unknown kind here falls back to the enum's name.
    /// </summary>
    public string GetTitle(LegalDocumentKind kind) => kind switch
    {
        LegalDocumentKind.Eula => EulaTitle,
        LegalDocumentKind.Terms => TermsTitle,
        LegalDocumentKind.Privacy => PrivacyTitle,
        _ => kind.ToString()
    };

    /// <summary>
    /// Meta is shared by reference with the bundle, not copied. Markdown bodies are taken as-is
    /// even when empty.
    /// </summary>
    public static LegalDocumentPack FromBundle(LegalBundleDto bundle) => new()
    {
        Meta = bundle.Meta,
        Language = bundle.Language,
        EulaMarkdown = bundle.Eula.Markdown,
        TermsMarkdown = bundle.Terms.Markdown,
        PrivacyMarkdown = bundle.Privacy.Markdown,
        EulaTitle = string.IsNullOrWhiteSpace(bundle.Eula.Title)
            ? "End User License Agreement (EULA)"
            : bundle.Eula.Title,
        TermsTitle = string.IsNullOrWhiteSpace(bundle.Terms.Title)
            ? "Terms of Service"
            : bundle.Terms.Title,
        PrivacyTitle = string.IsNullOrWhiteSpace(bundle.Privacy.Title)
            ? "Privacy Policy"
            : bundle.Privacy.Title
    };
}
