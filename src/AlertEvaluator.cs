using SymbolTracker.Localization;

namespace SymbolTracker;

/// <summary>
/// Runs the alert rules over the symbols after each refresh: sets IsActive and the rows' colour,
/// and returns the popup lines of the (rule, symbol) pairs that have just started to match.
/// </summary>
public sealed class AlertEvaluator
{
    /// <summary>
    /// Pairs matching at the last evaluation; a pair leaves once it stops matching, which re-arms
    /// its popup.
    /// </summary>
    private HashSet<(AlertRule Rule, string Symbol)> _matching = [];

    public IReadOnlyList<string> Evaluate(IEnumerable<AlertRule> rules, IEnumerable<SymbolItem> symbols, DateTimeOffset now)
    {
        var items = symbols.ToList();
        var matching = new HashSet<(AlertRule Rule, string Symbol)>();
        var popupLines = new List<string>();
        foreach (var item in items)
        {
            item.HighlightColor = null;
        }

        foreach (var rule in rules)
        {
            var active = false;
            foreach (var item in items.Where(item => Matches(rule, item, now)))
            {
                active = true;
                // The first matching rule gives the row its colour.
                item.HighlightColor ??= rule.Color;
                matching.Add((rule, item.Symbol));
                if (rule.ShowPopup && !_matching.Contains((rule, item.Symbol)))
                {
                    popupLines.Add(DescribeMatch(rule, item));
                }
            }

            rule.IsActive = active;
        }

        _matching = matching;
        return popupLines;
    }

    private static bool Matches(AlertRule rule, SymbolItem item, DateTimeOffset now)
    {
        if (!rule.IsEnabled
            || (!rule.AppliesToAnySymbol && !string.Equals(rule.Symbol, item.Symbol, StringComparison.OrdinalIgnoreCase))
            || (rule.PortfolioSymbolsOnly && !item.IsPortfolio))
        {
            return false;
        }

        if (rule.Type == AlertType.Earnings)
        {
            return item.NextEarnings is { } date && date > now && date - now <= LeadTime(rule);
        }

        return item.Percentages.TryGetValue(rule.Period, out var value)
            && value is { } percentage
            && (rule.Condition == AlertCondition.GreaterThanOrEqual
                ? percentage >= rule.Threshold
                : percentage <= rule.Threshold);
    }

    private static TimeSpan LeadTime(AlertRule rule) => rule.EarningsUnit == EarningsLeadTimeUnit.Hours
        ? TimeSpan.FromHours(rule.Threshold)
        : TimeSpan.FromDays(rule.Threshold);

    private static string DescribeMatch(AlertRule rule, SymbolItem item) => rule.Type == AlertType.Earnings
        ? LocalizationManager.Format(
            "EarningsAlertTriggeredLine",
            item.DisplayName,
            item.NextEarnings!.Value.LocalDateTime,
            rule.Threshold,
            new EarningsLeadTimeUnitOption(rule.EarningsUnit).DisplayName)
        : LocalizationManager.Format(
            "AlertTriggeredLine",
            item.DisplayName,
            rule.Period,
            item.Percentages[rule.Period],
            rule.Condition == AlertCondition.GreaterThanOrEqual ? "≥" : "≤",
            rule.Threshold);
}
