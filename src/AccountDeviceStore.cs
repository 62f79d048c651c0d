namespace SymbolTracker;

/// <summary>
/// One random key per installation, kept in the data folder, that tells the gateway which PC a
/// sign-in comes from.
/// </summary>
public static class AccountDeviceStore
{
    private static string KeyPath => Path.Combine(AppDataPaths.DataDirectory, "device-key.txt");

    public static string GetOrCreateDeviceKey()
    {
        if (File.Exists(KeyPath))
        {
            var stored = File.ReadAllText(KeyPath).Trim();
            if (stored.Length > 0)
            {
                return stored;
            }
        }

        var key = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(AppDataPaths.DataDirectory);
        File.WriteAllText(KeyPath, key);
        return key;
    }
}
