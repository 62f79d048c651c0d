/*
 * Declares two comparison directions, at-or-above and at-or-below, with no attached behavior.
 */
namespace SymbolTracker;

public enum AlertCondition
{
    GreaterThanOrEqual,
    LessThanOrEqual
}
