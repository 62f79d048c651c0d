using System.Text.Json;
using SymbolTracker.Localization;

namespace SymbolTracker;

/// <summary>
/// The gateway's earnings calendar: each symbol's next earnings date.
/// </summary>
public static class EarningsCalendarClient
{
    /// <summary>
    /// Symbols without an upcoming date are left out. A malformed answer throws FormatException
    /// with "GatewayInvalidEarningsResponse"; a failed request throws as the gateway says.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, DateTimeOffset>> GetNextEarningsAsync(
        IEnumerable<string> symbols,
        CancellationToken cancellationToken = default)
    {
        using var http = GatewayHttp.CreateClient();
        using var response = await http.GetAsync(
            "v1/earnings/calendar?symbols=" + Uri.EscapeDataString(string.Join(',', symbols)), cancellationToken);
        await GatewayHttp.EnsureSuccessAsync(response, cancellationToken);

        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var dates = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in document.RootElement.GetProperty("earnings").EnumerateArray())
            {
                if (entry.GetProperty("nextEarningsDate") is { ValueKind: JsonValueKind.String } date)
                {
                    dates[entry.GetProperty("symbol").GetString()!] = date.GetDateTimeOffset();
                }
            }

            return dates;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new FormatException(LocalizationManager.Get("GatewayInvalidEarningsResponse"), ex);
        }
    }
}
