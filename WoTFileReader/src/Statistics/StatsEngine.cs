using WoTFileReader.Localization;

namespace WoTFileReader.Statistics;

/// <summary>
/// Computes one chart definition over a set of eligible facts. A rolling dimension
/// measures a sliding window of battles along the timeline instead of grouping them.
/// </summary>
public static class StatsEngine
{
    public const int MaxSeries = 8;

    public const int MaxRollingPoints = 400;

    /// <summary>Label of the aggregated remainder — also its own stacked segment.</summary>
    public static string OtherSeries => Tr.L("Andere");

    /// <summary>95 % two-sided.</summary>
    private const double Z = 1.959964;

    public static StatResult Compute(IEnumerable<BattleFact> facts, ChartDefinition chart)
    {
        if (chart.Dimension == StatDimension.Rolling)
            return rolling(facts, chart);

        var (groups, filtered) = grouped(facts, chart);
        int total = filtered.Count;

        var measured = groups
            .Where(g => g.Facts.Count >= Math.Max(1, chart.MinBattles))
            .Select(g => new { g.Label, g.Order, g.Facts, M = measure(g.Facts, chart.Metric, total) })
            .Where(g => !double.IsNaN(g.M.Value))
            .ToList();
        double overall = overallOf(filtered, measured.Select(g => g.M.Value), chart.Metric, total);
        var mode = chart.Values;

        var ordered = sort(measured
                .Select(g => new { g.Label, g.Order, g.Facts, M = shown(g.M, overall, mode) })
                .Select(g => new { g.Label, g.Order, g.Facts, g.M, Value = g.M.Value })
                .Where(g => !double.IsNaN(g.Value))
                .ToList(),
            chart.Sort, g => g.Value, g => g.Order)
            .ToList();
        int available = ordered.Count;
        if (chart.Top > 0)
            ordered = ordered.Take(chart.Top).ToList();

        if (chart.SplitBy is not { } splitBy || splitBy == chart.Dimension)
        {
            var flat = ordered.Select(g => point(g.Label, g.M, g.Facts.Count)).ToList();
            double overallY = double.NaN;
            if (chart.Kind == ChartKind.Scatter)
            {
                var measuredY = ordered.Select(g => measure(g.Facts, chart.MetricY, total)).ToList();
                // If Y lay undefined, the overall Y cannot be based on anything either.
                overallY = overallOf(filtered, measuredY.Select(m => m.Value).Where(v => !double.IsNaN(v)),
                    chart.MetricY, total);
                flat = flat.Select((p, i) =>
                {
                    var m = shown(measuredY[i], overallY, mode);
                    return p with
                    {
                        Y = m.Value,
                        YLow = m.Low,
                        YHigh = m.High,
                    };
                })
                .ToList();
            }

            return new StatResult(withGaps(
                flat,
                ordered.Select(g => g.Order).ToList(), chart, 0), total, available)
            {
                Overall = overall,
                OverallY = overallY,
                Values = mode,
            };
        }

        // ---------------------------------------------------------- series

        var splits = ordered.SelectMany(g => g.Facts).Select(f => group(f, splitBy)).ToList();
        var distinct = splits.Where(k => k.HasValue)
                             .Select(k => k!.Value)
                             .GroupBy(k => k.Label)
                             .Select(g => new { Name = g.Key, Order = g.First().Order, Count = g.Count() })
                             .ToList();
        var named = distinct.Count > MaxSeries
            ? distinct.OrderByDescending(g => g.Count).Take(MaxSeries - 1).ToList()
            : distinct;
        var names = named.OrderBy(g => g.Order).Select(g => g.Name).ToList();
        if (named.Count < distinct.Count || splits.Any(k => !k.HasValue))
            names.Add(OtherSeries); // always last, always its own segment

        var index = names.Select((name, i) => (Name: name, I: i))
                         .ToDictionary(x => x.Name, x => x.I, StringComparer.Ordinal);

        bool stacked = chart.SplitLayout != SplitLayout.Grouped && CanStack(chart);
        bool percent = stacked && chart.SplitLayout == SplitLayout.Stacked100;

        var rows = ordered.Select(g =>
        {
            var bySeries = names.Select(_ => new List<BattleFact>()).ToArray();
            foreach (var f in g.Facts)
            {
                string? label = group(f, splitBy)?.Label;
                bySeries[label is not null && index.TryGetValue(label, out int i) ? i
                         : index[OtherSeries]].Add(f);
            }

            var parts = bySeries.Select(b =>
                    b.Count == 0 ? new StatPart(stacked ? 0 : double.NaN, 0)
                    : stacked || b.Count >= Math.Max(1, chart.MinBattles)
                        ? part(shown(measure(b, chart.Metric, total), overall, mode), b.Count)
                        : new StatPart(double.NaN, b.Count))
                .ToList();
            if (percent)
            {
                // Each part as its share of the bar's sum.
                double sum = parts.Sum(p => p.Value);
                parts = parts.Select(p => p with
                {
                    Value = sum > 0 ? 100 * p.Value / sum : 0,
                    Low = double.NaN, High = double.NaN,
                }).ToList();
            }
            return stacked
                ? new StatPoint(g.Label, percent ? 100 : parts.Sum(p => p.Value), g.Facts.Count)
                  {
                      Units = g.M.Units,
                      Parts = parts,
                  }
                : point(g.Label, g.M, g.Facts.Count) with { Parts = parts };
        })
        .ToList();

        return new StatResult(withGaps(rows, ordered.Select(g => g.Order).ToList(), chart, names.Count),
            total, available)
        {
            Series = names,
            Layout = stacked ? SeriesLayout.Stacked : SeriesLayout.Grouped,
            ValueMetric = percent ? StatMetric.ShareOfBattles : chart.Metric,
            Overall = overall,
            Values = percent ? ValueMode.Absolute : mode,
        };
    }

