using System.Net.Http;
using System.Net.Http.Json;

namespace SymbolTracker.Legal;

/// <summary>
/// The gateway's legal routes. Every failure throws, with the gateway's message when it gives one.
/// </summary>
public sealed class LegalApiClient(HttpClient http)
{
    public async Task<LegalBundleDto> DownloadBundleAsync(string language, CancellationToken cancellationToken)
    {
        using var response = await http.GetAsync($"v1/legal/bundle?lang={Uri.EscapeDataString(language)}", cancellationToken);
        return await GatewayHttp.ReadAsync<LegalBundleDto>(response, cancellationToken)
            ?? throw new InvalidOperationException("The gateway returned no legal documents.");
    }

    public async Task<EulaAcceptanceStatusDto?> GetEulaStatusAsync(string bearerToken, string? deviceKey, CancellationToken cancellationToken)
    {
        using var request = GatewayHttp.CreateRequest(HttpMethod.Get, "v1/legal/eula/status", bearerToken, deviceKey);
        using var response = await http.SendAsync(request, cancellationToken);
        return await GatewayHttp.ReadAsync<EulaAcceptanceStatusDto>(response, cancellationToken);
    }

    public async Task RecordEulaAcceptanceAsync(
        string bearerToken,
        string? deviceKey,
        int eulaVersion,
        string locale,
        CancellationToken cancellationToken)
    {
        using var request = GatewayHttp.CreateRequest(HttpMethod.Post, "v1/legal/eula/accept", bearerToken, deviceKey);
        request.Content = JsonContent.Create(new { version = eulaVersion, locale });
        using var response = await http.SendAsync(request, cancellationToken);
        await GatewayHttp.EnsureSuccessAsync(response, cancellationToken);
    }

}
