namespace SymbolTracker;

/// <summary>
/// The period rules over cached market data. Dates are the exchange's local dates
/// (timestamp + UtcOffsetSeconds); a price is divided by the ratio of every later split, so prices
/// on both sides of a split compare.
/// </summary>
public static class PerformanceCalculator
{
    public static readonly IReadOnlyList<string> DefaultPeriods = ["1D", "1W", "1M", "YTD", "1Y"];

    /// <summary>
    /// (latest / reference - 1) x 100, where the reference is the last close on or before the
    /// latest local date less the period; null without a latest price or a reference.
    /// </summary>
    public static double? CalculatePeriod(CachedMarketData data, string period)
    {
        if (LatestPrice(data) is not { } latest)
        {
            return null;
        }

        var latestDate = LocalDate(data, latest.Timestamp);
        DateOnly? referenceDate = period switch
        {
            "1D" => latestDate.AddDays(-1),
            "1W" => latestDate.AddDays(-7),
            "1M" => latestDate.AddMonths(-1),
            "3M" => latestDate.AddMonths(-3),
            "6M" => latestDate.AddMonths(-6),
            "YTD" => new DateOnly(latestDate.Year, 1, 1).AddDays(-1),
            "1Y" => latestDate.AddYears(-1),
            "2Y" => latestDate.AddYears(-2),
            _ => null
        };

        return referenceDate is { } date && LastClose(data, candleDate => candleDate <= date) is { } reference
            ? Change(data, reference, latest)
            : null;
    }

    /// <summary>
    /// "" when nothing closed before the start date; null when nothing traded from the start (up
    /// to the end); else the change from the last close before the start to the last close on or
    /// before the end, or to the latest price when there is no end.
    /// </summary>
    public static object? CalculateCustom(CachedMarketData data, DateOnly start, DateOnly? end)
    {
        if (LastClose(data, date => date < start) is not { } reference)
        {
            return string.Empty;
        }

        var final = end is { } endDate
            ? LastClose(data, date => date >= start && date <= endDate)
            : LatestPrice(data) is { } latest && LocalDate(data, latest.Timestamp) >= start ? latest : null;
        return final is null ? null : Change(data, reference, final);
    }

    /// <summary>
    /// The latest quote when it is not older than the last candle with a close, else that close.
    /// </summary>
    private static PriceSample? LatestPrice(CachedMarketData data)
    {
        var lastClose = LastClose(data, _ => true);
        return data.LatestQuote is { } quote && (lastClose is null || quote.Timestamp >= lastClose.Timestamp)
            ? new PriceSample(quote.Timestamp, quote.Price)
            : lastClose;
    }

    private static PriceSample? LastClose(CachedMarketData data, Func<DateOnly, bool> dateMatches)
    {
        for (var i = data.Candles.Count - 1; i >= 0; i--)
        {
            var candle = data.Candles[i];
            if (candle.Close is { } close && dateMatches(LocalDate(data, candle.Timestamp)))
            {
                return new PriceSample(candle.Timestamp, close);
            }
        }

        return null;
    }

    private static double Change(CachedMarketData data, PriceSample reference, PriceSample latest) =>
        (Adjusted(data, latest) / Adjusted(data, reference) - 1) * 100;

    private static double Adjusted(CachedMarketData data, PriceSample price) =>
        data.Splits
            .Where(split => split.Timestamp > price.Timestamp)
            .Aggregate(price.Price, (adjusted, split) => adjusted / (split.Numerator / split.Denominator));

    private static DateOnly LocalDate(CachedMarketData data, long timestamp) =>
        DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeSeconds(timestamp + (data.UtcOffsetSeconds ?? 0)).UtcDateTime);
}
