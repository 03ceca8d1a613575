/*
 * Turns the chart settings into the panes the screen draws and the hint line under the settings.
 * recompute reads the definition from the controls through current() and bends it where a chart
 * kind or dimension cannot show a choice, recording a hint for each such change. It then builds
 * one pane, or two for a side-by-side comparison, through pane() and StatsEngine. When a selection
 * holds no battles, whyEmpty recomputes with each filter lifted to explain why. The title, summary
 * and axis helpers produce the texts each pane carries.
 */
using Avalonia.Media;
using WoTFileReader.App.Controls;
using WoTFileReader.Localization;
using WoTFileReader.Statistics;

namespace WoTFileReader.App.ViewModels;

public partial class StatisticsViewModel
{
    private void recompute()
    {
        // The battle list belongs to the chart it was opened from, so every recompute closes it
        // first.
        HideBattles();
        // No facts yet: one placeholder pane with no points and no Source, whose message depends
        // on whether a load is still running.
        if (facts.Count == 0)
        {
            // Delaying these two messages would feel like the screen is not there yet.
            Panes = [new ChartPane(ChartName, "",
                IsLoading ? Tr.L("Lade Gefechte…") : Tr.L("Noch keine Replays importiert"),
                [], SelectedKind.Value, SelectedMetric.Value, [], SeriesLayout.Single, [])];
            SettingsHint = "";
            return;
        }

        // An empty or blank chart name falls back to a generic one, so pane names and titles never
        // show an empty string.
        var d = current() with { Name = string.IsNullOrWhiteSpace(ChartName) ? Tr.L("Dieses Diagramm") : ChartName.Trim() };
        // Hints are collected in the order the adjustments below happen and are joined into
        // SettingsHint at the end.
        var hints = new List<string>();

        // Rolling averages the metric to a per-battle value, so the whole view is a line over the
        // timeline, and a comparison stands side by side.
        if (d.Dimension == StatDimension.Rolling)
        {
            if (d.Kind != ChartKind.Line) hints.Add(Tr.L("Der Verlauf wird immer als Linie gezeigt."));
            if (StatsEngine.IsSummable(d.Metric)) hints.Add(Tr.L("Im Verlauf hat jeder Punkt gleich viele Gefechte – Anzahl und Anteil sagen dort nichts; besser eine Quote oder einen Durchschnitt wählen."));
            if (d.CompareFilter is not null && d.CompareLayout == CompareLayout.Combined)
                hints.Add(Tr.L("Verläufe werden zum Vergleich nebeneinander gezeigt."));
            // Forcing Line here also means the scatter branch below never runs for a rolling
            // chart.
            d = d with { Kind = ChartKind.Line, CompareLayout = CompareLayout.SideBySide };
        }

        if (d.Kind == ChartKind.Scatter)
        {
            if (d.SplitBy is not null) hints.Add(Tr.L("Punktwolken werden nicht aufgeteilt."));
            if (d.CompareFilter is not null && d.CompareLayout == CompareLayout.Combined)
                hints.Add(Tr.L("Punktwolken werden zum Vergleich nebeneinander gezeigt."));
            // Axis labels carry the metric's name: a cloud on one metric twice says nothing.
            if (d.Metric == d.MetricY) hints.Add(Tr.L("Beide Achsen zeigen dieselbe Kennzahl – für die y-Achse eine andere wählen."));
            // A scatter plots one point per group against two metrics, so the split is dropped and
            // a comparison always gets two panes.
            d = d with { SplitBy = null, CompareLayout = CompareLayout.SideBySide };
        }

        // A split heatmap has one cell per part.
        if (d.Kind == ChartKind.Grid && d.SplitBy is not null)
            d = d with { SplitLayout = SplitLayout.Grouped };

        // A split that has no effect or cannot be drawn as chosen says so.
        if (d.SplitBy is { } sv)
        {
            // The checks form an else-if chain, so at most one split hint is shown: the first that
            // applies, in this order.
            if (sv == d.Dimension) hints.Add(Tr.L("Aufteilen nach derselben Größe wie die Gruppen hat keine Wirkung."));
            else if (d.Kind == ChartKind.Pie) hints.Add(Tr.L("Kreisdiagramme lassen sich nicht aufteilen – dafür Balken oder Säulen wählen."));
            else if (d.SplitLayout != SplitLayout.Grouped && d.Kind != ChartKind.Grid && !StatsEngine.IsSummable(d.Metric))
                hints.Add(Tr.L("Quoten und Durchschnitte lassen sich nicht stapeln – die Teile stehen nebeneinander."));
            else if (d.SplitLayout != SplitLayout.Grouped && !StatsEngine.CanStack(d))
                hints.Add(Tr.L("Abweichung und Index lassen sich nicht stapeln – die Teile stehen nebeneinander."));
        }

        // pane() computes every pie with absolute values, so a Deviation or Index choice only
        // earns this hint.
        if (d.Kind == ChartKind.Pie && d.Values != ValueMode.Absolute)
            hints.Add(Tr.L("Kreisdiagramme zeigen immer die Werte wie gerechnet."));

        if (d.CompareFilter is { } compare)
        {
            // Counts from two selections of different sizes do not compare, so Battles is replaced
            // by ShareOfBattles in the definition below.
            if (d.Metric == StatMetric.Battles) hints.Add(Tr.L("Beim Vergleich zählt der Anteil der Gefechte, denn die beiden Auswahlen sind verschieden groß."));
            if (d.SplitBy is not null) hints.Add(Tr.L("Beim Vergleich wird nicht aufgeteilt."));

            // Side A's definition, which both layouts start from. It keeps B's filter in
            // CompareFilter, and StatsEngine.Compare receives only this definition.
            var one = d with { SplitBy = null, Metric = d.Metric == StatMetric.Battles ? StatMetric.ShareOfBattles : d.Metric };
            var labelA = Tr.L("A: {0}", describe(one.Filter));
            var labelB = Tr.L("B: {0}", describe(compare));

            if (d.CompareLayout == CompareLayout.Combined && d.Kind != ChartKind.Pie)
            {
                // One chart with both selections as two series. The summary names both battle
                // totals and, when groups were cut, how many of them are shown.
                var r = StatsEngine.Compare(facts, one);
                var extra = shownGroups(r) < r.GroupsBeforeTop
                    ? Tr.L(" · {0} von {1} {2}-Werten", shownGroups(r), r.GroupsBeforeTop, inText(SelectedDimension.Label)) : "";
                var overallMetric = r.ValueMetric ?? one.Metric;
                Panes = [new ChartPane(d.Name, titleOf(one), Tr.L("{0:N0} gegen {1:N0} Gefechte", r.TotalBattles, r.CompareBattles) + extra,
                    r.Points, d.Kind, overallMetric, [labelA, labelB], r.Layout, ChartColors.Compare)
                {
                    Source = one, Overall = r.Overall, CompareOverall = r.CompareOverall,
                    Values = r.Values, AxisTitle = axisTitleOf(overallMetric, r.Values)
                }];
            }
            else
            {
                if (d.Kind == ChartKind.Pie && d.CompareLayout == CompareLayout.Combined) hints.Add(Tr.L("Kreisdiagramme werden zum Vergleich nebeneinander gezeigt."));
                // Two sides side by side share one scale so that the panes are comparable: the same
                // value must take the same amount of space in both. A Pie has no scale to share.
                var left = pane(one with { CompareFilter = null });
                // B's pane is A's definition with only the filter swapped, so both sides share
                // metric, dimension and every option.
                var right = pane(one with { Filter = compare, CompareFilter = null });
                if (left.Kind != ChartKind.Pie)
                {
                    // Example: a largest value of 62 in A and 48 in B gives both panes a ScaleMax
                    // of 62.
                    var scale = Math.Max(left.LargestValue, right.LargestValue);
                    left = left with { ScaleMax = scale };
                    right = right with { ScaleMax = scale };
                }
                // Side panes are named after their filters rather than the chart name.
                Panes = [left with { Name = labelA }, right with { Name = labelB }];
            }
        }
        else Panes = [pane(d)];

        // A filter set that matches nothing draws blank panes with "0 battles": saying why nothing shows,
        // and which filter to lift, is the whole difference to a broken screen.
        if (whyEmpty(d) is { } reason)
        {
            // The reason leads the hints and is appended to the first pane's summary only; the
            // remaining panes are kept as they are.
            hints.Insert(0, reason);
            List<ChartPane> also = [Panes[0] with { Summary = Panes[0].Summary + Environment.NewLine + reason }];
            also.AddRange(Panes.Skip(1));
            Panes = also;
        }

        SettingsHint = string.Join(" ", hints);
    }

