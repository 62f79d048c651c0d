/*
 * Runs the startup legal check: download the bundle for the chosen language and cache it, or fall
 * back to the cache. It then publishes the pack through LegalDocuments and decides whether the
 * EULA must be accepted. The local acceptance record gives the first answer, and a signed-in
 * user's gateway status overrides it when reachable. After acceptance,
 * SyncAcceptanceToServerIfSignedInAsync records it remotely when a token exists and saves it
 * locally.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using SymbolTracker.Localization;

namespace SymbolTracker.Legal;

public sealed class LegalStartupResult
{
    public required LegalDocumentPack Pack { get; init; }

    public required bool NeedsAcceptance { get; init; }

    public string? Warning { get; init; }
}

public static class LegalStartup
{
    public static HttpClient CreateHttpClient()
    {
        // Trimming and then appending a single slash makes relative request paths resolve under
        // the base path instead of replacing its last segment.
        var baseUri = new Uri(GatewayEndpoints.BaseUrl.TrimEnd('/') + "/");
        var http = new HttpClient
        {
            BaseAddress = baseUri,
            Timeout = TimeSpan.FromSeconds(30)
        };
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SymbolTracker-Desktop/1.0");

        return http;
    }

    public static async Task<LegalStartupResult> PrepareAsync(
        string appBaseDirectory,
        string language,
        string? bearerToken,
        string? deviceKey,
        CancellationToken cancellationToken = default)
    {
        using var http = CreateHttpClient();
        var api = new LegalApiClient(http);
        // Any language other than a case-insensitive "it" is requested as English.
        var lang = string.Equals(language, "it", StringComparison.OrdinalIgnoreCase) ? "it" : "en";

        LegalBundleDto? bundle = null;
        string? downloadError = null;

        try
        {
            bundle = await api.DownloadBundleAsync(lang, cancellationToken);
            LegalDocumentCache.Save(appBaseDirectory, bundle);
        }
        catch (Exception ex)
        {
            downloadError = ex.Message;
            // Any download or cache-save failure, including cancellation, falls back to the cache.
            // The message is kept for the later error or warning.
            bundle = LegalDocumentCache.TryLoad(appBaseDirectory);
        }

        // A bundle with a blank EULA body counts as unusable, even when it came from a fresh
        // download.
        if (bundle == null || string.IsNullOrWhiteSpace(bundle.Eula.Markdown))
        {
            throw new InvalidOperationException(
                downloadError ?? "No cached legal documents available.");
        }

        var pack = LegalDocumentPack.FromBundle(bundle);
        LegalDocuments.SetCurrent(pack);

        var requiredVersion = pack.RequiredEulaVersion;
        var needsAcceptance = !LegalAcceptanceStore.HasAcceptedVersion(appBaseDirectory, requiredVersion);

        if (!string.IsNullOrWhiteSpace(bearerToken))
        {
            try
            {
                var status = await api.GetEulaStatusAsync(bearerToken, deviceKey, cancellationToken);
                if (status != null)
                {
                    needsAcceptance = status.NeedsAcceptance;
                    // Only a remote acceptance with a known version is written locally, marked
                    // synced. A remote "needs acceptance" changes the result but leaves the local
                    // file untouched.
                    if (!status.NeedsAcceptance && status.AcceptedVersion is { } remoteVersion)
                    {
                        LegalAcceptanceStore.SaveAcceptedEula(appBaseDirectory, remoteVersion, syncedToServer: true);
                    }
                }
            }
            catch
            {
                // Signed in but gateway check failed — use local acceptance record.
            }
        }

        // Running from the cache is tolerated only when nothing needs accepting. Otherwise the
        // original download error is thrown.
        if (needsAcceptance && downloadError != null)
        {
            throw new InvalidOperationException(downloadError);
        }

        return new LegalStartupResult
        {
            Pack = pack,
            NeedsAcceptance = needsAcceptance,
            Warning = downloadError == null
                ? null
                : LocalizationManager.Format("EulaUsingCacheWarning", downloadError)
        };
    }

    public static async Task SyncAcceptanceToServerIfSignedInAsync(
        string appBaseDirectory,
        int eulaVersion,
        string? bearerToken,
        string? deviceKey,
        string locale,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(bearerToken))
        {
            LegalAcceptanceStore.SaveAcceptedEula(appBaseDirectory, eulaVersion, syncedToServer: false);
            return;
        }

        using var http = CreateHttpClient();
        var api = new LegalApiClient(http);
        // If this call throws, the local save below is skipped, so nothing is recorded for this
        // acceptance.
        await api.RecordEulaAcceptanceAsync(bearerToken, deviceKey, eulaVersion, locale, cancellationToken);
        LegalAcceptanceStore.SaveAcceptedEula(appBaseDirectory, eulaVersion, syncedToServer: true);
    }
}
