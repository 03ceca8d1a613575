using Avalonia.Media;
using WoTFileReader.Statistics;

namespace WoTFileReader.App.ViewModels;

/// <summary>One entry of a chart legend: a series name plus the colour it is drawn with.</summary>
public sealed record LegendItem(string Name, IBrush Brush);

/// <summary>
/// One chart drawn by the statistics tab, with its points, series and the values that
/// shape its scale and reference lines.
/// </summary>
public sealed record ChartPane(
    string Name,
    string Title,
    string Summary,
    IReadOnlyList<StatPoint> Points,
    ChartKind Kind,
    StatMetric Metric,
    IReadOnlyList<string> Series,
    SeriesLayout Layout,
    IReadOnlyList<IBrush> SeriesBrushes)
{
    /// <summary>The upper end of the value scale; NaN falls back to the data range.</summary>
    public double ScaleMax { get; init; } = double.NaN;

    /// <summary>The selection's overall value, drawn as a dashed reference line.</summary>
    public double Overall { get; init; } = double.NaN;

    /// <summary>The comparison group's overall value, drawn as a dashed reference line.</summary>
    public double CompareOverall { get; init; } = double.NaN;

    /// <summary>How the points' values are given.</summary>
    public ValueMode Values { get; init; }

    /// <summary>The definition this pane was made from; null where there is none.</summary>
    public ChartDefinition? Source { get; init; }

    /// <summary>The captioned axis title, or empty where the legend already names the series.</summary>
    public string AxisTitle { get; init; } = "";

    /// <summary>The largest value a point takes, on any series. Drives the default scale.</summary>
    public double LargestValue
    {
        get
        {
            // No points, or only NaN values, give 0; a null Parts counts as no parts, so a
            // Stacked pane whose points lack parts also scales from 0.
            if (Points.Count == 0)
                return 0;
            // In this layout the scale follows the largest single part of any point.
            return Layout == SeriesLayout.Stacked
                ? Points.SelectMany(p => p.Parts ?? []).Select(p => p.Value)
                    .Where(v => !double.IsNaN(v)).DefaultIfEmpty(0).Max()
                : Points.Select(p => p.Value)
                    .Where(v => !double.IsNaN(v)).DefaultIfEmpty(0).Max();
        }
    }

    /// <summary>Whether the chart draws its values as bars.</summary>
    public bool IsBarChart => Kind is ChartKind.Bars;

    /// <summary>A second metric shown alongside the first.</summary>
    public StatMetric MetricY { get; init; }

    /// <summary>The overall value for <see cref="MetricY"/>.</summary>
    public double OverallY { get; init; } = double.NaN;

    /// <summary>The captioned axis title for <see cref="MetricY"/>, or empty.</summary>
    public string AxisTitleY { get; init; } = "";

    /// <summary>A legend naming what each series colour stands for; empty with fewer than two series.</summary>
    public IReadOnlyList<LegendItem> Legend { get; } =
        Series.Count < 2 ? new List<LegendItem>(0) : Series.Select((name, i) => new LegendItem(name,
            SeriesBrushes[Math.Min(i, SeriesBrushes.Count - 1)])).ToList();

    /// <summary>
    /// True only with two or more series. Legend is built once, when the record is constructed;
    /// series past the last brush reuse that brush, so four series with two brushes draw series 2
    /// and 3 with brush 1.
    /// </summary>
    public bool HasLegend => Legend.Count > 0;
}