    /// <summary>
    /// Returns why side A's filter matches no battle, or null when it matches some. Every probe
    /// drops the split, the minimum battle count and the top cut, so only the filter decides.
    /// </summary>
    private string? whyEmpty(ChartDefinition d)
    {
        if (StatsEngine.Compute(facts, d with { SplitBy = null, MinBattles = 1, Top = 0 }).TotalBattles > 0) return null;

        // Active filters in the order of the FilterKind enum, each with the text its chip shows.
        var active = Enum.GetValues<FilterKind>().Where(d.Filter.Has)
            .Select(kind => (text: chipText(kind, d.Filter), kind)).ToList();
        // With no active filter there is nothing to lift; only a metric that needs battles with a
        // result gets a message.
        if (active.Count == 0) return StatsEngine.MetricNeedsResult(d.Metric)
            ? Tr.L("Keine Gefechte mit Ergebnis – diese Kennzahl braucht vollständig aufgenommene Gefechte.") : null;

        // Each active filter is lifted on its own while the others stay, and only lifts that yield
        // battles are named. Example: Map and Tier active, 40 battles without Map, 0 without Tier:
        // only the Map chip is named, with 40.
        var without = active.Select(f => (f.text, n: StatsEngine.Compute(facts,
            d with { Filter = d.Filter.Without(f.kind), SplitBy = null, MinBattles = 1, Top = 0 }).TotalBattles)).Where(f => f.n > 0).ToList();
        // When no single lift helps, only the filters together exclude everything, so all of them
        // are listed.
        return without.Count > 0
            ? Tr.L("Keine Gefechte für diese Filter. Ohne ") +
              string.Join(Tr.L(" bzw. ohne "), without.Select(c => Tr.L("{0} wären es {1:N0}", c.text, c.n))) + "."
            : Tr.L("Keine Gefechte für diese Filter – erst mehrere Filter zusammen schließen alles aus: ") +
              string.Join(", ", active.Select(f => f.text)) + ".";
    }

