/*
 * Keeps the last downloaded legal bundle as indented JSON in the app directory so it can be read
 * back later. Save overwrites the whole file. TryLoad returns null when the file is missing,
 * unreadable or fails to parse, so callers get one signal for every kind of failure.
 */
using System.IO;
using System.Text.Json;

namespace SymbolTracker.Legal;

public static class LegalDocumentCache
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public static string GetCachePath(string appBaseDirectory)
        => Path.Combine(appBaseDirectory, "legal-cache.json");

    public static void Save(string appBaseDirectory, LegalBundleDto bundle)
    {
        var path = GetCachePath(appBaseDirectory);
        var json = JsonSerializer.Serialize(bundle, JsonOptions);
        File.WriteAllText(path, json);
    }

    public static LegalBundleDto? TryLoad(string appBaseDirectory)
    {
        var path = GetCachePath(appBaseDirectory);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<LegalBundleDto>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }
}
