using System.Text.Json;

namespace SymbolTracker;

public sealed record PendingReleaseNotes(string Version, string Markdown);

/// <summary>
/// Release notes saved before an update restarts the app, kept in the data folder until the
/// version they describe takes them.
/// </summary>
public static class PendingReleaseNotesStore
{
    private static string NotesPath => Path.Combine(AppDataPaths.DataDirectory, "pending-release-notes.json");

    public static bool TrySave(string version, string? markdown)
    {
        try
        {
            Directory.CreateDirectory(AppDataPaths.DataDirectory);
            File.WriteAllText(NotesPath, JsonSerializer.Serialize(new PendingReleaseNotes(version, markdown ?? string.Empty)));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Gives the notes once, and only to the version they were saved for; notes of another version
    /// stay where they are.
    /// </summary>
    public static PendingReleaseNotes? TryTake(string currentVersion)
    {
        try
        {
            if (!File.Exists(NotesPath))
            {
                return null;
            }

            var notes = JsonSerializer.Deserialize<PendingReleaseNotes>(File.ReadAllText(NotesPath));
            if (notes is null || !string.Equals(notes.Version, currentVersion, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            File.Delete(NotesPath);
            return notes;
        }
        catch
        {
            return null;
        }
    }
}
