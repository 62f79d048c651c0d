using System.Net.Http;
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

    public static async Task<string?> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken = default)
    {
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            foreach (var name in new[] { "error", "message" })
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
