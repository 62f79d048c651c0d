/*
 * Keeps a SQLite cache of per-symbol market data: hourly candles, splits, the latest quote, live
 * price samples and a UTC offset. The constructor builds one connection string and creates the
 * schema, so the tables exist before any public call. Each public method opens its own short-lived
 * connection. Upsert writes one download inside a single transaction, then trims rows that fall
 * outside a history window measured back from the newest timestamp in that download. Load reads a
 * symbol back in timestamp order, and GetCoverage reports the symbol's candle time span. Rows
 * removed by pruning or DeleteSymbol leave free pages, which CompactIfNeeded reclaims once they
 * pass a threshold.
 */
using Microsoft.Data.Sqlite;

namespace SymbolTracker;

public sealed class MarketDataCache
{
    private const double CompactionFreePageThreshold = 0.2;

    /// <summary>
    /// Built once in the constructor. OpenConnection uses it for every connection, so all methods
    /// reach the same file with the same open and cache modes.
    /// </summary>
    private readonly string _connectionString;

    public MarketDataCache(string databasePath)
    {
        // Registers the native SQLite provider; it has to run before the first connection opens,
        // and Initialize opens one a few lines below.
        SQLitePCL.Batteries_V2.Init();
        // ReadWriteCreate creates the database file if it is missing. Shared cache lets
        // connections from this process share one page cache.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        }.ToString();

        // Runs the schema script before the constructor returns, so queries in the public methods
        // never hit a missing table.
        Initialize();
    }