    /// <summary>The facts behind one group, newest first. <paramref name="series"/>
    /// keeps only one section of a split chart — or the aggregated remainder, which
    /// <paramref name="seriesNames"/> tells it apart from bins that sit on their own.</summary>
    public static List<BattleFact> FactsOf(IEnumerable<BattleFact> facts, ChartDefinition chart,
        string group, string? series = null, IReadOnlyList<string>? seriesNames = null)
    {
        var found = grouped(facts, chart).Groups
            .FirstOrDefault(g => g.Label == group).Facts
            ?? new List<BattleFact>();
        if (series is not null && chart.SplitBy is { } splitBy && splitBy != chart.Dimension)
        {
            var known = (seriesNames ?? [])
                .Where(n => n != OtherSeries)
                .ToHashSet(StringComparer.Ordinal);
            found = found.Where(f =>
            {
                string? name = StatsEngine.group(f, splitBy)?.Label;
                return series == OtherSeries
                    ? name == null || !known.Contains(name)
                    : name == series;
            }).ToList();
        }

        return found
            .OrderByDescending(f => f.Date)
            .ThenByDescending(f => f.ReplayId)
            .ToList();
    }

    /// <summary>The comparison line: another chart's filter cuts the same timeline
    /// while this one keeps its own scope.</summary>
    public static StatResult Compare(IEnumerable<BattleFact> facts,
        ChartDefinition chart, ChartDefinition other)
    {
        return Compare(facts, chart with { CompareFilter = other.Filter }) with { Series = [chart.Name, other.Name] };
    }

    /// <summary>The comparison line: the facts behind <paramref name="chart"/>'s
    /// <see cref="ChartDefinition.CompareFilter"/> — all facts where there is none —
    /// measured next to the chart's own scope. A plain battle count becomes a share,
    /// so both sides read on one scale.</summary>
    public static StatResult Compare(IEnumerable<BattleFact> facts, ChartDefinition chart)
    {
        if (chart.Metric == StatMetric.Battles)
            chart = chart with { Metric = StatMetric.ShareOfBattles };

        var reference = chart with
        {
            Filter = chart.CompareFilter ?? ChartFilter.All,
            SplitBy = null,
        };
        var matched = facts as IReadOnlyCollection<BattleFact> ?? facts.ToList();

        var (groupsA, filteredA) = grouped(matched, chart with { SplitBy = null });
        var (groupsB, filteredB) = grouped(matched, reference);
        int min = Math.Max(1, chart.MinBattles);
        var mode = chart.Values;

        (Dictionary<string, (IComparable Order, StatPart Part)> Values, double Overall)
            valuesOf(List<(string Label, IComparable Order, List<BattleFact> Facts)> groups, List<BattleFact> filtered)
        {
            var all = groups
                .Where(g => g.Facts.Count >= min)
                .Select(g => (g.Label, g.Order, M: measure(g.Facts, chart.Metric, filtered.Count), Battles: g.Facts.Count))
                .Where(g => !double.IsNaN(g.M.Value))
                .ToList();
            double overall = overallOf(filtered, all.Select(g => g.M.Value), chart.Metric, filtered.Count);
            var values = all.Select(g => (g.Label, g.Order, Part: part(shown(g.M, overall, mode), g.Battles)))
                            .Where(g => !double.IsNaN(g.Part.Value))
                            .ToDictionary(g => g.Label, g => (g.Order, g.Part), StringComparer.Ordinal);
            return (values, overall);
        }

        var (valuesA, overallA) = valuesOf(groupsA, filteredA);
        var (valuesB, overallB) = valuesOf(groupsB, filteredB);
        int battlesA = filteredA.Count;
        int battlesB = filteredB.Count;

        var rows = valuesA.Keys.Union(valuesB.Keys).Select(label =>
        {
            bool a = valuesA.TryGetValue(label, out var va);
            bool b = valuesB.TryGetValue(label, out var vb);
            return (Label: label,
                    Order: a ? va.Order : vb.Order,
                    A: a ? va.Part : new StatPart(double.NaN, 0),
                    B: b ? vb.Part : new StatPart(double.NaN, 0));
        })
        .ToList();
        var ordered = sort(rows,
            chart.Sort,
            e => double.IsNaN(e.A.Value) ? e.B.Value : e.A.Value,
            e => e.Order)
            .ToList();
        int available = ordered.Count;
        if (chart.Top > 0)
            ordered = ordered.Take(chart.Top).ToList();

        var result = withGaps(
            ordered.Select(e =>
            {
                var main = double.IsNaN(e.A.Value) ? e.B : e.A;
                return new StatPoint(e.Label, main.Value, e.A.Battles)
                {
                    Low = main.Low, High = main.High, Units = main.Units,
                    Parts = [e.A, e.B],
                };
            })
            .ToList(),
            ordered.Select(e => e.Order).ToList(), chart, 2);
        return new StatResult(result, battlesA, available)
        {
            Series = ["A", "B"],
            Layout = SeriesLayout.Grouped,
            ValueMetric = chart.Metric,
            CompareBattles = battlesB,
            Overall = overallA,
            CompareOverall = overallB,
            Values = mode,
        };
    }

