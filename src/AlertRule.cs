using System.ComponentModel;
using System.Text.Json.Serialization;
using SymbolTracker.Localization;

namespace SymbolTracker;

/// <summary>
/// One alert, saved in config.json. Symbol "*" applies to every symbol; IsActive is worked out
/// after each refresh and is not saved.
/// </summary>
public sealed class AlertRule : INotifyPropertyChanged
{
    private bool _isActive;

    public event PropertyChangedEventHandler? PropertyChanged;

    public static string AnySymbolDisplayName => LocalizationManager.Get("AnySymbol");

    public string Symbol { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public AlertType Type { get; set; }

    /// <summary>
    /// Empty for earnings alerts.
    /// </summary>
    public string Period { get; set; } = string.Empty;

    public AlertCondition Condition { get; set; }

    /// <summary>
    /// A percentage for price alerts, a lead time in EarningsUnit for earnings alerts.
    /// </summary>
    public double Threshold { get; set; }

    public EarningsLeadTimeUnit EarningsUnit { get; set; }

    public string Color { get; set; } = string.Empty;

    public bool ShowPopup { get; set; }

    public bool PortfolioSymbolsOnly { get; set; }

    public bool IsEnabled { get; set; } = true;

    [JsonIgnore]
    public bool AppliesToAnySymbol => string.Equals(Symbol, "*", StringComparison.Ordinal);

    [JsonIgnore]
    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive == value)
            {
                return;
            }

            _isActive = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive)));
        }
    }
}

public sealed record AlertColorOption(string Hex)
{
    public static IReadOnlyList<AlertColorOption> CreateDefaults() =>
    [
        new("#FFF59D"),
        new("#FFCC80"),
        new("#90CAF9"),
        new("#CE93D8"),
        new("#F48FB1"),
        new("#80DEEA"),
        new("#D7CCC8")
    ];
}

public sealed record EarningsLeadTimeUnitOption(EarningsLeadTimeUnit Unit)
{
    public string DisplayName => LocalizationManager.Get(Unit == EarningsLeadTimeUnit.Hours ? "Hours" : "Days");

    public static IReadOnlyList<EarningsLeadTimeUnitOption> CreateDefaults() =>
        [new(EarningsLeadTimeUnit.Hours), new(EarningsLeadTimeUnit.Days)];
}