    public CacheCoverage? GetCoverage(string symbol)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT MIN(Timestamp), MAX(Timestamp)
            FROM HourlyCandles
            WHERE Symbol = $symbol;
            """;
        command.Parameters.AddWithValue("$symbol", symbol);

        using SqliteDataReader reader = command.ExecuteReader();
        // MIN and MAX over zero matching rows still return one row, holding NULLs, so the IsDBNull
        // checks are what return null for a symbol with no candles. Coverage looks only at
        // candles, not at splits or quotes.
        return reader.Read() && !reader.IsDBNull(0) && !reader.IsDBNull(1)
            ? new CacheCoverage(reader.GetInt64(0), reader.GetInt64(1))
            : null;
    }

    /// <summary>
    /// Every write below shares one transaction, so a download is stored whole or not at all. If an
    /// exception escapes before Commit, disposing the transaction rolls it back.
    /// </summary>
    public void Upsert(string symbol, ChartDownload download)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();

        using (SqliteCommand candleCommand = connection.CreateCommand())
        {
            candleCommand.Transaction = transaction;
            candleCommand.CommandText = """
                INSERT INTO HourlyCandles
                    (Symbol, Timestamp, Open, High, Low, Close, Volume)
                VALUES
                    ($symbol, $timestamp, $open, $high, $low, $close, $volume)
                ON CONFLICT(Symbol, Timestamp) DO UPDATE SET
                    Open = excluded.Open,
                    High = excluded.High,
                    Low = excluded.Low,
                    Close = excluded.Close,
                    Volume = excluded.Volume;
                """;

            // Parameters are created once and reused for every row; only their values change
            // inside the loop.
            SqliteParameter symbolParameter = candleCommand.Parameters.Add("$symbol", SqliteType.Text);
            SqliteParameter timestampParameter = candleCommand.Parameters.Add("$timestamp", SqliteType.Integer);
            SqliteParameter openParameter = candleCommand.Parameters.Add("$open", SqliteType.Real);
            SqliteParameter highParameter = candleCommand.Parameters.Add("$high", SqliteType.Real);
            SqliteParameter lowParameter = candleCommand.Parameters.Add("$low", SqliteType.Real);
            SqliteParameter closeParameter = candleCommand.Parameters.Add("$close", SqliteType.Real);
            SqliteParameter volumeParameter = candleCommand.Parameters.Add("$volume", SqliteType.Integer);

            symbolParameter.Value = symbol;
            // The ON CONFLICT clause depends on the (Symbol, Timestamp) primary key, so
            // downloading an overlapping range updates existing candles instead of adding
            // duplicates.
            foreach (HourlyCandle candle in download.Candles)
            {
                timestampParameter.Value = candle.Timestamp;
                // DbValue turns a missing price into DBNull. Because the conflict update copies
                // excluded values, a re-downloaded candle with a null field overwrites a
                // previously stored number with NULL.
                openParameter.Value = DbValue(candle.Open);
                highParameter.Value = DbValue(candle.High);
                lowParameter.Value = DbValue(candle.Low);
                closeParameter.Value = DbValue(candle.Close);
                volumeParameter.Value = DbValue(candle.Volume);
                candleCommand.ExecuteNonQuery();
            }
        }

        using (SqliteCommand splitCommand = connection.CreateCommand())
        {
            splitCommand.Transaction = transaction;
            splitCommand.CommandText = """
                INSERT INTO Splits
                    (Symbol, Timestamp, Numerator, Denominator)
                VALUES
                    ($symbol, $timestamp, $numerator, $denominator)
                ON CONFLICT(Symbol, Timestamp) DO UPDATE SET
                    Numerator = excluded.Numerator,
                    Denominator = excluded.Denominator;
                """;

            SqliteParameter symbolParameter = splitCommand.Parameters.Add("$symbol", SqliteType.Text);
            SqliteParameter timestampParameter = splitCommand.Parameters.Add("$timestamp", SqliteType.Integer);
            SqliteParameter numeratorParameter = splitCommand.Parameters.Add("$numerator", SqliteType.Real);
            SqliteParameter denominatorParameter = splitCommand.Parameters.Add("$denominator", SqliteType.Real);

            symbolParameter.Value = symbol;
            foreach (SplitEvent split in download.Splits)
            {
                timestampParameter.Value = split.Timestamp;
                // Split fields are not nullable here, so they go in directly and match the NOT
                // NULL columns.
                numeratorParameter.Value = split.Numerator;
                denominatorParameter.Value = split.Denominator;
                splitCommand.ExecuteNonQuery();
            }
        }

        if (download.LatestQuote is { } quote)
        {
            using (SqliteCommand quoteCommand = connection.CreateCommand())
            {
                quoteCommand.Transaction = transaction;
                // The WHERE clause keeps a newer stored quote. For example, if the stored
                // timestamp is 1000, an incoming quote at 990 changes nothing, while one at 1000
                // replaces the price.
                quoteCommand.CommandText = """
                    INSERT INTO LatestQuotes (Symbol, Timestamp, Price)
                    VALUES ($symbol, $timestamp, $price)
                    ON CONFLICT(Symbol) DO UPDATE SET
                        Timestamp = excluded.Timestamp,
                        Price = excluded.Price
                    WHERE excluded.Timestamp >= LatestQuotes.Timestamp;
                    """;
                quoteCommand.Parameters.AddWithValue("$symbol", symbol);
                quoteCommand.Parameters.AddWithValue("$timestamp", quote.Timestamp);
                quoteCommand.Parameters.AddWithValue("$price", quote.Price);
                quoteCommand.ExecuteNonQuery();
            }

            using SqliteCommand liveSampleCommand = connection.CreateCommand();
            liveSampleCommand.Transaction = transaction;
            liveSampleCommand.CommandText = """
                INSERT INTO LivePriceSamples (Symbol, Timestamp, Price)
                VALUES ($symbol, $timestamp, $price)
                ON CONFLICT(Symbol, Timestamp) DO UPDATE SET
                    Price = excluded.Price;
                """;
            liveSampleCommand.Parameters.AddWithValue("$symbol", symbol);
            liveSampleCommand.Parameters.AddWithValue("$timestamp", quote.Timestamp);
            liveSampleCommand.Parameters.AddWithValue("$price", quote.Price);
            liveSampleCommand.ExecuteNonQuery();
        }

        // Written only when the download carries an offset; a download without one leaves the
        // stored offset as it was.
        if (download.UtcOffsetSeconds is { } utcOffsetSeconds)
        {
            using SqliteCommand metadataCommand = connection.CreateCommand();
            metadataCommand.Transaction = transaction;
            metadataCommand.CommandText = """
                INSERT INTO SymbolMetadata (Symbol, UtcOffsetSeconds)
                VALUES ($symbol, $utcOffsetSeconds)
                ON CONFLICT(Symbol) DO UPDATE SET
                    UtcOffsetSeconds = excluded.UtcOffsetSeconds;
                """;
            metadataCommand.Parameters.AddWithValue("$symbol", symbol);
            metadataCommand.Parameters.AddWithValue("$utcOffsetSeconds", utcOffsetSeconds);
            metadataCommand.ExecuteNonQuery();
        }

        // Takes the newest timestamp across the quote and all candles; splits are not considered.
        // If there is no quote and no candles, this stays null and the pruning step is skipped.
        long? newestTimestamp = download.LatestQuote?.Timestamp;
        foreach (HourlyCandle candle in download.Candles)
        {
            newestTimestamp = newestTimestamp is { } current
                ? Math.Max(current, candle.Timestamp)
                : candle.Timestamp;
        }

        if (newestTimestamp is { } newest)
        {
            using SqliteCommand pruneCommand = connection.CreateCommand();
            pruneCommand.Transaction = transaction;
            // The deletes cover every stored row for the symbol, not just the rows in this
            // download. LatestQuotes and SymbolMetadata are never pruned.
            pruneCommand.CommandText = """
                DELETE FROM HourlyCandles
                WHERE Symbol = $symbol
                  AND Timestamp < $oldestTimestamp;

