/*
 * Declares two data source choices, custom and Yahoo, with no attached logic.
 */
namespace SymbolTracker;

public enum DataSource
{
    Custom,
    Yahoo
}
