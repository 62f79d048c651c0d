using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SymbolTracker;

/// <summary>
/// config.json in the data folder. Keys the app does not model, such as GatewayBaseUrl and
/// UseLocalGateway, are read into ExtensionData and written back unchanged.
/// </summary>
public sealed class AppConfig
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// A supported two-letter code, or "" for the system default.
    /// </summary>
    public string Language { get; set; } = string.Empty;

    public ObservableCollection<SymbolItem> Symbols { get; set; } = [];

    public List<string> Categories { get; set; } = [];

    public List<string> Periods { get; set; } = [.. PerformanceCalculator.DefaultPeriods];

    public ObservableCollection<AlertRule> Alerts { get; set; } = [];

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    /// <summary>
    /// A missing file gives the defaults; a file that cannot be read or parsed throws.
    /// </summary>
    public static AppConfig Load(string path) =>
        File.Exists(path)
            ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), JsonOptions) ?? new AppConfig()
            : new AppConfig();

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }
}
