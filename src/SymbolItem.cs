using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace SymbolTracker;

/// <summary>
/// One tracked symbol. Symbol, name, category and portfolio mark are saved in config.json; the
/// values of the last refresh are not.
/// </summary>
public sealed class SymbolItem : INotifyPropertyChanged
{
    private string _category = string.Empty;
    private bool _isPortfolio;
    private IReadOnlyDictionary<string, double?> _percentages = new Dictionary<string, double?>();
    private DateTimeOffset? _nextEarnings;
    private string? _highlightColor;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Symbol { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Category
    {
        get => _category;
        set => SetField(ref _category, value);
    }

    public bool IsPortfolio
    {
        get => _isPortfolio;
        set => SetField(ref _isPortfolio, value);
    }

    /// <summary>
    /// Period to percentage change; null where the period has no reference price.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, double?> Percentages
    {
        get => _percentages;
        set => SetField(ref _percentages, value);
    }

    [JsonIgnore]
    public DateTimeOffset? NextEarnings
    {
        get => _nextEarnings;
        set => SetField(ref _nextEarnings, value);
    }

    /// <summary>
    /// The colour of the first alert rule this symbol matches, or null.
    /// </summary>
    [JsonIgnore]
    public string? HighlightColor
    {
        get => _highlightColor;
        set => SetField(ref _highlightColor, value);
    }

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