    // ------------------------------------------------------------- gaps

    /// <summary>Fills the holes in a time dimension — a month with no battle, a year
    /// off — with points whose value is NaN. A line otherwise draws the empty time
    /// straight across.</summary>
    private static List<StatPoint> withGaps(List<StatPoint> points, List<IComparable> orders,
        ChartDefinition chart, int series)
    {
        if (chart.Sort != StatSort.Natural
            || chart.Dimension is not (StatDimension.Year or StatDimension.Month)
            || points.Count < 2)
            return points;

        bool month = chart.Dimension == StatDimension.Month;
        int step(IComparable order) => order is int k
            ? month ? k / 100 * 12 + k % 100 - 1 : k
            : int.MinValue;

        var filled = new List<StatPoint>(points.Count);
        for (int i = 0; i < points.Count; i++)
        {
            if (i > 0)
            {
                int from = step(orders[i - 1]);
                if (from != int.MinValue)
                    for (int missing = from + 1; missing < step(orders[i]); missing++)
                    {
                        string label = month
                            ? $"{missing % 12 + 1:00}/{(missing / 12).ToString(System.Globalization.CultureInfo.InvariantCulture)}"
                            : missing.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        filled.Add(new StatPoint(label, double.NaN, 0)
                        {
                            Parts = series > 0 ? Enumerable.Repeat(new StatPart(double.NaN, 0), series).ToList() : null,
                        });
                    }
            }
            filled.Add(points[i]);
        }
        return filled;
    }

    // ------------------------------------------------------------- order
    // One rule for every chart in the app: descending by the value, tied values
    // in the chart's natural order. Ascending is the mirror of it — equal values
    // stay in their natural order, since reversing the tie break as well would
    // merely turn the descending ordering around in ties.

    private static IEnumerable<T> sort<T>(IEnumerable<T> items, StatSort order,
        Func<T, double> value, Func<T, IComparable> natural) => order switch
    {
        StatSort.ValueAscending => items.OrderBy(value).ThenBy(natural),
        StatSort.Natural => items.OrderBy(natural),
        _ => items.OrderByDescending(value).ThenBy(natural),
    };

    // ------------------------------------------------------------- grouping

    private static (List<(string Label, IComparable Order, List<BattleFact> Facts)> Groups, List<BattleFact> Filtered)
        grouped(IEnumerable<BattleFact> facts, ChartDefinition chart)
    {
        // A dimension and a metric may each demand a result; facts without one would
        // mostly yield nothing but NaN. Otherwise they stay out unless the chart
        // includes them on purpose.
        bool needsResult = MetricNeedsResult(chart.Metric)
                           || DimensionNeedsResult(chart.Dimension)
                           || (chart.SplitBy is { } s && DimensionNeedsResult(s))
                           || !chart.IncludeWithoutResult;
        var filtered = chart.Filter.Apply(facts, f => !needsResult || f.HasResult).ToList();

        var map = new Dictionary<string, (IComparable Order, List<BattleFact> Facts)>(StringComparer.Ordinal);
        foreach (var f in filtered)
        {
            if (group(f, chart.Dimension) is not { } g)
                continue;
            if (!map.TryGetValue(g.Label, out var bucket))
                map[g.Label] = bucket = (g.Order, new List<BattleFact>());
            bucket.Facts.Add(f);
        }

        var groups = map.Select(kv => (kv.Key, kv.Value.Order, kv.Value.Facts)).ToList();
        return (groups, filtered);
    }

