namespace SymbolTracker;

// Timestamps are Unix seconds.

public sealed record CacheCoverage(long MinTimestamp, long MaxTimestamp);

public sealed record HourlyCandle(long Timestamp, double? Open, double? High, double? Low, double? Close, long? Volume);

public sealed record SplitEvent(long Timestamp, double Numerator, double Denominator);

public sealed record LatestQuote(long Timestamp, double Price);

public sealed record PriceSample(long Timestamp, double Price);

/// <summary>
/// One answer of the chart source; UtcOffsetSeconds is the exchange's offset from UTC.
/// </summary>
public sealed record ChartDownload(
    IReadOnlyList<HourlyCandle> Candles,
    IReadOnlyList<SplitEvent> Splits,
    LatestQuote? LatestQuote,
    int? UtcOffsetSeconds);

public sealed record CachedMarketData(
    IReadOnlyList<HourlyCandle> Candles,
    IReadOnlyList<SplitEvent> Splits,
    IReadOnlyList<PriceSample> PriceSamples,
    LatestQuote? LatestQuote,
    int? UtcOffsetSeconds);
