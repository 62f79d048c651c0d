using System.Net.Http;
using System.Text.Json;
using SymbolTracker.Localization;

namespace SymbolTracker;

/// <summary>
/// Downloads hourly candles, splits and the latest quote from the public chart source, or from
/// SYMBOLTRACKER_CHART_URL when it is set.
/// </summary>
public sealed class ChartClient
{
    public const string PublicChartBaseUrl = "https://query1.finance.yahoo.com";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private static string BaseUrl =>
        (Environment.GetEnvironmentVariable("SYMBOLTRACKER_CHART_URL") is { Length: > 0 } url ? url : PublicChartBaseUrl)
        .Trim().TrimEnd('/');

    /// <summary>
    /// Throws with chart.error.description when the source refuses, else with "DataProviderError".
    /// </summary>
    public async Task<ChartDownload> DownloadAsync(string symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default)
    {
        var address = $"{BaseUrl}/v8/finance/chart/{Uri.EscapeDataString(symbol)}"
            + $"?period1={from.ToUnixTimeSeconds()}&period2={to.ToUnixTimeSeconds()}"
            + "&interval=1h&includePrePost=true&events=split";
        using var response = await Http.GetAsync(address, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            throw new InvalidOperationException(LocalizationManager.Get("DataProviderError"));
        }

        using (document)
        {
            if (!document.RootElement.TryGetProperty("chart", out var chart))
            {
                throw new InvalidOperationException(LocalizationManager.Get("DataProviderError"));
            }

            if (chart.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
            {
                throw new InvalidOperationException(
                    error.TryGetProperty("description", out var description) && description.GetString() is { Length: > 0 } text
                        ? text
                        : LocalizationManager.Get("DataProviderError"));
            }

            if (!response.IsSuccessStatusCode
                || !chart.TryGetProperty("result", out var results)
                || results.ValueKind != JsonValueKind.Array
                || results.GetArrayLength() == 0)
            {
                throw new InvalidOperationException(LocalizationManager.Get("DataProviderError"));
            }

            return Parse(results[0]);
        }
    }

    private static ChartDownload Parse(JsonElement result)
    {
        var meta = result.GetProperty("meta");
        int? utcOffsetSeconds = meta.TryGetProperty("gmtoffset", out var offset) && offset.ValueKind == JsonValueKind.Number
            ? offset.GetInt32()
            : null;
        LatestQuote? quote = ReadDouble(meta, "regularMarketPrice") is { } price
            && meta.TryGetProperty("regularMarketTime", out var time) && time.ValueKind == JsonValueKind.Number
            ? new LatestQuote(time.GetInt64(), price)
            : null;

        var candles = new List<HourlyCandle>();
        if (result.TryGetProperty("timestamp", out var timestamps) && timestamps.ValueKind == JsonValueKind.Array)
        {
            var values = result.GetProperty("indicators").GetProperty("quote")[0];
            for (var i = 0; i < timestamps.GetArrayLength(); i++)
            {
                candles.Add(new HourlyCandle(
                    timestamps[i].GetInt64(),
                    ReadDouble(values, "open", i),
                    ReadDouble(values, "high", i),
                    ReadDouble(values, "low", i),
                    ReadDouble(values, "close", i),
                    ReadDouble(values, "volume", i) is { } volume ? (long)volume : null));
            }
        }

        var splits = new List<SplitEvent>();
        if (result.TryGetProperty("events", out var events)
            && events.TryGetProperty("splits", out var splitEvents)
            && splitEvents.ValueKind == JsonValueKind.Object)
        {
            foreach (var split in splitEvents.EnumerateObject())
            {
                splits.Add(new SplitEvent(
                    split.Value.GetProperty("date").GetInt64(),
                    split.Value.GetProperty("numerator").GetDouble(),
                    split.Value.GetProperty("denominator").GetDouble()));
            }
        }

        return new ChartDownload(candles, splits.OrderBy(split => split.Timestamp).ToList(), quote, utcOffsetSeconds);
    }

    /// <summary>
    /// A missing array, a short array or a JSON null all read as null.
    /// </summary>
    private static double? ReadDouble(JsonElement parent, string name, int? index = null)
    {
        if (!parent.TryGetProperty(name, out var value))
        {
            return null;
        }

        if (index is { } i)
        {
            if (value.ValueKind != JsonValueKind.Array || i >= value.GetArrayLength())
            {
                return null;
            }

            value = value[i];
        }

        return value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;
    }
}
