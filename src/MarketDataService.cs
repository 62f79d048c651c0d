namespace SymbolTracker;

/// <summary>
/// One symbol's refresh: download what the cache lacks, store it, and work out the periods from
/// everything cached.
/// </summary>
public sealed class MarketDataService(MarketDataCache cache, ChartClient chartClient)
{
    /// <summary>
    /// How far back a symbol with no cached candles is downloaded; the cache keeps as much.
    /// </summary>
    public const int HistoryDays = 730;

    public async Task<IReadOnlyDictionary<string, double?>> RefreshAsync(
        string symbol,
        IEnumerable<string> periods,
        CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.UtcNow;
        var from = cache.GetCoverage(symbol) is { } coverage
            ? DateTimeOffset.FromUnixTimeSeconds(coverage.MaxTimestamp)
            : now.AddDays(-HistoryDays);
        cache.Upsert(symbol, await chartClient.DownloadAsync(symbol, from, now, cancellationToken));

        var data = cache.Load(symbol);
        return periods.ToDictionary(period => period, period => PerformanceCalculator.CalculatePeriod(data, period));
    }
}
