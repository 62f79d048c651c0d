namespace SymbolTracker;

/// <summary>
/// Resolves the per-user data folder under LocalApplicationData and copies files there from the
/// folder beside the executable.
/// </summary>
internal static class AppDataPaths
{
    /// <summary>
    /// The database's -wal and -shm companions are copied with it, so unflushed SQLite writes are
    /// carried over; they are never copied beside a database already in the data folder.
    /// </summary>
    private static readonly string[] LegacyFileNames =
    [
        "config.json",
        "market-data.db",
        "market-data.db-wal",
        "market-data.db-shm",
        "legal-acceptance.json",
        "legal-cache.json"
    ];

    public static string RootDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SymbolTracker");

    public static string DataDirectory => Path.Combine(RootDirectory, "Data");
    public static string ConfigPath => Path.Combine(DataDirectory, "config.json");
    public static string MarketDataPath => Path.Combine(DataDirectory, "market-data.db");

    public static void InitializeAndMigrateLegacy(string legacyDirectory)
    {
        Directory.CreateDirectory(DataDirectory);

        string sourceDirectory = Path.GetFullPath(legacyDirectory);
        string destinationDirectory = Path.GetFullPath(DataDirectory);
        // When the executable already lives in the data folder there is nothing to migrate; the
        // comparison ignores case and trailing separators.
        if (string.Equals(
            sourceDirectory.TrimEnd(Path.DirectorySeparatorChar),
            destinationDirectory.TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Copy only: the original EXE-adjacent files remain as rollback evidence.
        bool databaseInPlace = File.Exists(MarketDataPath);
        foreach (string fileName in LegacyFileNames)
        {
            if (databaseInPlace && fileName.StartsWith("market-data.db-", StringComparison.Ordinal))
                continue;

            CopyIfMissing(Path.Combine(sourceDirectory, fileName), Path.Combine(destinationDirectory, fileName));
        }
    }

    private static void CopyIfMissing(string sourcePath, string destinationPath)
    {
        // Existing destination files are never overwritten, so running migration again keeps data
        // written since the first copy.
        if (!File.Exists(sourcePath) || File.Exists(destinationPath))
        {
            return;
        }

        // Copying to a unique temp name and then moving means a partial copy never appears under
        // the real name.
        string temporaryPath = destinationPath + "." + Guid.NewGuid().ToString("N") + ".migrating";
        try
        {
            File.Copy(sourcePath, temporaryPath, overwrite: false);
            try
            {
                File.Move(temporaryPath, destinationPath, overwrite: false);
            }
            catch (IOException) when (File.Exists(destinationPath))
            {
                // A concurrent process won the copy race. Preserve it and discard our temp file.
            }
        }
        finally
        {
            // The temp file is removed on success, on a lost race and on a failed copy alike.
            if (File.Exists(temporaryPath))
                File.Delete(temporaryPath);
        }
    }
}