    /// <summary>
    /// Builds one pane. The adjusted definition becomes the pane's Source, which ShowBattles uses
    /// to find the battles behind a click, so it must match what was computed.
    /// </summary>
    private ChartPane pane(ChartDefinition definition)
    {
        // A pie is neither split nor shown against the average.
        var engine = definition.Kind == ChartKind.Pie
            ? definition with { SplitBy = null, Values = ValueMode.Absolute }
            : definition;
        var result = StatsEngine.Compute(facts, engine);
        // A single series needs no split colours; otherwise there is one brush per series name.
        IReadOnlyList<IBrush> brushes = result.Layout == SeriesLayout.Single ? [] : ChartColors.ForSplit(result.Series);
        var valueMetric = result.ValueMetric ?? definition.Metric;
        return new ChartPane(definition.Name, titleOf(engine), summaryOf(engine, result), result.Points,
            definition.Kind, valueMetric, result.Series, result.Layout, brushes)
        {
            Source = engine,
            Overall = result.Overall,
            Values = result.Values,
            AxisTitle = definition.Kind == ChartKind.Pie ? null : axisTitleOf(valueMetric, result.Values),
            MetricY = definition.MetricY, OverallY = result.OverallY,
            AxisTitleY = definition.Kind == ChartKind.Scatter ? axisTitleOf(definition.MetricY, result.Values) : null
        };
    }

    // The groups that have a value, as a whole or in one of their parts.
    private static int shownGroups(StatResult result) => result.Points.Count(p => !double.IsNaN(p.Value) ||
        p.Parts?.Any(part => !double.IsNaN(part.Value)) == true);

