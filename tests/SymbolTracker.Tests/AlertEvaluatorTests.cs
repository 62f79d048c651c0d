using SymbolTracker.Localization;
using Xunit;

namespace SymbolTracker.Tests;

public class AlertEvaluatorTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData(AlertCondition.GreaterThanOrEqual, 4.9, true)]
    [InlineData(AlertCondition.GreaterThanOrEqual, 5.0, true)]
    [InlineData(AlertCondition.GreaterThanOrEqual, 5.1, false)]
    [InlineData(AlertCondition.LessThanOrEqual, 4.9, false)]
    [InlineData(AlertCondition.LessThanOrEqual, 5.0, true)]
    [InlineData(AlertCondition.LessThanOrEqual, 5.1, true)]
    public void PriceRulesCompareThePeriodsPercentageInclusively(AlertCondition condition, double threshold, bool active)
    {
        var rule = PriceRule("AAA", condition, threshold);
        var item = Symbol("AAA", 5.0);

        new AlertEvaluator().Evaluate([rule], [item], Now);

        Assert.Equal(active, rule.IsActive);
        Assert.Equal(active ? rule.Color : null, item.HighlightColor);
    }

    [Fact]
    public void DisabledPortfolioOnlyAndAnySymbolRulesLookAtTheRightSymbols()
    {
        var disabled = PriceRule("AAA", AlertCondition.GreaterThanOrEqual, 1);
        disabled.IsEnabled = false;
        var portfolioOnly = PriceRule("*", AlertCondition.GreaterThanOrEqual, 1);
        portfolioOnly.PortfolioSymbolsOnly = true;
        var anySymbol = PriceRule("*", AlertCondition.LessThanOrEqual, 0);
        anySymbol.Color = "#90CAF9";
        var up = Symbol("AAA", 5.0);
        var down = Symbol("BBB", -2.0);
        var flat = Symbol("CCC", 0.5);

        new AlertEvaluator().Evaluate([disabled, portfolioOnly, anySymbol], [up, down, flat], Now);

        Assert.False(disabled.IsActive);
        Assert.False(portfolioOnly.IsActive);
        Assert.True(anySymbol.IsActive);
        Assert.Equal([null, "#90CAF9", null], new[] { up, down, flat }.Select(item => item.HighlightColor));

        up.IsPortfolio = true;
        new AlertEvaluator().Evaluate([portfolioOnly], [up, down, flat], Now);
        Assert.True(portfolioOnly.IsActive);
    }

    [Theory]
    [InlineData(EarningsLeadTimeUnit.Hours, 24, 23, true)]
    [InlineData(EarningsLeadTimeUnit.Hours, 24, 25, false)]
    [InlineData(EarningsLeadTimeUnit.Days, 2, 47, true)]
    [InlineData(EarningsLeadTimeUnit.Days, 2, 49, false)]
    [InlineData(EarningsLeadTimeUnit.Days, 2, -1, false)]
    public void EarningsRulesMatchAnUpcomingDateWithinTheLeadTime(EarningsLeadTimeUnit unit, double leadTime, int hoursAhead, bool active)
    {
        var rule = new AlertRule { Symbol = "AAA", Type = AlertType.Earnings, Threshold = leadTime, EarningsUnit = unit, Color = "#FFCC80" };
        var item = Symbol("AAA", 0);
        item.NextEarnings = Now.AddHours(hoursAhead);

        new AlertEvaluator().Evaluate([rule], [item], Now);

        Assert.Equal(active, rule.IsActive);
    }

    [Fact]
    public void APopupLineIsGivenOncePerMatchAndAgainOnlyAfterThePairStoppedMatching()
    {
        LocalizationManager.Initialize("en");
        var rule = PriceRule("*", AlertCondition.GreaterThanOrEqual, 3);
        rule.ShowPopup = true;
        var first = Symbol("AAA", 4);
        var second = Symbol("BBB", 1);
        var evaluator = new AlertEvaluator();

        Assert.Equal(["AAA 1D: +4.00% ≥ 3.00%"], evaluator.Evaluate([rule], [first, second], Now));
        Assert.Empty(evaluator.Evaluate([rule], [first, second], Now));

        second.Percentages = new Dictionary<string, double?> { ["1D"] = 3 };
        Assert.Equal(["BBB 1D: +3.00% ≥ 3.00%"], evaluator.Evaluate([rule], [first, second], Now));

        first.Percentages = new Dictionary<string, double?> { ["1D"] = 2 };
        Assert.Empty(evaluator.Evaluate([rule], [first, second], Now));
        first.Percentages = new Dictionary<string, double?> { ["1D"] = 5 };
        Assert.Equal(["AAA 1D: +5.00% ≥ 3.00%"], evaluator.Evaluate([rule], [first, second], Now));
    }

    private static AlertRule PriceRule(string symbol, AlertCondition condition, double threshold) => new()
    {
        Symbol = symbol,
        Type = AlertType.PricePerformance,
        Period = "1D",
        Condition = condition,
        Threshold = threshold,
        Color = "#FFF59D"
    };

    private static SymbolItem Symbol(string symbol, double change) => new()
    {
        Symbol = symbol,
        DisplayName = symbol,
        Percentages = new Dictionary<string, double?> { ["1D"] = change }
    };
}
