using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using SymbolTracker.Localization;

namespace SymbolTracker;

/// <summary>
/// What the gateway clients share: the JSON shape, and turning a failed answer into an exception
/// with the gateway's own message.
/// </summary>
internal static class GatewayHttp
{
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static HttpClient CreateClient() => Legal.LegalStartup.CreateHttpClient();

    /// <summary>
    /// A request that carries the session token and, when known, this installation's device key.
    /// </summary>
    public static HttpRequestMessage CreateRequest(HttpMethod method, string path, string? bearerToken, string? deviceKey)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        if (!string.IsNullOrWhiteSpace(deviceKey))
        {
            request.Headers.Add("X-Device-Key", deviceKey);
        }

        return request;
    }

    /// <summary>
    /// Throws with the "error" or "message" text of the body, else with "RequestFailedStatus".
    /// </summary>
    public static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken = default)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        throw new InvalidOperationException(
            await ReadErrorAsync(response, cancellationToken)
            ?? LocalizationManager.Format("RequestFailedStatus", (int)response.StatusCode, response.ReasonPhrase));
    }

    public static Task<string?> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken = default) =>
        ReadTextAsync(response, ["error", "message"], cancellationToken);

    /// <summary>
    /// The first non-blank string among the named top-level fields of a JSON body, or null.
    /// </summary>
    public static async Task<string?> ReadTextAsync(
        HttpResponseMessage response,
        string[] names,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            foreach (var name in names)
            {
                if (document.RootElement.TryGetProperty(name, out var text)
                    && text.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(text.GetString()))
                {
                    return text.GetString();
                }
            }
        }
        catch
        {
        }

        return null;
    }

    public static async Task<T?> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken = default)
    {
        await EnsureSuccessAsync(response, cancellationToken);
        // An empty body reads as null, so each caller can say what was missing.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        return string.IsNullOrWhiteSpace(body) ? default : JsonSerializer.Deserialize<T>(body, JsonOptions);
    }
}
