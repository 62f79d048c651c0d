namespace SymbolTracker;

public sealed record CategoryChoice(string Name);
