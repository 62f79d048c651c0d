// Stand-in for the public chart source (the outside market-data server), for tests and local runs.
// It serves GET /v8/finance/chart/{symbol} in the public chart JSON shape from the candle files in
// data/chart/{SYMBOL}.csv, filtered by period1 and period2. A file's lines are
// "gmtoffset,SECONDS", "split,TIMESTAMP,NUMERATOR,DENOMINATOR" or
// "TIMESTAMP,OPEN,HIGH,LOW,CLOSE,VOLUME" with empty fields for missing values.
using System.Globalization;

namespace SymbolTracker.Stubs;

public sealed class ChartSourceStub(string? dataDirectory = null)
{
    private readonly string _chartDirectory = Path.Combine(dataDirectory ?? Path.Combine(AppContext.BaseDirectory, "data"), "chart");

    /// <summary>
    /// The period1 of the last request per symbol, so a test can see what was asked for.
    /// </summary>
    public Dictionary<string, long> LastPeriod1 { get; } = new(StringComparer.OrdinalIgnoreCase);

    public WebApplication Build(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.MapGet("/v8/finance/chart/{symbol}", (string symbol, long? period1, long? period2) =>
        {
            var path = Path.Combine(_chartDirectory, symbol.ToUpperInvariant() + ".csv");
            if (!symbol.All(char.IsLetterOrDigit) || !File.Exists(path))
            {
                return Results.Json(
                    new { chart = new { result = (object?)null, error = new { code = "Not Found", description = "No data found, symbol may be delisted" } } },
                    statusCode: StatusCodes.Status404NotFound);
            }

            var from = period1 ?? 0;
            var to = period2 ?? long.MaxValue;
            lock (LastPeriod1)
            {
                LastPeriod1[symbol] = from;
            }

            return Results.Json(new { chart = new { result = new[] { ReadChart(path, symbol.ToUpperInvariant(), from, to) }, error = (object?)null } });
        });
        return app;
    }

    private static object ReadChart(string path, string symbol, long from, long to)
    {
        var offset = 0;
        var splits = new Dictionary<string, object>();
        var candles = new List<double?[]>();
        foreach (var line in File.ReadLines(path).Where(line => line.Length > 0))
        {
            var fields = line.Split(',');
            if (fields[0] == "gmtoffset")
            {
                offset = int.Parse(fields[1], CultureInfo.InvariantCulture);
            }
            else if (fields[0] == "split")
            {
                var date = long.Parse(fields[1], CultureInfo.InvariantCulture);
                if (date >= from && date <= to)
                {
                    splits[fields[1]] = new { date, numerator = Number(fields[2]), denominator = Number(fields[3]), splitRatio = $"{fields[2]}:{fields[3]}" };
                }
            }
            else if (long.Parse(fields[0], CultureInfo.InvariantCulture) <= to)
            {
                candles.Add(fields.Select(Number).ToArray());
            }
        }

        // The latest quote is the last close up to period2, even when it lies before period1.
        var last = candles.LastOrDefault(candle => candle[4] is not null);
        var inRange = candles.Where(candle => candle[0] >= from).ToList();
        return new
        {
            meta = new
            {
                currency = "USD",
                symbol,
                gmtoffset = offset,
                regularMarketPrice = last?[4],
                regularMarketTime = (long?)last?[0]
            },
            timestamp = inRange.Select(candle => (long)candle[0]!.Value),
            indicators = new
            {
                quote = new[]
                {
                    new
                    {
                        open = inRange.Select(candle => candle[1]),
                        high = inRange.Select(candle => candle[2]),
                        low = inRange.Select(candle => candle[3]),
                        close = inRange.Select(candle => candle[4]),
                        volume = inRange.Select(candle => (long?)candle[5])
                    }
                }
            },
            events = new { splits }
        };
    }

    private static double? Number(string field) =>
        field.Length == 0 ? null : double.Parse(field, CultureInfo.InvariantCulture);
}
