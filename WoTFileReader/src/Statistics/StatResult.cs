/*
 * Immutable record of computed stat points and their battle total, with optional series and
 * overall figures.
 */
namespace WoTFileReader.Statistics;

public record class StatResult(
    IReadOnlyList<StatPoint> Points,
    int TotalBattles,
    int GroupsBeforeTop)
{
    public IReadOnlyList<string> Series { get; init; } = [];
    public SeriesLayout Layout { get; init; }
    public StatMetric? ValueMetric { get; init; }
    public int CompareBattles { get; init; }
    /// <summary>
    /// These default to NaN until initialized; test them with double.IsNaN, since NaN never equals
    /// itself.
    /// </summary>
    public double Overall { get; init; } = double.NaN;
    public double OverallY { get; init; } = double.NaN;
    public double CompareOverall { get; init; } = double.NaN;
    public ValueMode Values { get; init; }
}
