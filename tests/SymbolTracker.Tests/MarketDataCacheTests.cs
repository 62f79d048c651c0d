using Xunit;

namespace SymbolTracker.Tests;

public class MarketDataCacheTests
{
    private const long Day = 86_400;
    private const long Newest = 1_800_000_000;

    [Fact]
    public void UpsertKeepsNullPricesAndTheNewestQuoteAndPrunesRowsOlderThan730Days()
    {
        var cache = new MarketDataCache(Path.Combine(TestData.UseFreshDataFolder(), "market-data.db"));
        cache.Upsert("AAA", new ChartDownload(
            [
                new HourlyCandle(Newest - 731 * Day, 1, 1, 1, 1, 10),
                new HourlyCandle(Newest - 730 * Day, 2, 2, 2, 2, 20),
                new HourlyCandle(Newest - Day, null, 3, null, 3.5, null),
                new HourlyCandle(Newest, 4, 5, 3, 4.5, 100)
            ],
            [new SplitEvent(Newest - 731 * Day, 2, 1), new SplitEvent(Newest - 2 * Day, 3, 1)],
            new LatestQuote(Newest, 4.6),
            -18_000));
        cache.Upsert("AAA", new ChartDownload([], [], new LatestQuote(Newest - 60, 1.0), null));

        var data = cache.Load("AAA");
        Assert.Equal(
            [
                new HourlyCandle(Newest - 730 * Day, 2, 2, 2, 2, 20),
                new HourlyCandle(Newest - Day, null, 3, null, 3.5, null),
                new HourlyCandle(Newest, 4, 5, 3, 4.5, 100)
            ],
            data.Candles);
        Assert.Equal([new SplitEvent(Newest - 2 * Day, 3, 1)], data.Splits);
        Assert.Equal(new LatestQuote(Newest, 4.6), data.LatestQuote);
        Assert.Equal([new PriceSample(Newest - 60, 1.0), new PriceSample(Newest, 4.6)], data.PriceSamples);
        Assert.Equal(-18_000, data.UtcOffsetSeconds);
        Assert.Equal(new CacheCoverage(Newest - 730 * Day, Newest), cache.GetCoverage("AAA"));
        Assert.Null(cache.GetCoverage("BBB"));
    }

    [Fact]
    public void DeletingASymbolClearsItAndCompactionRunsOnlyOnceEnoughPagesAreFree()
    {
        var cache = new MarketDataCache(Path.Combine(TestData.UseFreshDataFolder(), "market-data.db"));
        var candles = Enumerable.Range(0, 5_000)
            .Select(hour => new HourlyCandle(Newest - hour * 3_600L, 1, 2, 0.5, 1.5, hour))
            .ToList();
        cache.Upsert("BIG", new ChartDownload(candles, [], new LatestQuote(Newest, 1.5), 0));
        cache.Upsert("KEPT", new ChartDownload(candles.Take(10).ToList(), [], null, 0));
        Assert.False(cache.CompactIfNeeded());

        cache.DeleteSymbol("BIG");

        Assert.Null(cache.GetCoverage("BIG"));
        var deleted = cache.Load("BIG");
        Assert.Empty(deleted.Candles);
        Assert.Null(deleted.LatestQuote);
        Assert.Null(deleted.UtcOffsetSeconds);
        Assert.True(cache.CompactIfNeeded());
        Assert.False(cache.CompactIfNeeded());
        Assert.Equal(10, cache.Load("KEPT").Candles.Count);
    }
}