                DELETE FROM Splits
                WHERE Symbol = $symbol
                  AND Timestamp < $oldestTimestamp;

                DELETE FROM LivePriceSamples
                WHERE Symbol = $symbol
                  AND Timestamp < $oldestTimestamp;
                """;
            pruneCommand.Parameters.AddWithValue("$symbol", symbol);
            // The cutoff subtracts the history window in seconds, so timestamps are treated as
            // seconds. For example, a 30-day window with a newest time of 5,000,000 gives a cutoff
            // of 5,000,000 − 2,592,000 = 2,408,000.
            pruneCommand.Parameters.AddWithValue(
                "$oldestTimestamp",
                newest - (long)TimeSpan.FromDays(MarketDataService.HistoryDays).TotalSeconds);
            // One command holds three statements, and ExecuteNonQuery runs them in order inside
            // the same transaction.
            pruneCommand.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Removes the symbol from all five tables in one transaction. The freed pages stay in the file
    /// until CompactIfNeeded reclaims them.
    /// </summary>
    public void DeleteSymbol(string symbol)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            DELETE FROM HourlyCandles WHERE Symbol = $symbol;
            DELETE FROM Splits WHERE Symbol = $symbol;
            DELETE FROM LatestQuotes WHERE Symbol = $symbol;
            DELETE FROM LivePriceSamples WHERE Symbol = $symbol;
            DELETE FROM SymbolMetadata WHERE Symbol = $symbol;
            """;
        command.Parameters.AddWithValue("$symbol", symbol);
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    // Cache pruning leaves freed pages as free space. Once a fifth of the
    // database's pages are free, reclaim it with VACUUM, then fold the WAL
    // into the main file.
    public bool CompactIfNeeded()
    {
        using SqliteConnection connection = OpenConnection();
        long pageCount = ReadPragmaInt64(connection, "page_count");
        long freelistCount = ReadPragmaInt64(connection, "freelist_count");
        // The pageCount check avoids dividing by zero. For example, with 1000 pages, 199 free
        // pages gives 0.199 and returns false, while 200 free pages gives 0.2 and compacts.
        if (pageCount == 0 || freelistCount / (double)pageCount < CompactionFreePageThreshold)
        {
            return false;
        }

        // This connection has no open transaction, which VACUUM needs, because SQLite refuses to
        // VACUUM inside a transaction.
        using (SqliteCommand vacuumCommand = connection.CreateCommand())
        {
            vacuumCommand.CommandText = "VACUUM;";
            vacuumCommand.ExecuteNonQuery();
        }

        using SqliteCommand checkpointCommand = connection.CreateCommand();
        // In WAL mode the rewritten pages from VACUUM land in the WAL first. TRUNCATE copies them
        // into the main file and resets the WAL file to zero length.
        checkpointCommand.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
        checkpointCommand.ExecuteNonQuery();
        return true;
    }

