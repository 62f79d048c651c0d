/*
 * Shows, adds and deletes alert rules in an observable collection handed in by the caller; the
 * grid binds to that same collection, so every add or remove here is what the caller sees. The
 * constructor filters the symbol list, gives each existing rule a display name, fills the grid and
 * combo boxes, and puts an any-symbol "*" entry first. Every selection change goes through
 * UpdateThresholdFromCurrentData, which prefills the threshold box. AddAlert_Click checks the
 * optional licence callbacks, validates the inputs in a fixed order, appends one rule and resets
 * part of the form.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SymbolTracker.Localization;

namespace SymbolTracker;

public partial class AlertsWindow : Window
{
    /// <summary>
    /// Shared with the caller and bound to AlertsGrid, so it is only mutated through Add and Remove
    /// and never replaced.
    /// </summary>
    private readonly ObservableCollection<AlertRule> _alerts;
    /// <summary>
    /// When this returns false, _offerProUpgrade is asked with a prompt, and only a true answer
    /// lets the add go on; the defaults allow every add and decline every offer.
    /// </summary>
    private readonly Func<bool> _canAddAlerts;
    private readonly Func<string, bool> _offerProUpgrade;

    public AlertsWindow(
        IEnumerable<SymbolItem> symbols,
        IEnumerable<string> periods,
        ObservableCollection<AlertRule> alerts,
        Func<bool>? canAddAlerts = null,
        Func<string, bool>? offerProUpgrade = null)
    {
        InitializeComponent();
        LocalizationManager.ApplyFlowDirection(this);
        ApplyLocalizedStaticUi();
        _alerts = alerts;
        _canAddAlerts = canAddAlerts ?? (() => true);
        _offerProUpgrade = offerProUpgrade ?? (_ => false);

        // Drops blank symbols and the reserved "*" and "*portfolio*" markers, keeps the first item
        // per symbol ignoring case (so "aapl" and "AAPL" become one entry), then sorts by display
        // name.
        var availableSymbols = symbols
            .Where(item => !string.IsNullOrWhiteSpace(item.Symbol)
                && !string.Equals(item.Symbol, "*", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(item.Symbol, "*portfolio*", StringComparison.OrdinalIgnoreCase))
            .DistinctBy(item => item.Symbol, StringComparer.OrdinalIgnoreCase)
            .OrderBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // ToDictionary throws on duplicate keys; the DistinctBy above uses the same
        // case-insensitive comparer, so the keys here are unique.
        var displayNamesBySymbol = availableSymbols.ToDictionary(
            item => item.Symbol,
            item => item.DisplayName,
            StringComparer.OrdinalIgnoreCase);
        foreach (var alert in _alerts)
        {
            // "*portfolio*" rules and rules flagged AppliesToAnySymbol show the any-symbol label;
            // other rules take the name from the filtered list, or their raw symbol when that
            // symbol is not in it.
            alert.DisplayName = string.Equals(alert.Symbol, "*portfolio*", StringComparison.OrdinalIgnoreCase)
                ? AlertRule.AnySymbolDisplayName
                : alert.AppliesToAnySymbol
                    ? AlertRule.AnySymbolDisplayName
                    : displayNamesBySymbol.TryGetValue(alert.Symbol, out var displayName)
                        ? displayName
                        : alert.Symbol;
        }

        // One extra slot for the "*" entry, which goes first so that SelectFirstItem picks it by
        // default.
        var dropdownSymbols = new List<SymbolItem>(availableSymbols.Length + 1)
        {
            new SymbolItem { Symbol = "*", DisplayName = AlertRule.AnySymbolDisplayName }
        };
        dropdownSymbols.AddRange(availableSymbols);

        AlertsGrid.ItemsSource = _alerts;
        SymbolComboBox.ItemsSource = dropdownSymbols;
        PeriodComboBox.ItemsSource = periods.ToArray();
        ColorComboBox.ItemsSource = AlertColorOption.CreateDefaults();
        EarningsUnitComboBox.ItemsSource = EarningsLeadTimeUnitOption.CreateDefaults();
        SelectFirstItem(SymbolComboBox);
        SelectFirstItem(PeriodComboBox);
        SelectFirstItem(ColorComboBox);
        SelectFirstItem(EarningsUnitComboBox);
        // Called explicitly so the threshold box matches the initial selections.
        UpdateThresholdFromCurrentData();
    }

    private void ApplyLocalizedStaticUi()
    {
        Title = L("AlertsTitle");
        SymbolHeader.Text = L("AlertSymbol");
        AlarmTypeHeader.Text = L("AlarmType");
        PeriodHeader.Text = L("AlertPeriod");
        ConditionHeader.Text = L("AlertCondition");
        ValueHeader.Text = L("AlertValuePercent");
        ColorHeader.Text = L("AlertHighlightColor");
        PricePerformanceTypeItem.Content = L("AlertTypePricePerformance");
        EarningsTypeItem.Content = L("AlertTypeEarnings");
        ConditionGteItem.Content = L("ConditionGte");
        ConditionLteItem.Content = L("ConditionLte");
        AddAlertButton.Content = L("AddAlert");
        ShowPopupCheckBox.Content = L("ShowPopupWhenActive");
        ShowPopupCheckBox.ToolTip = L("ShowPopupTooltip");
        PortfolioOnlyCheckBox.Content = L("PortfolioSymbolsOnly");
        PortfolioOnlyCheckBox.ToolTip = L("PortfolioSymbolsOnlyTooltip");
        EnabledColumn.Header = L("Enabled");
        SymbolColumn.Header = L("AlertSymbol");
        TypeColumn.Header = L("AlarmType");
        PeriodColumn.Header = L("AlertPeriod");
        ConditionColumn.Header = L("AlertCondition");
        ValueColumn.Header = L("AlertValuePercent");
        ColorColumn.Header = L("Color");
        PopupColumn.Header = L("Popup");
        PortfolioOnlyColumn.Header = L("PortfolioOnly");
        ActiveColumn.Header = L("Active");
        DeleteSelectedButton.Content = L("DeleteSelectedAlerts");
        CloseButton.Content = L("Close");
    }

    /// <summary>
    /// Leaves no selection when the source is empty, for example an empty periods sequence, and
    /// AddAlert_Click then rejects price-performance alerts.
    /// </summary>
    private static void SelectFirstItem(System.Windows.Controls.Primitives.Selector selector)
    {
        if (selector.Items.Count > 0)
        {
            selector.SelectedIndex = 0;
        }
    }

    private void AddAlert_Click(object sender, RoutedEventArgs e)
    {
        ValidationText.Text = string.Empty;
        if (!_canAddAlerts())
        {
            // A true answer from the upgrade offer falls through to the normal validation below.
            if (!_offerProUpgrade(L("AddingAlarmsPro")))
            {
                ValidationText.Text = L("AddingAlarmsRequiresPro");
                return;
            }
        }

        // A period is required only for price-performance alerts; earnings rules store an empty
        // period.
        if (SymbolComboBox.SelectedItem is not SymbolItem symbol
            || AlarmTypeComboBox.SelectedItem is not ComboBoxItem selectedType
            || !Enum.TryParse(selectedType.Tag?.ToString(), out AlertType selectedAlertType)
            || (selectedAlertType == AlertType.PricePerformance && PeriodComboBox.SelectedItem is not string))
        {
            ValidationText.Text = L("AddSymbolAndPeriodFirst");
            return;
        }

        // double.TryParse accepts "NaN" and "Infinity", so IsFinite rejects them; earnings lead
        // times must be positive, while a percentage may be zero or negative.
        if (!TryReadThreshold(out var threshold)
            || !double.IsFinite(threshold)
            || (selectedAlertType == AlertType.Earnings && threshold <= 0d))
        {
            ValidationText.Text = selectedAlertType == AlertType.Earnings
                ? L("EnterValidLeadTime")
                : L("EnterValidPercentage");
            ThresholdTextBox.Focus();
            return;
        }

        // Earnings alerts keep this default because their condition box is hidden; for
        // price-performance alerts the TryParse below overwrites it.
        var condition = AlertCondition.GreaterThanOrEqual;
        if (selectedAlertType == AlertType.PricePerformance
            && (ConditionComboBox.SelectedItem is not ComboBoxItem selectedCondition
                || !Enum.TryParse(selectedCondition.Tag?.ToString(), out condition)))
        {
            ValidationText.Text = L("SelectConditionAndColor");
            return;
        }

        if (ColorComboBox.SelectedItem is not AlertColorOption color
            || (selectedAlertType == AlertType.Earnings
                && EarningsUnitComboBox.SelectedItem is not EarningsLeadTimeUnitOption))
        {
            ValidationText.Text = L("SelectConditionAndColor");
            return;
        }

        var anySymbol = string.Equals(symbol.Symbol, "*", StringComparison.OrdinalIgnoreCase);
        var displayName = anySymbol ? AlertRule.AnySymbolDisplayName : symbol.DisplayName;

        // Read whenever the unit box has a selection, whatever the alert type; since the
        // constructor selects its first item, price-performance rules also get that unit.
        var earningsUnitForRule = default(EarningsLeadTimeUnit);
        if (EarningsUnitComboBox.SelectedItem is EarningsLeadTimeUnitOption unitOption)
        {
            earningsUnitForRule = unitOption.Unit;
        }

        _alerts.Add(new AlertRule
        {
            Symbol = symbol.Symbol,
            DisplayName = displayName,
            Type = selectedAlertType,
            Period = selectedAlertType == AlertType.Earnings ? string.Empty : (string)PeriodComboBox.SelectedItem,
            Condition = condition,
            Threshold = threshold,
            EarningsUnit = earningsUnitForRule,
            Color = color.Hex,
            ShowPopup = ShowPopupCheckBox.IsChecked == true,
            PortfolioSymbolsOnly = PortfolioOnlyCheckBox.IsChecked == true
        });

        // Only the checkboxes and the threshold are reset; symbol, type, period and colour stay
        // selected for the next rule.
        ShowPopupCheckBox.IsChecked = false;
        UpdateThresholdFromCurrentData();
        PortfolioOnlyCheckBox.IsChecked = false;
        // The new rule is the last item, so the grid scrolls to it.
        AlertsGrid.ScrollIntoView(_alerts[^1]);
    }

    private void DataSelection_Changed(object sender, SelectionChangedEventArgs e) => UpdateThresholdFromCurrentData();

    private void AlarmType_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still loading, when later named controls are
        // not yet assigned; IsInitialized skips those calls.
        if (!IsInitialized
            || AlarmTypeComboBox.SelectedItem is not ComboBoxItem selectedType
            || !Enum.TryParse(selectedType.Tag?.ToString(), out AlertType selectedAlertType))
        {
            return;
        }

        var isEarnings = selectedAlertType == AlertType.Earnings;
        PeriodComboBox.Visibility = isEarnings ? Visibility.Collapsed : Visibility.Visible;
        ConditionComboBox.Visibility = isEarnings ? Visibility.Collapsed : Visibility.Visible;
        EarningsUnitComboBox.Visibility = isEarnings ? Visibility.Visible : Visibility.Collapsed;
        PeriodHeader.Text = isEarnings ? string.Empty : L("AlertPeriod");
        ConditionHeader.Text = isEarnings ? L("LeadTimeUnit") : L("AlertCondition");
        ValueHeader.Text = isEarnings ? L("LeadTime") : L("AlertValuePercent");
        if (isEarnings)
        {
            // Switching to earnings always overwrites the box with 24, which the update below
            // keeps because it is positive.
            ThresholdTextBox.Text = "24";
        }
        UpdateThresholdFromCurrentData();
    }

    private void UpdateThresholdFromCurrentData()
    {
        // The combo item's Tag is compared with the enum name "Earnings" by ordinal string
        // comparison.
        if (AlarmTypeComboBox.SelectedItem is ComboBoxItem selectedType
            && string.Equals(selectedType.Tag?.ToString(), nameof(AlertType.Earnings), StringComparison.Ordinal))
        {
            // Keeps a positive lead time the user typed and replaces anything else, so "12" stays
            // but "-3" or "abc" becomes "24".
            if (string.IsNullOrWhiteSpace(ThresholdTextBox.Text)
                || !TryReadThreshold(out var existingHours)
                || existingHours <= 0d)
            {
                ThresholdTextBox.Text = "24";
            }
            return;
        }

        // Prefills the symbol's current percentage for the chosen period when it is a non-null
        // double; 3.456 shows as "3.46" in en-US and "3,46" in de-DE.
        if (SymbolComboBox.SelectedItem is SymbolItem symbol
            && !string.Equals(symbol.Symbol, "*", StringComparison.OrdinalIgnoreCase)
            && PeriodComboBox.SelectedItem is string period
            && symbol.Percentages.TryGetValue(period, out var value)
            && value is double percentage)
        {
            ThresholdTextBox.Text = percentage.ToString("0.00", CultureInfo.CurrentCulture);
            return;
        }

        // The any-symbol entry and missing data both leave the box empty.
        ThresholdTextBox.Clear();
    }

    /// <summary>
    /// Tries the current culture first, then the invariant one; in de-DE "1.5" fails the first
    /// parse because Float excludes thousands separators, then parses as 1.5.
    /// </summary>
    private bool TryReadThreshold(out double threshold) =>
        double.TryParse(ThresholdTextBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out threshold) ||
        double.TryParse(ThresholdTextBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out threshold);

    private void DeleteSelected_Click(object sender, RoutedEventArgs e)
    {
        // ToArray takes a snapshot because removing a rule from the bound collection changes
        // SelectedItems while it is being enumerated.
        foreach (var selectedAlert in AlertsGrid.SelectedItems.OfType<AlertRule>().ToArray())
        {
            _alerts.Remove(selectedAlert);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Short form for localized string lookups used throughout the window.
    /// </summary>
    private static string L(string key) => LocalizationManager.Get(key);
}