    /// <summary>Whether the metric reads <see cref="BattleFact.HasResult"/>,
    /// i.e. is undefined for a solo replay.</summary>
    public static bool MetricNeedsResult(StatMetric metric) =>
        metric != StatMetric.Battles && metric != StatMetric.ShareOfBattles && !IsHitMetric(metric);

    /// <summary>Hit-zone and penetration metrics read the battle's shot log, not its
    /// results block.</summary>
    public static bool IsHitMetric(StatMetric metric) => metric is
        StatMetric.HitPierceRate or StatMetric.HitChassisShare
        or StatMetric.HitTurretShare or StatMetric.TakenPierceRate
        or StatMetric.TakenTurretShare;

    public static string SpotName(MatchmakingSpot spot) => spot switch
    {
        MatchmakingSpot.Top => Tr.L("Top-Tier"),
        MatchmakingSpot.Middle => Tr.L("Mittlere Stufe"),
        MatchmakingSpot.Bottom => Tr.L("Low-Tier"),
        _ => Tr.L("Alle gleiche Stufe"),
    };

    /// <summary>A dimension reads the post-battle results block, so facts of a
    /// solo replay have no such value — they must not land in one shared class.</summary>
    public static bool DimensionNeedsResult(StatDimension dimension) => dimension is
        StatDimension.Outcome or StatDimension.MatchmakingPosition
        or StatDimension.TierGap or StatDimension.Mastery;

    // ------------------------------------------------------------- measuring

    public static bool IsPercent(StatMetric metric) =>
        metric is StatMetric.ShareOfBattles or StatMetric.WinRate or StatMetric.SurvivalRate
            or StatMetric.HitRate or StatMetric.PierceRate
        || IsHitMetric(metric);

    public static bool IsDuration(StatMetric metric) =>
        metric is StatMetric.AvgLifeTime or StatMetric.AvgDuration;

    /// <summary>Small averages: two decimal places instead of one.</summary>
    private static bool isSmall(StatMetric metric) =>
        metric is StatMetric.AvgKills or StatMetric.AvgSpotted or StatMetric.DamageRatio;

    /// <summary>The values that can be added up across groups into a grand total
    /// ("Gesamt"): a battle count, a share of all battles, an absolute amount of
    /// credits. Averages and ratios have no grand total — the eligible battles
    /// are the right base there.</summary>
    public static bool IsSummable(StatMetric metric) =>
        metric is StatMetric.Battles or StatMetric.ShareOfBattles or StatMetric.TotalCredits;

    /// <summary>Stacking sums its parts into one bar, so only the absolute values of
    /// summable metrics may be stacked.</summary>
    public static bool CanStack(ChartDefinition chart) =>
        chart.Values == ValueMode.Absolute && IsSummable(chart.Metric);

    public static string FormatValue(StatMetric metric, double value)
    {
        var ci = System.Globalization.CultureInfo.CurrentCulture;
        return metric switch
        {
            _ when IsPercent(metric) => value.ToString("0.0", ci) + " %",
            _ when IsDuration(metric) => clock(value),
            _ when isSmall(metric) => value.ToString("0.00", ci),
            StatMetric.AvgMileage => value.ToString("N0", ci) + " m",
            _ => value.ToString("N0", ci),
        };
    }

    /// <summary>Formats a duration in seconds as m:ss. With <paramref name="signed"/>,
    /// a positive value carries "+" and a negative one an explicit "−".</summary>
    private static string clock(double seconds, bool signed = false)
    {
        int s = (int)Math.Round(Math.Abs(seconds));
        string body = $"{s / 60}:{s % 60:00}";
        return signed && s > 0 ? (seconds > 0 ? "+" : "−") + body
               : seconds < 0 && s > 0 ? "−" + body
               : body;
    }

    /// <summary>The value as it is drawn — in the comparison modes formatted as a
    /// difference or an index, never as the raw number under an index axis.</summary>
    public static string FormatValue(StatMetric metric, double value, ValueMode mode)
    {
        var ci = System.Globalization.CultureInfo.CurrentCulture;
        return mode switch
        {
            ValueMode.Deviation when IsPercent(metric) => Tr.L("{0} Pp", value.ToString("+0.0;−0.0;0.0", ci)),
            ValueMode.Deviation when IsDuration(metric) => clock(value, signed: true),
            ValueMode.Deviation when isSmall(metric) => value.ToString("+0.00;−0.00;0.00", ci),
            ValueMode.Deviation when metric == StatMetric.AvgMileage => value.ToString("+#,##0;−#,##0;0", ci) + " m",
            ValueMode.Deviation => value.ToString("+#,##0;−#,##0;0", ci),
            ValueMode.Index => value.ToString("0", ci),
            _ => FormatValue(metric, value),
        };
    }

