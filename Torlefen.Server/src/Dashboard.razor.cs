/*
 * Two immutable positional records with value equality carry residue position rows and labelled
 * strategy slices.
 */
namespace Torlefen.Server;

internal sealed record ResidueRow(string Broker, string Symbol, decimal Quantity, decimal Value, string Currency, DateTimeOffset At);

internal sealed record StrategySlice(string Label, string Color, decimal Eur);
