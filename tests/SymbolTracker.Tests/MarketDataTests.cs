using Xunit;

namespace SymbolTracker.Tests;

[Collection("Stubs")]
public class MarketDataTests(StubServers stubs)
{
    [Fact]
    public async Task ARefreshDownloadsIntoTheCacheAndWorksOutThePeriodsAcrossASplit()
    {
        var cache = new MarketDataCache(Path.Combine(TestData.UseFreshDataFolder(), "market-data.db"));
        var service = new MarketDataService(cache, new ChartClient());

        var values = await service.RefreshAsync("SPLT", ["1D", "1W", "1M", "YTD", "1Y", "2Y"]);

        Assert.InRange(stubs.Chart.LastPeriod1["SPLT"], DateTimeOffset.UtcNow.AddDays(-730).AddMinutes(-5).ToUnixTimeSeconds(), DateTimeOffset.UtcNow.AddDays(-730).ToUnixTimeSeconds());
        // The latest price is an after-hours close at 00:30 UTC, still 11 December on the
        // exchange's clock; YTD and 1Y compare with closes before the 4:1 split.
        Assert.Equal(0.703584, values["1D"]!.Value, 5);
        Assert.Equal(2.304070, values["1W"]!.Value, 5);
        Assert.Equal(3.505190, values["1M"]!.Value, 5);
        Assert.Equal(12.211769, values["YTD"]!.Value, 5);
        Assert.Equal(11.430665, values["1Y"]!.Value, 5);
        Assert.Null(values["2Y"]);

        var coverage = cache.GetCoverage("SPLT")!;
        await service.RefreshAsync("SPLT", ["1D"]);
        Assert.Equal(coverage.MaxTimestamp, stubs.Chart.LastPeriod1["SPLT"]);

        var data = cache.Load("SPLT");
        Assert.Equal(3.720011, (double)PerformanceCalculator.CalculateCustom(data, new DateOnly(2026, 3, 2), new DateOnly(2026, 9, 30))!, 5);
        Assert.Equal(string.Empty, PerformanceCalculator.CalculateCustom(data, new DateOnly(2025, 5, 1), null));
        Assert.Null(PerformanceCalculator.CalculateCustom(data, new DateOnly(2026, 12, 12), null));
    }

    [Fact]
    public async Task AnUnknownSymbolFailsWithTheProvidersMessageAndStoresNothing()
    {
        var cache = new MarketDataCache(Path.Combine(TestData.UseFreshDataFolder(), "market-data.db"));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new MarketDataService(cache, new ChartClient()).RefreshAsync("NOPE", ["1D"]));

        Assert.Equal("No data found, symbol may be delisted", error.Message);
        Assert.Null(cache.GetCoverage("NOPE"));
    }

    [Fact]
    public void SavingTheConfigKeepsTheGatewayKeys()
    {
        var folder = TestData.UseFreshDataFolder();
        var path = Path.Combine(folder, "config.json");
        File.WriteAllText(path, """{ "GatewayBaseUrl": "http://localhost:7003", "UseLocalGateway": "true", "Language": "it" }""");

        var config = AppConfig.Load(path);
        config.Symbols.Add(new SymbolItem { Symbol = "SPLT", DisplayName = "SPLT", Category = "Tech", IsPortfolio = true });
        config.Alerts.Add(new AlertRule { Symbol = "*", Type = AlertType.Earnings, Threshold = 2, EarningsUnit = EarningsLeadTimeUnit.Days });
        config.Save(path);

        Environment.SetEnvironmentVariable("SYMBOLTRACKER_GATEWAY_URL", null);
        GatewayEndpoints.Initialize(folder);
        Assert.Equal("http://localhost:7003", GatewayEndpoints.BaseUrl);
        var reloaded = AppConfig.Load(path);
        Assert.Equal("it", reloaded.Language);
        Assert.True(reloaded.Symbols.Single() is { Symbol: "SPLT", Category: "Tech", IsPortfolio: true });
        Assert.True(reloaded.Alerts.Single() is { AppliesToAnySymbol: true, Type: AlertType.Earnings, EarningsUnit: EarningsLeadTimeUnit.Days, IsEnabled: true });
        Assert.Equal(PerformanceCalculator.DefaultPeriods, reloaded.Periods);
    }
}
