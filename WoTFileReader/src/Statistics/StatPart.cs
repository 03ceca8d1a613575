/*
 * Immutable record of one statistic value with its battle count and optional NaN-defaulted bounds.
 */
namespace WoTFileReader.Statistics;

public record class StatPart(
    double Value,
    int Battles)
{
    public double Low { get; init; } = double.NaN;
    public double High { get; init; } = double.NaN;
    public int Units { get; init; } = 0;
}