    /// <summary>
    /// For an unknown symbol this returns empty lists and null values rather than failing. Each
    /// list comes back ordered by timestamp, as the queries specify.
    /// </summary>
    public CachedMarketData Load(string symbol)
    {
        using SqliteConnection connection = OpenConnection();

        var candles = new List<HourlyCandle>();
        using (SqliteCommand candleCommand = connection.CreateCommand())
        {
            candleCommand.CommandText = """
                SELECT Timestamp, Open, High, Low, Close, Volume
                FROM HourlyCandles
                WHERE Symbol = $symbol
                ORDER BY Timestamp;
                """;
            candleCommand.Parameters.AddWithValue("$symbol", symbol);

            using SqliteDataReader reader = candleCommand.ExecuteReader();
            while (reader.Read())
            {
                // The candle value columns are nullable, so they go through the nullable readers.
                // The timestamp column is NOT NULL and is read directly.
                candles.Add(new HourlyCandle(
                    reader.GetInt64(0),
                    ReadNullableDouble(reader, 1),
                    ReadNullableDouble(reader, 2),
                    ReadNullableDouble(reader, 3),
                    ReadNullableDouble(reader, 4),
                    ReadNullableLong(reader, 5)));
            }
        }

        var splits = new List<SplitEvent>();
        using (SqliteCommand splitCommand = connection.CreateCommand())
        {
            splitCommand.CommandText = """
                SELECT Timestamp, Numerator, Denominator
                FROM Splits
                WHERE Symbol = $symbol
                ORDER BY Timestamp;
                """;
            splitCommand.Parameters.AddWithValue("$symbol", symbol);

            using SqliteDataReader reader = splitCommand.ExecuteReader();
            while (reader.Read())
            {
                // Split columns are NOT NULL, so GetDouble is safe here without a null check.
                splits.Add(new SplitEvent(
                    reader.GetInt64(0),
                    reader.GetDouble(1),
                    reader.GetDouble(2)));
            }
        }

        LatestQuote? latestQuote = null;
        using (SqliteCommand quoteCommand = connection.CreateCommand())
        {
            quoteCommand.CommandText = """
                SELECT Timestamp, Price
                FROM LatestQuotes
                WHERE Symbol = $symbol;
                """;
            quoteCommand.Parameters.AddWithValue("$symbol", symbol);

            using SqliteDataReader reader = quoteCommand.ExecuteReader();
            if (reader.Read())
            {
                latestQuote = new LatestQuote(reader.GetInt64(0), reader.GetDouble(1));
            }
        }

        int? utcOffsetSeconds = null;
        using (SqliteCommand metadataCommand = connection.CreateCommand())
        {
            metadataCommand.CommandText = """
                SELECT UtcOffsetSeconds
                FROM SymbolMetadata
                WHERE Symbol = $symbol;
                """;
            metadataCommand.Parameters.AddWithValue("$symbol", symbol);
            // ExecuteScalar returns null when no row matches, and the DBNull comparison covers a
            // NULL column value; either way the offset stays null.
            if (metadataCommand.ExecuteScalar() is { } offsetValue
                && offsetValue != DBNull.Value)
            {
                // SQLite hands integers back as 64-bit values, so this narrows the value to int.
                // Convert throws OverflowException if it is outside the int range.
                utcOffsetSeconds = Convert.ToInt32(offsetValue);
            }
        }

        var priceSamples = new List<PriceSample>();
        using (SqliteCommand sampleCommand = connection.CreateCommand())
        {
            sampleCommand.CommandText = """
                SELECT Timestamp, Price
                FROM LivePriceSamples
                WHERE Symbol = $symbol
                ORDER BY Timestamp;
                """;
            sampleCommand.Parameters.AddWithValue("$symbol", symbol);

            using SqliteDataReader reader = sampleCommand.ExecuteReader();
            while (reader.Read())
            {
                priceSamples.Add(new PriceSample(
                    reader.GetInt64(0),
                    reader.GetDouble(1)));
            }
        }

        return new CachedMarketData(candles, splits, priceSamples, latestQuote, utcOffsetSeconds);
    }

    private void Initialize()
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // Both WAL mode and the IF NOT EXISTS tables persist in the file, so running this on every
        // construction is repeatable. The primary keys are what the ON CONFLICT targets in Upsert
        // refer to; SQLite rejects an upsert whose target matches no unique key.
        command.CommandText = """
            PRAGMA journal_mode = WAL;

            CREATE TABLE IF NOT EXISTS HourlyCandles (
                Symbol TEXT NOT NULL,
                Timestamp INTEGER NOT NULL,
                Open REAL NULL,
                High REAL NULL,
                Low REAL NULL,
                Close REAL NULL,
                Volume INTEGER NULL,
                PRIMARY KEY (Symbol, Timestamp)
            );

            CREATE TABLE IF NOT EXISTS Splits (
                Symbol TEXT NOT NULL,
                Timestamp INTEGER NOT NULL,
                Numerator REAL NOT NULL,
                Denominator REAL NOT NULL,
                PRIMARY KEY (Symbol, Timestamp)
            );

            CREATE TABLE IF NOT EXISTS LatestQuotes (
                Symbol TEXT NOT NULL PRIMARY KEY,
                Timestamp INTEGER NOT NULL,
                Price REAL NOT NULL
            );

            CREATE TABLE IF NOT EXISTS LivePriceSamples (
                Symbol TEXT NOT NULL,
                Timestamp INTEGER NOT NULL,
                Price REAL NOT NULL,
                PRIMARY KEY (Symbol, Timestamp)
            );

            CREATE TABLE IF NOT EXISTS SymbolMetadata (
                Symbol TEXT NOT NULL PRIMARY KEY,
                UtcOffsetSeconds INTEGER NOT NULL
            );
            """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The caller owns the returned open connection; each caller here wraps it in a using
    /// declaration.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private static long ReadPragmaInt64(SqliteConnection connection, string pragmaName)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = $"PRAGMA {pragmaName};";
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Returns the boxed value, or DBNull for a missing one, because ADO.NET parameters need
    /// DBNull, not null, to store SQL NULL. Upsert uses it for the nullable price and volume
    /// fields.
    /// </summary>
    private static object DbValue<T>(T? value) where T : struct =>
        value is { } actual ? actual : DBNull.Value;

    /// <summary>
    /// Mirrors DbValue when reading: a NULL column becomes a null double instead of making
    /// GetDouble throw.
    /// </summary>
    private static double? ReadNullableDouble(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetDouble(ordinal);

    /// <summary>
    /// Same as above for the nullable volume column, which is read as a 64-bit integer.
    /// </summary>
    private static long? ReadNullableLong(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal);
}