    /// <summary>Whether a fact passes every criterion of the filter.</summary>
    public static bool Matches(BattleFact f, ChartDefinition c) => c.Filter.Matches(f);

    private static bool matches(BattleFact f, ChartDefinition c) => c.Filter.Matches(f);

    /// <summary>Maps a fact to its group and its place in the chart's order.
    /// Results carry no stable ordering, so the natural order of a results
    /// dimension is explicit; and facts where the dimension is undefined fall
    /// out.</summary>
    private static (string Label, IComparable Order)? group(BattleFact f, StatDimension dimension) => dimension switch
    {
        StatDimension.Vehicle when f.VehicleName.Length > 0 => (f.VehicleName, f.VehicleName),
        StatDimension.Map when f.Map.Length > 0 => (f.Map, f.Map),
        StatDimension.Mode when f.Mode.Length > 0 => (f.Mode, f.Mode),
        StatDimension.Tier when f.Tier > 0 => (Tr.L("Stufe {0}", VehicleLabels.RomanTier(f.Tier)), f.Tier),
        StatDimension.Nation when f.Nation.Length > 0 => (VehicleLabels.NationName(f.Nation), VehicleLabels.NationName(f.Nation)),
        StatDimension.VehicleClass when f.VehicleClass.Length > 0 => (VehicleLabels.ClassName(f.VehicleClass), VehicleLabels.ClassOrder(f.VehicleClass)),
        StatDimension.Outcome when f.Outcome == WoTFileReader.Storage.BattleOutcome.Victory => (Tr.L("Sieg"), 0),
        StatDimension.Outcome when f.Outcome == WoTFileReader.Storage.BattleOutcome.Defeat => (Tr.L("Niederlage"), 1),
        StatDimension.Outcome when f.Outcome == WoTFileReader.Storage.BattleOutcome.Draw => (Tr.L("Unentschieden"), 2),
        StatDimension.MatchmakingPosition when f.Spot is { } spot =>
            (SpotName(spot), (int)spot),
        StatDimension.TierGap when f.TierGap is { } gap => gap switch
        {
            0 => (Tr.L("Top-Tier"), 0),
            -1 => (Tr.L("1 Stufe darunter"), 1),
            _ => (Tr.L("{0} Stufen darunter", -gap), -gap),
        },
        StatDimension.Mastery when f.Mastery is var m => m switch
        {
            4 => (Tr.L("Ass"), 0),
            3 => (Tr.L("1. Klasse"), 1),
            2 => (Tr.L("2. Klasse"), 2),
            1 => (Tr.L("3. Klasse"), 3),
            _ => (Tr.L("Kein Abzeichen"), 4),
        },
        StatDimension.Year when f.Date is { } d => (d.Year.ToString(System.Globalization.CultureInfo.InvariantCulture), d.Year),
        StatDimension.Month when f.Date is { } d => (d.ToString("MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), d.Year * 100 + d.Month),
        StatDimension.Weekday when f.Date is { } d => (System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(d.DayOfWeek),
            ((int)d.DayOfWeek + 6) % 7), // Monday first
        StatDimension.Hour when f.Date is { } d => (Tr.L("{0:00} Uhr", d.Hour), d.Hour),
        _ => null,
    };

    private static StatPoint point(string label, Measure m, int battles) =>
        new(label, m.Value, battles) { Low = m.Low, High = m.High, Units = m.Units };

    private static StatPart part(Measure m, int battles) =>
        new(m.Value, battles) { Low = m.Low, High = m.High, Units = m.Units };

    /// <summary>The reference value for the overall line: summable metrics average
    /// their groups — so bars and line agree on the base — everything else is
    /// measured over all eligible battles.</summary>
    private static double overallOf(List<BattleFact> filtered,
        IEnumerable<double> groupValues, StatMetric metric, int total)
    {
        if (IsSummable(metric))
        {
            var values = groupValues.ToList();
            return values.Count > 0 ? values.Average() : double.NaN;
        }
        return filtered.Count > 0 ? measure(filtered, metric, total).Value : double.NaN;
    }

    /// <summary>The point as it is depicted, under the set comparison mode: as a
    /// difference from the overall line, or relative to it in percent. The overall
    /// point then rests on zero resp. on 100 — an index is read against a base.</summary>
    private static Measure shown(Measure m, double overall, ValueMode mode) => mode switch
    {
        // In percentage points, the difference of two rates is the same thing.
        ValueMode.Deviation when !double.IsNaN(overall) =>
            new Measure(m.Value - overall, m.Low - overall, m.High - overall, m.Units),
        ValueMode.Index when !double.IsNaN(overall) && overall != 0 =>
            new Measure(100 * m.Value / overall, 100 * m.Low / overall, 100 * m.High / overall, m.Units),
        ValueMode.Deviation or ValueMode.Index => m with { Value = double.NaN },
        _ => m,
    };

    /// <summary>0/<paramref name="total"/> is undefined, not 0 %: an empty result
    /// must not look like a measured result.</summary>
    private static Measure measure(List<BattleFact> facts, StatMetric metric, int total) => metric switch
    {
        StatMetric.Battles => Measure.Plain(facts.Count, facts.Count),
        StatMetric.ShareOfBattles =>
            // The share of all eligible battles (statistics scope).
            total == 0 ? Measure.Plain(double.NaN, 0)
                       : wilson(facts.Count, total) with { Units = facts.Count },
        StatMetric.WinRate => wilson(facts.Count(f => f.Outcome == WoTFileReader.Storage.BattleOutcome.Victory), facts.Count),
        StatMetric.SurvivalRate => rate(facts.Select(f => f.Survived)),

        StatMetric.AvgDamage => average(facts.Select(f => f.Damage)),
        StatMetric.AvgAssist => average(facts.Select(f => f.Assist)),
        StatMetric.AvgCombined => average(facts.Select(f => f.Damage + f.Assist)),
        StatMetric.AvgBlocked => average(facts.Select(f => f.Blocked)),
        StatMetric.AvgKills => average(facts.Select(f => f.Kills)),
        StatMetric.AvgSpotted => average(facts.Select(f => f.Spotted)),
        StatMetric.AvgXp => average(facts.Select(f => f.Xp)),
        StatMetric.AvgCredits => average(facts.Select(f => f.Credits)),
        // A missing amount counts as 0 rather than holding a group back.
        StatMetric.TotalCredits => Measure.Plain(facts.Sum(f => (double)(f.Credits ?? 0)), facts.Count),
        // Shot capability: where did the shots land, how many dealt damage.
        StatMetric.HitPierceRate => share(facts.Select(f => f.HitsDealt), h => h.OfOutcome(Replay.ShotOutcome.Pierced)),
        StatMetric.HitChassisShare => share(facts.Select(f => f.HitsDealt), h => h.OfPart(Armor.ArmorPart.Chassis)),
        StatMetric.HitTurretShare => share(facts.Select(f => f.HitsDealt), h => h.OfPart(Armor.ArmorPart.Turret)),

        // Exposure: how much does the own armour let through, where does it get hit.
        StatMetric.TakenPierceRate => share(facts.Select(f => f.HitsTaken), h => h.OfOutcome(Replay.ShotOutcome.Pierced)),
        StatMetric.TakenTurretShare => share(facts.Select(f => f.HitsTaken), h => h.OfPart(Armor.ArmorPart.Turret)),
        StatMetric.HitRate => counted(facts, f => f.DirectHits, f => f.Shots),
        StatMetric.PierceRate => counted(facts, f => f.Piercings, f => f.DirectHits),
        StatMetric.DamageRatio => ratio(facts, f => f.Damage, f => f.DamageReceived, 1),
        StatMetric.AvgDamageReceived => average(facts.Select(f => f.DamageReceived)),
        StatMetric.AvgLifeTime => average(facts.Select(f => f.LifeTime)),
        StatMetric.AvgDuration => average(facts.Select(f => f.Duration)),
        StatMetric.AvgMileage => average(facts.Select(f => f.Mileage)),
        StatMetric.DamagePerShot => ratio(facts, f => f.Damage, f => f.Shots, 1),
        StatMetric.DamagePerMinute => ratio(facts, f => f.Damage, f => f.LifeTime, 60),
        StatMetric.AvgShots => average(facts.Select(f => f.Shots)),
        _ => Measure.Plain(double.NaN, 0),
    };

    // -------------------------------------------------------------- intervals

    public static (double Value, double Low, double High) Wilson(int yes, int count)
    {
        if (count <= 0)
            return (double.NaN, double.NaN, double.NaN);
        double n = count, p = (double)yes / count;
        double z2 = 3.841458881296, denom = 1 + z2 / n; // z²
        double centre = (p + z2 / (2 * n)) / denom;
        double half = Z / denom * Math.Sqrt(p * (1 - p) / n + z2 / (4 * n * n));
        return (100 * p, 100 * Math.Max(0, centre - half), 100 * Math.Min(1, centre + half));
    }

    private static Measure wilson(int yes, int count)
    {
        var (v, lo, hi) = Wilson(yes, count);
        return new Measure(v, lo, hi, count);
    }

    /// <summary>Pools hit counts over all battles: the share of the hits — not the
    /// mean over the battles — so light tanks, which take few shots, carry no more
    /// weight than those that take many.</summary>
    private static Measure share(IEnumerable<Replay.HitCounts?> hits,
        Func<Replay.HitCounts, int> part)
    {
        long yes = 0, total = 0;
        foreach (var h in hits)
        {
            if (h is null)
                continue;
            yes += part(h);
            total += h.Total;
        }
        return total == 0 ? Measure.Plain(double.NaN, 0) : wilson((int)yes, (int)total);
    }

    /// <summary>Pools the counts over all battles, so battles without a value for
    /// the base — here: without shots — cannot skew the result. <c>Units</c> is the
    /// number of battles that contributed.</summary>
    private static Measure counted(List<BattleFact> facts,
        Func<BattleFact, int?> part, Func<BattleFact, int?> whole)
    {
        long yes = 0, total = 0;
        int battles = 0;
        foreach (var f in facts)
        {
            if (part(f) is not int k || whole(f) is not int n || n <= 0)
                continue;
            // A part larger than its whole is clamped to it.
            yes += Math.Min(k, n);
            total += n;
            battles++;
        }
        return total == 0 ? Measure.Plain(double.NaN, 0)
            : wilson((int)yes, (int)total) with { Units = battles };
    }

    private static Measure ratio(List<BattleFact> facts,
        Func<BattleFact, int?> top, Func<BattleFact, int?> bottom, double scale)
    {
        long t = 0, b = 0;
        int n = 0;
        foreach (var f in facts)
        {
            if (top(f) is not int x || bottom(f) is not int y)
                continue;
            t += x;
            b += y;
            n++;
        }

        return b == 0 ? Measure.Plain(double.NaN, 0) : Measure.Plain(t / (b / scale), n);
    }

    /// <summary>Mean with small-sample CI (95 %). Zero is as much a measured value
    /// as any other — only a missing value is left out.</summary>
    private static Measure average(IEnumerable<int?> values)
    {
        double sum = 0, sumSq = 0;
        int n = 0;
        foreach (var v in values)
        {
            if (!v.HasValue)
                continue;
            double x = v.Value;
            sum += x;
            sumSq += x * x;
            n++;
        }

        if (n == 0)
            return Measure.Plain(double.NaN, 0);
        double mean = sum / n;
        if (n < 2)
            return Measure.Plain(mean, n);
        double var = Math.Max(0, (sumSq - n * mean * mean) / (n - 1));
        double half = Z * Math.Sqrt(var / n);
        return new Measure(mean, mean - half, mean + half, n);
    }

    private static Measure rate(IEnumerable<bool?> values)
    {
        int yes = 0, count = 0;
        foreach (var v in values)
        {
            if (!v.HasValue)
                continue;
            count++;
            if (v.Value)
                yes++;
        }

        return count == 0 ? Measure.Plain(double.NaN, 0) : wilson(yes, count);
    }

    // ------------------------------------------------------------ a rolling axis

    /// <summary>
    /// One metric along the timeline of dated battles: each sampled point measures
    /// the last N battles up to it. With <see cref="ChartDefinition.SplitBy"/>, one
    /// line per section, each over its own last N battles.
    /// </summary>
    private static StatResult rolling(IEnumerable<BattleFact> facts, ChartDefinition chart)
    {
        int window = chart.RollingWindow > 0 ? chart.RollingWindow : 100;
        bool needsResult = MetricNeedsResult(chart.Metric)
                           || (chart.SplitBy is { } s && DimensionNeedsResult(s))
                           || !chart.IncludeWithoutResult;
        var ordered = chart.Filter.Apply(facts,
                f => (!needsResult || f.HasResult) && f.Date is not null)
            .OrderBy(f => f.Date!.Value)
            .ThenBy(f => f.ReplayId)
            .ToList();
        int total = ordered.Count;
        if (total == 0)
            return new StatResult([], 0, 0) { Values = chart.Values };

        string label(int i) =>
            ordered[i].Date!.Value.ToString("d", System.Globalization.CultureInfo.CurrentCulture);

        var mode = chart.Values;
        double overall = overallOf(ordered, [], chart.Metric, total);

        var sample = sampled(Math.Min(window, total) - 1, total - 1);

        if (chart.SplitBy is not { } splitBy || splitBy == StatDimension.Rolling)
        {
            var line = sample.Select(i =>
            {
                int from = Math.Max(0, i - window + 1);
                var span = ordered.GetRange(from, i - from + 1);
                var measure = shown(StatsEngine.measure(span, chart.Metric, span.Count), overall, mode);
                return point(label(i), measure, span.Count) with { Position = i };
            }).ToList();

            return new StatResult(line, total, line.Count) { Overall = overall, Values = mode };
        }

        // The section behind each battle — classified once, never again per window.
        var keys = ordered.Select(f => group(f, splitBy)?.Label).ToList();
        var distinct = keys
            .Where(k => k is not null)
            .GroupBy(k => k!)
            .Select(g => (Name: g.Key, g.Count(), Order: group(ordered[keys.IndexOf(g.Key)], splitBy)!.Value.Order))
            .ToList();
        var names = (distinct.Count > MaxSeries
                ? distinct.OrderByDescending(c => c.Item2).Take(MaxSeries - 1).ToList()
                : distinct)
            .OrderBy(c => c.Order)
            .Select(c => c.Name)
            .ToList();
        if (distinct.Count > MaxSeries || keys.Any(k => k is null))
            names.Add(OtherSeries); // always last, always its own line

        var index = names.Select((name, i) => (Name: name, I: i))
                         .ToDictionary(x => x.Name, x => x.I, StringComparer.Ordinal);
        var seriesOf = keys.Select(k => k is not null && index.TryGetValue(k, out int i) ? i
                                        : index.GetValueOrDefault(OtherSeries, -1))
                           .ToList();
        var positions = names.Select((_, k) => Enumerable.Range(0, total).Where(i => seriesOf[i] == k).ToList())
                             .ToList();

        // The last `window` battles of one line, counted in its own index.
        var rows = sample.Select(i => (StatPart[])
        [
            .. positions.Select(own =>
            {
                int h = upperBound(own, i);
                if (h < window)
                    return new StatPart(double.NaN, h);
                var span = own.GetRange(h - window, window);
                var battles = span.Select(j => ordered[j]).ToList();
                return part(shown(StatsEngine.measure(battles, chart.Metric, battles.Count), overall, mode), battles.Count);
            }),
        ])
        .Select((parts, n) =>
        {
            int from = Math.Max(0, sample[n] - window + 1);
            return new StatPoint(label(sample[n]), double.NaN, sample[n] - from + 1)
            {
                Parts = parts,
                Position = sample[n],
            };
        })
        .ToList();

        return new StatResult(rows, total, rows.Count)
        {
            Series = names,
            Layout = SeriesLayout.Grouped,
            ValueMetric = chart.Metric,
            Overall = overall,
            Values = mode,
        };
    }

    /// <summary>The facts behind one point of a rolling axis — the window ending at
    /// <paramref name="position"/>, of one of its lines, newest first.</summary>
    public static List<BattleFact> RollingFactsOf(IEnumerable<BattleFact> facts,
        ChartDefinition chart, int position,
        string? series = null, IReadOnlyList<string>? seriesNames = null)
    {
        int window = chart.RollingWindow > 0 ? chart.RollingWindow : 100;
        bool needsResult = MetricNeedsResult(chart.Metric)
                           || (chart.SplitBy is { } s && DimensionNeedsResult(s))
                           || !chart.IncludeWithoutResult;
        var ordered = chart.Filter.Apply(facts,
                f => (!needsResult || f.HasResult) && f.Date is not null)
            .OrderBy(f => f.Date!.Value)
            .ThenBy(f => f.ReplayId)
            .Take(position + 1)
            .ToList();
        if (series is not null && chart.SplitBy is { } splitBy)
        {
            var known = (seriesNames ?? [])
                .Where(n => n != OtherSeries)
                .ToHashSet(StringComparer.Ordinal);
            ordered = ordered.Where(f =>
            {
                string? name = StatsEngine.group(f, splitBy)?.Label;
                return series == OtherSeries
                    ? name == null || !known.Contains(name)
                    : name == series;
            }).ToList();
        }
        return ordered
            .Skip(Math.Max(0, ordered.Count - window))
            .Reverse()
            .ToList();
    }

    /// <summary>The roughly <see cref="MaxRollingPoints"/> positions an axis is
    /// sampled at — every step-th position and always both ends.</summary>
    private static List<int> sampled(int first, int last)
    {
        int step = Math.Max(1, (int)Math.Ceiling((last - first + 1) / (double)MaxRollingPoints));
        var positions = new List<int>();
        for (int i = first; i <= last; i += step)
            positions.Add(i);
        if (positions[^1] != last)
            positions.Add(last);
        return positions;
    }

    /// <summary>How many of a sorted list are at most <paramref name="value"/>.</summary>
    private static int upperBound(List<int> sorted, int value)
    {
        int lo = 0, hi = sorted.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (sorted[mid] <= value)
                lo = mid + 1;
            else
                hi = mid;
        }
        return lo;
    }

    /// <summary>A measured value with its bounds over <see cref="Units"/> battles.
    /// Bounds that do not exist are NaN, like the value.</summary>
    private readonly record struct Measure(double Value, double Low, double High, int Units)
    {
        public static Measure Plain(double value, int units) => new(value, double.NaN, double.NaN, units);
    }
}
