/*
 * Declares two alert kinds, price performance and earnings, as plain values.
 */
namespace SymbolTracker;

public enum AlertType
{
    PricePerformance,
    Earnings
}
