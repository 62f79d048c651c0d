/*
 * A dialog that collects a start date and an optional end date, checks them against today and a
 * maximum age, then awaits a calculation delegate supplied by the caller and shows what it
 * returns. The constructor limits both pickers to the last maximumAgeYears years and preselects
 * one month ago through today. Only a combo item tagged "between" enables the end date. Otherwise
 * the delegate receives a null end, which means "until now". The result is untyped: a double is
 * shown as a coloured signed percentage, null as a waiting message, and strings are mostly shown
 * as they are.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SymbolTracker;

public partial class CustomPeriodWindow : Window
{
    /// <summary>
    /// Used both for the picker bounds set at construction and for the earliest-date check in
    /// Calculate_Click, which recomputes the bound from the date at click time.
    /// </summary>
    private readonly int _maximumAgeYears;
    /// <summary>
    /// Called with the start date and either an end date or null. The runtime type of its result
    /// decides how Calculate_Click renders it.
    /// </summary>
    private readonly Func<DateOnly, DateOnly?, Task<object?>> _calculate;

    public CustomPeriodWindow(
        string symbolDisplayName,
        int maximumAgeYears,
        Func<DateOnly, DateOnly?, Task<object?>> calculate)
    {
        _maximumAgeYears = maximumAgeYears;
        _calculate = calculate;
        // Named controls exist only after this call, so every control access below must come after
        // it.
        InitializeComponent();
        Localization.LocalizationManager.ApplyFlowDirection(this);
        ApplyLocalizedUi();
        SymbolText.Text = symbolDisplayName;

        var today = DateTime.Today;
        // With maximumAgeYears of 5, the calendars show dates from five years before today up to
        // today.
        var earliest = today.AddYears(-maximumAgeYears);
        StartDatePicker.DisplayDateStart = earliest;
        StartDatePicker.DisplayDateEnd = today;
        StartDatePicker.SelectedDate = today.AddMonths(-1);
        EndDatePicker.DisplayDateStart = earliest;
        EndDatePicker.DisplayDateEnd = today;
        EndDatePicker.SelectedDate = today;
        // Syncs the end picker's enabled state with whichever period type the XAML preselects.
        UpdateEndDateControls();
    }

    private void ApplyLocalizedUi()
    {
        Title = Localization.LocalizationManager.Get("CustomPeriodCalculationTitle");
        TitleText.Text = Title;
        PeriodTypeLabel.Text = Localization.LocalizationManager.Get("PeriodType");
        FromDateItem.Content = Localization.LocalizationManager.Get("FromDateUntilNow");
        BetweenDatesItem.Content = Localization.LocalizationManager.Get("BetweenTwoDates");
        StartDateLabel.Text = Localization.LocalizationManager.Get("StartDate");
        EndDateLabel.Text = Localization.LocalizationManager.Get("EndDateInclusive");
        ResultLabel.Text = Localization.LocalizationManager.Get("Result");
        CloseButton.Content = Localization.LocalizationManager.Get("Close");
        CalculateButton.Content = Localization.LocalizationManager.Get("Calculate");
    }

    private void PeriodType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateEndDateControls();
        // This handler can run while the XAML is still loading, before ResultCard is assigned, so
        // the null check is needed.
        if (ResultCard is not null)
        {
            // A selection change after a calculation invalidates the displayed result.
            ResultCard.Visibility = Visibility.Collapsed;
        }
    }

    private void UpdateEndDateControls()
    {
        // Same guard for selection events that fire before these later-declared controls are
        // created.
        if (EndDatePicker is null || EndDateLabel is null)
            return;

        // Matches only a ComboBoxItem whose Tag is the string "between". Any other item, or no
        // selection, counts as "from date until now".
        var isBetween = PeriodTypeComboBox.SelectedItem is ComboBoxItem
        {
            Tag: "between"
        };
        EndDatePicker.IsEnabled = isBetween;
        EndDateLabel.IsEnabled = isBetween;
    }

    private async void Calculate_Click(object sender, RoutedEventArgs e)
    {
        // Earlier messages and results are cleared first, so a failed check never leaves a stale
        // result visible.
        ValidationText.Text = string.Empty;
        ResultCard.Visibility = Visibility.Collapsed;

        if (StartDatePicker.SelectedDate is null)
        {
            ValidationText.Text = Localization.LocalizationManager.Get("SelectStartDate");
            return;
        }

        var startDate = DateOnly.FromDateTime(StartDatePicker.SelectedDate.Value);
        var isBetween = PeriodTypeComboBox.SelectedItem is ComboBoxItem
        {
            Tag: "between"
        };
        DateOnly? endDate = null;
        if (isBetween)
        {
            if (EndDatePicker.SelectedDate is null)
            {
                ValidationText.Text = Localization.LocalizationManager.Get("SelectEndDate");
                return;
            }

            endDate = DateOnly.FromDateTime(EndDatePicker.SelectedDate.Value);
            if (endDate.Value < startDate)
            {
                ValidationText.Text = Localization.LocalizationManager.Get("EndDateAfterStart");
                return;
            }
        }

        var today = DateOnly.FromDateTime(DateTime.Today);
        // When endDate is null the lifted comparison is false, so in "until now" mode only the
        // start date is checked.
        if (startDate > today || endDate > today)
        {
            ValidationText.Text = Localization.LocalizationManager.Get("CustomDatesNotFuture");
            return;
        }

        // The end date needs no check here, because it has already been shown to be on or after
        // the start date. A start exactly on the earliest date is accepted.
        var earliest = today.AddYears(-_maximumAgeYears);
        if (startDate < earliest)
        {
            ValidationText.Text = Localization.LocalizationManager.Format("CustomDatesEarliest", earliest.ToDateTime(TimeOnly.MinValue));
            return;
        }

        // Both buttons are disabled while awaiting, so the user can neither start a second
        // calculation nor close the window mid-call. The finally block restores them even if the
        // delegate throws.
        CalculateButton.IsEnabled = false;
        CloseButton.IsEnabled = false;
        CalculateButton.Content = Localization.LocalizationManager.Get("Calculating");
        try
        {
            var result = await _calculate(startDate, endDate);
            ResultText.Foreground = SystemColors.ControlTextBrush;
            ResultText.FontSize = result is double ? 28 : 15;
            // Cases are tried in order. A double like 3.456 becomes "+3.46%" and -1.2 becomes
            // "-1.20%". The literal "N/A" passes through, an empty string maps to the unavailable
            // text, and any other string is shown verbatim. Any other type also falls back to the
            // unavailable text.
            ResultText.Text = result switch
            {
                double change => change.ToString("+0.00;-0.00;0.00", Localization.LocalizationManager.EffectiveCulture) + "%",
                null => Localization.LocalizationManager.Get("AwaitingMarketSession"),
                "N/A" => "N/A",
                "" => Localization.LocalizationManager.Get("CustomPeriodUnavailable"),
                string message => message,
                _ => Localization.LocalizationManager.Get("CustomPeriodUnavailable")
            };
            if (result is double numericChange)
            {
                // Positive values are green and negative ones red. Exactly zero keeps the default
                // text colour set above.
                ResultText.Foreground = numericChange > 0
                    ? new SolidColorBrush(Color.FromRgb(22, 101, 52))
                    : numericChange < 0
                        ? new SolidColorBrush(Color.FromRgb(185, 28, 28))
                        : SystemColors.ControlTextBrush;
            }

            ResultCard.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // On failure the result card stays collapsed and only the exception message appears
            // under the form.
            ValidationText.Text = Localization.LocalizationManager.Format(
                "CustomPeriodCalculationFailed",
                ex.Message);
        }
        finally
        {
            CalculateButton.Content = Localization.LocalizationManager.Get("Calculate");
            CalculateButton.IsEnabled = true;
            CloseButton.IsEnabled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
