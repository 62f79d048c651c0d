using System.Text.Json;

namespace SymbolTracker;

/// <summary>
/// The signed-in session, kept as JSON in the data folder.
/// </summary>
public static class AccountSessionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string SessionPath => Path.Combine(AppDataPaths.DataDirectory, "account-session.json");

    /// <summary>
    /// Null when no session is stored or the file cannot be read.
    /// </summary>
    public static StoredAccountSession? Load()
    {
        try
        {
            return File.Exists(SessionPath)
                ? JsonSerializer.Deserialize<StoredAccountSession>(File.ReadAllText(SessionPath), JsonOptions)
                : null;
        }
        catch
        {
            return null;
        }
    }

    public static void Save(StoredAccountSession session)
    {
        Directory.CreateDirectory(AppDataPaths.DataDirectory);
        File.WriteAllText(SessionPath, JsonSerializer.Serialize(session, JsonOptions));
    }

    public static void Clear()
    {
        if (File.Exists(SessionPath))
        {
            File.Delete(SessionPath);
        }
    }
}
