/*
 * Persists which EULA version was accepted, when, and whether that acceptance reached the server,
 * as an indented JSON file in the given app directory. Each write first loads the current record,
 * changes its fields and rewrites the whole file. Reads never throw for a missing, unreadable or
 * malformed file. They yield an empty record instead, which HasAcceptedVersion treats as not
 * accepted.
 */
using System.IO;
using System.Text.Json;

namespace SymbolTracker.Legal;

public sealed class LegalAcceptanceRecord
{
    public int? AcceptedEulaVersion { get; set; }

    public DateTimeOffset? AcceptedEulaAt { get; set; }

    public bool SyncedToServer { get; set; }
}

public static class LegalAcceptanceStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public static string GetStorePath(string appBaseDirectory)
        => Path.Combine(appBaseDirectory, "legal-acceptance.json");

    public static bool HasAcceptedVersion(string appBaseDirectory, int requiredEulaVersion)
    {
        var record = Load(appBaseDirectory);
        // A newer acceptance satisfies an older requirement. For example, accepted 3 with required
        // 2 returns true, and no recorded version returns false.
        return record.AcceptedEulaVersion.HasValue &&
               record.AcceptedEulaVersion.Value >= requiredEulaVersion;
    }

    public static LegalAcceptanceRecord Load(string appBaseDirectory)
    {
        var path = GetStorePath(appBaseDirectory);
        if (!File.Exists(path))
        {
            return new LegalAcceptanceRecord();
        }

        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<LegalAcceptanceRecord>(json, JsonOptions)
                ?? new LegalAcceptanceRecord();
        }
        catch
        {
            // Any read or parse failure is handled like a missing file, so a corrupt store makes
            // HasAcceptedVersion report false.
            return new LegalAcceptanceRecord();
        }
    }

    public static void SaveAcceptedEula(string appBaseDirectory, int eulaVersion, bool syncedToServer = false)
    {
        var path = GetStorePath(appBaseDirectory);
        var record = Load(appBaseDirectory);
        record.AcceptedEulaVersion = eulaVersion;
        record.AcceptedEulaAt = DateTimeOffset.UtcNow;
        record.SyncedToServer = syncedToServer;

        var json = JsonSerializer.Serialize(record, JsonOptions);
        File.WriteAllText(path, json);
    }

    public static void MarkSynced(string appBaseDirectory, bool synced)
    {
        var path = GetStorePath(appBaseDirectory);
        // This only updates an existing file. With no file present, the sync flag is not recorded
        // at all.
        if (!File.Exists(path))
        {
            return;
        }

        var record = Load(appBaseDirectory);
        record.SyncedToServer = synced;
        File.WriteAllText(path, JsonSerializer.Serialize(record, JsonOptions));
    }
}
