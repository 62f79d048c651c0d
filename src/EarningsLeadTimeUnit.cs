/*
 * Declares two unit values, hours and days, with no conversion logic.
 */
namespace SymbolTracker;

public enum EarningsLeadTimeUnit
{
    Hours,
    Days
}