    // What the bars, the lines and the axis mean together: the metric and what it can be compared with.
    private static string axisTitleOf(StatMetric metric, ValueMode values)
    {
        // A metric missing from Metrics gives an empty name instead of failing.
        var name = Metrics.FirstOrDefault(m => m.Value == metric)?.Label ?? "";
        var rate = StatsEngine.IsPercent(metric);
        // A deviation of a percentage metric is a difference of percentages, hence percentage
        // points; an Index puts the average at 100.
        return values switch
        {
            ValueMode.Deviation => rate ? Tr.L("{0}, Abweichung vom Schnitt (Prozentpunkte)", name)
                : Tr.L("{0}, Abweichung vom Schnitt", name),
            ValueMode.Index => Tr.L("{0}, Index (Schnitt = 100)", name),
            _ => rate ? Tr.L("{0} (%)", name)
                : StatsEngine.IsDuration(metric) ? Tr.L("{0} (Min:Sek)", name)
                  : metric == StatMetric.AvgMileage ? Tr.L("{0} (m)", name) : name
        };
    }

    /// <summary>
    /// Uses First, so any dimension a chart uses must be listed in Dimensions, or this throws.
    /// </summary>
    private static string labelOf(StatDimension dimension) =>
        Dimensions.First(d => d.Value == dimension).Label;
    /// <summary>
    /// In English, a label inside a sentence is lowercased, e.g. "Map" becomes "map". One whose
    /// second letter is uppercase, like an abbreviation, stays as it is, and other languages keep
    /// the label.
    /// </summary>
    private static string inText(string label) =>
        Tr.Language == "en" && label.Length > 1 && !char.IsUpper(label[1])
            ? char.ToLowerInvariant(label[0]) + label[1..] : label;
    private static string titleOf(ChartDefinition d)
    {
        // Three forms: rolling names the metric and the window, e.g. the last 100 battles; scatter
        // names both metrics; every other kind names the metric and the dimension.
        var title = d.Dimension == StatDimension.Rolling ? Tr.L("{0} im Verlauf, je Punkt über die letzten {1} Gefechte",
            Metrics.First(m => m.Value == d.Metric).Label, d.RollingWindow) :
        d.Kind == ChartKind.Scatter
            ? Tr.L("{0} gegen {1} nach {2}", Metrics.First(m => m.Value == d.Metric).Label,
                Metrics.First(m => m.Value == d.MetricY).Label, inText(labelOf(d.Dimension)))
            : Tr.L("{0} nach {1}", Metrics.First(m => m.Value == d.Metric).Label, inText(labelOf(d.Dimension)));
        // A split on the grouping dimension changes nothing and stays out of the title; a 100 %
        // stack of a summable metric notes that bars show shares.
        if (d.SplitBy is { } split && split != d.Dimension)
            title += Tr.L(", aufgeteilt nach {0}", inText(labelOf(split))) +
                     (d.SplitLayout == SplitLayout.Stacked100 && StatsEngine.IsSummable(d.Metric) ? Tr.L(" (Anteile je Balken)") : "");
        return title;
    }

    private string summaryOf(ChartDefinition definition, StatResult result)
    {
        var names = inText(labelOf(definition.Dimension));

        // The summary always starts with the battle count; further parts appear only when they
        // change how the chart reads.
        var parts = new List<string> { Format.Battles(result.TotalBattles) };
        // Fewer groups with a value than groups before the top cut: says how many are shown.
        if (definition.Dimension != StatDimension.Rolling && shownGroups(result) < result.GroupsBeforeTop)
            parts.Add(Tr.L("{0} von {1} {2}-Werten", shownGroups(result), result.GroupsBeforeTop, names));
        if (StatsEngine.MetricNeedsResult(definition.Metric) || StatsEngine.DimensionNeedsResult(definition.Dimension))
            parts.Add(Tr.L("nur Gefechte mit Ergebnis"));
        // For a metric that is not summable, the summary states that slice size is the battle
        // count.
        if (definition.Kind == ChartKind.Pie && !StatsEngine.IsSummable(definition.Metric))
            parts.Add(Tr.L("Stückgröße = Zahl der Gefechte"));
        // Deviation and Index are relative to the selection's overall value, which is printed as
        // the baseline; a NaN overall leaves it out.
        if (result.Values != ValueMode.Absolute && !double.IsNaN(result.Overall))
            parts.Add(Tr.L("bezogen auf den Schnitt der Auswahl, {0}",
                StatsEngine.FormatValue(result.ValueMetric ?? definition.Metric, result.Overall)));
        return string.Join(" · ", parts);
    }
}
