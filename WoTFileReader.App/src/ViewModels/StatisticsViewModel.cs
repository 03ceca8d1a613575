/*
 * Holds the state of the statistics screen: the loaded battle facts, the choice lists behind every
 * control, the catalog of preset and saved own charts, and the battle list opened from a chart.
 * Each control change reaches onPropertyChanged and recomputes at once. load() applies a whole
 * chart with recomputing suppressed and recomputes once at the end. ReloadAsync builds the facts
 * off the UI thread and picks the default player. Filters hold the client's name for the random
 * battle mode; neutral() converts it to the stored name before a chart is saved, and local()
 * converts it back when one is loaded.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WoTFileReader.App.Controls;
using WoTFileReader.Localization;
using WoTFileReader.Statistics;
using WoTFileReader.Storage;

namespace WoTFileReader.App.ViewModels;

public partial class StatisticsViewModel : ViewModelBase
{
    /// <summary>
    /// Dimension choices in dropdown order. Rolling comes last and is left out of SplitChoices.
    /// </summary>
    public static IReadOnlyList<Choice<StatDimension>> Dimensions { get; } = new[]
    {
        new Choice<StatDimension>(StatDimension.Vehicle, Tr.L("Panzer")),
        new Choice<StatDimension>(StatDimension.Map, "Map"),
        new Choice<StatDimension>(StatDimension.Tier, Tr.L("Stufe")),
        new Choice<StatDimension>(StatDimension.Nation, "Nation"),
        new Choice<StatDimension>(StatDimension.VehicleClass, Tr.L("Klasse")),
        new Choice<StatDimension>(StatDimension.Mode, Tr.L("Modus")),
        new Choice<StatDimension>(StatDimension.Outcome, Tr.L("Ergebnis")),
        new Choice<StatDimension>(StatDimension.MatchmakingPosition, Tr.L("Matchmaking (Top-/Low-Tier)")),
        new Choice<StatDimension>(StatDimension.TierGap, Tr.L("Stufen unter dem Top-Tier")),
        new Choice<StatDimension>(StatDimension.Mastery, Tr.L("Meisterschaftsabzeichen")),
        new Choice<StatDimension>(StatDimension.Year, Tr.L("Jahr")),
        new Choice<StatDimension>(StatDimension.Month, Tr.L("Monat")),
        new Choice<StatDimension>(StatDimension.Weekday, Tr.L("Wochentag")),
        new Choice<StatDimension>(StatDimension.Hour, Tr.L("Uhrzeit")),
        new Choice<StatDimension>(StatDimension.Rolling, Tr.L("Verlauf (gleitend)"))
    };

    /// <summary>How many battles back each point of an over-time chart covers: 50 to 500.</summary>
    public static IReadOnlyList<Choice<int>> RollingChoices { get; } = new[]
    {
        new Choice<int>(50, Tr.L("über {0} Gefechte", 50)),
        new Choice<int>(100, Tr.L("über {0} Gefechte", 100)),
        new Choice<int>(250, Tr.L("über {0} Gefechte", 250)),
        new Choice<int>(500, Tr.L("über {0} Gefechte", 500))
    };

    /// <summary>
    /// Metric choices. The labels also feed titles and axis titles, and titleOf requires every
    /// metric a chart uses to be listed here.
    /// </summary>
    public static IReadOnlyList<Choice<StatMetric>> Metrics { get; } = new[]
    {
        new Choice<StatMetric>(StatMetric.Battles, Tr.L("Anzahl Gefechte")),
        new Choice<StatMetric>(StatMetric.ShareOfBattles, Tr.L("Anteil der Gefechte")),
        new Choice<StatMetric>(StatMetric.WinRate, Tr.L("Siegquote")),
        new Choice<StatMetric>(StatMetric.SurvivalRate, Tr.L("Überlebensrate")),
        new Choice<StatMetric>(StatMetric.AvgDamage, Tr.L("Ø Schaden")),
        new Choice<StatMetric>(StatMetric.AvgDamageReceived, Tr.L("Ø erhaltener Schaden")),
        new Choice<StatMetric>(StatMetric.DamageRatio, Tr.L("Schadensverhältnis (gemacht / erhalten)")),
        new Choice<StatMetric>(StatMetric.DamagePerShot, Tr.L("Schaden pro Schuss")),
        new Choice<StatMetric>(StatMetric.DamagePerMinute, Tr.L("Schaden pro Minute (Lebenszeit)")),
        new Choice<StatMetric>(StatMetric.HitRate, Tr.L("Trefferquote")),
        new Choice<StatMetric>(StatMetric.PierceRate, Tr.L("Durchschlagsquote")),
        new Choice<StatMetric>(StatMetric.AvgAssist, Tr.L("Ø Assist")),
        new Choice<StatMetric>(StatMetric.AvgCombined, Tr.L("Ø Schaden + Assist")),
        new Choice<StatMetric>(StatMetric.AvgBlocked, Tr.L("Ø geblockt")),
        new Choice<StatMetric>(StatMetric.AvgKills, Tr.L("Ø Abschüsse")),
        new Choice<StatMetric>(StatMetric.AvgSpotted, Tr.L("Ø aufgeklärt")),
        new Choice<StatMetric>(StatMetric.AvgXp, Tr.L("Ø Erfahrung")),
        new Choice<StatMetric>(StatMetric.AvgCredits, Tr.L("Ø Credits (netto)")),
        new Choice<StatMetric>(StatMetric.TotalCredits, Tr.L("Credits gesamt (netto)")),
        new Choice<StatMetric>(StatMetric.AvgLifeTime, Tr.L("Ø Lebensdauer")),
        new Choice<StatMetric>(StatMetric.AvgDuration, Tr.L("Ø Gefechtsdauer")),
        new Choice<StatMetric>(StatMetric.AvgMileage, Tr.L("Ø Strecke")),
        new Choice<StatMetric>(StatMetric.AvgShots, Tr.L("Schüsse pro Gefecht")),
        new Choice<StatMetric>(StatMetric.HitChassisShare, Tr.L("Eigene Treffer aufs Fahrwerk")),
        new Choice<StatMetric>(StatMetric.HitTurretShare, Tr.L("Eigene Treffer auf den Turm")),
        new Choice<StatMetric>(StatMetric.TakenPierceRate, Tr.L("Erhaltene Treffer mit Durchschlag")),
        new Choice<StatMetric>(StatMetric.TakenTurretShare, Tr.L("Erhaltene Treffer am Turm"))
    };

    /// <summary>
    /// Chart kind choices. The first, Bars, is the default and the fallback in load().
    /// </summary>
    public static IReadOnlyList<Choice<ChartKind>> Kinds { get; } = new[]
    {
        new Choice<ChartKind>(ChartKind.Bars, Tr.L("Balken")),
        new Choice<ChartKind>(ChartKind.Columns, Tr.L("Säulen")),
        new Choice<ChartKind>(ChartKind.Line, Tr.L("Linie")),
        new Choice<ChartKind>(ChartKind.Pie, Tr.L("Kreis")),
        new Choice<ChartKind>(ChartKind.Radar, Tr.L("Netz")),
        new Choice<ChartKind>(ChartKind.Scatter, Tr.L("Punktwolke")),
        new Choice<ChartKind>(ChartKind.Grid, Tr.L("Raster"))
    };

    /// <summary>
    /// Sort choices. Presets use Natural where their groups have an order of their own, such as
    /// tiers or hours.
    /// </summary>
    public static IReadOnlyList<Choice<StatSort>> Sorts { get; } = new[]
    {
        new Choice<StatSort>(StatSort.ValueDescending, Tr.L("Größter Wert zuerst")),
        new Choice<StatSort>(StatSort.ValueAscending, Tr.L("Kleinster Wert zuerst")),
        new Choice<StatSort>(StatSort.Natural, Tr.L("Natürliche Reihenfolge"))
    };

    /// <summary>
    /// A Top of 0 stands for all groups; load() falls back to it when a stored Top has no matching
    /// choice.
    /// </summary>
    public static IReadOnlyList<Choice<int>> TopChoices { get; } = new[]
    {
        new Choice<int>(10, "Top 10"),
        new Choice<int>(20, "Top 20"),
        new Choice<int>(50, "Top 50"),
        new Choice<int>(0, Tr.L("Alle"))
    };

    /// <summary>
    /// load() picks the largest choice not above a stored minimum, so a stored 30 shows as 20, and
    /// anything below 1 shows as 1.
    /// </summary>
    public static IReadOnlyList<Choice<int>> MinBattleChoices { get; } = new[]
    {
        new Choice<int>(1, Tr.L("ab 1 Gefecht")),
        new Choice<int>(5, Tr.L("ab 5 Gefechten")),
        new Choice<int>(10, Tr.L("ab 10 Gefechten")),
        new Choice<int>(20, Tr.L("ab 20 Gefechten")),
        new Choice<int>(50, Tr.L("ab 50 Gefechten")),
        new Choice<int>(100, Tr.L("ab 100 Gefechten"))
    };

    /// <summary>
    /// The first choice, with value null, means no split; every dimension but Rolling follows.
    /// </summary>
    public static IReadOnlyList<Choice<StatDimension?>> SplitChoices { get; } =
        new[] { new Choice<StatDimension?>(null, Tr.L("nichts")) }
            .Concat(Dimensions.Where(d => d.Value != StatDimension.Rolling)
                .Select(d => new Choice<StatDimension?>(d.Value, d.Label)))
            .ToList();

    /// <summary>
    /// Split layout choices; recompute forces Grouped for a split heatmap whatever is picked here.
    /// </summary>
    public static IReadOnlyList<Choice<SplitLayout>> SplitLayouts { get; } = new[]
    {
        new Choice<SplitLayout>(SplitLayout.Stacked, Tr.L("Gestapelt")),
        new Choice<SplitLayout>(SplitLayout.Stacked100, Tr.L("Gestapelt (100 %)")),
        new Choice<SplitLayout>(SplitLayout.Grouped, Tr.L("Nebeneinander"))
    };

    /// <summary>
    /// Value mode choices. Deviation and Index are relative to the selection's overall value.
    /// </summary>
    public static IReadOnlyList<Choice<ValueMode>> ValueModes { get; } = new[]
    {
        new Choice<ValueMode>(ValueMode.Absolute, Tr.L("Wie gerechnet")),
        new Choice<ValueMode>(ValueMode.Deviation, Tr.L("Abweichung vom Schnitt")),
        new Choice<ValueMode>(ValueMode.Index, Tr.L("Index (Schnitt = 100)"))
    };

    /// <summary>
    /// Compare layout choices; rolling charts, scatters and pies are always drawn side by side.
    /// </summary>
    public static IReadOnlyList<Choice<CompareLayout>> CompareLayouts { get; } = new[]
    {
        new Choice<CompareLayout>(CompareLayout.Combined, Tr.L("In einem Diagramm")),
        new Choice<CompareLayout>(CompareLayout.SideBySide, Tr.L("Nebeneinander"))
    };

    /// <summary>
    /// Presets filter on the neutral mode name; load() converts it to the client's title for the
    /// screen.
    /// </summary>
    private static readonly ChartFilter RandomOnly = new() { Modes = [RandomBattle] };

    /// <summary>
    /// Built-in charts, listed before own charts in the catalog. ChartEntry marks them as presets,
    /// so SaveChart never overwrites them and DeleteChart never removes them.
    /// </summary>
    public static IReadOnlyList<ChartDefinition> Presets { get; } = new[]
    {
        // How am I doing over time? A line across the battles, not a bar per slice of them.
        new ChartDefinition
        {
            Name = Tr.L("Werde ich besser? (Siegquote)"), Dimension = StatDimension.Rolling, Metric = StatMetric.WinRate,
            Filter = RandomOnly, RollingWindow = 100, Kind = ChartKind.Line, Sort = StatSort.Natural, Top = 0
        },
        new ChartDefinition
        {
            Name = Tr.L("Werde ich besser? (Schaden)"), Dimension = StatDimension.Rolling, Metric = StatMetric.AvgDamage,
            Filter = RandomOnly, RollingWindow = 100, Kind = ChartKind.Line, Sort = StatSort.Natural, Top = 0
        },
        // Each map against the average of the selection: the weakest maps first.
        new ChartDefinition
        {
            Name = Tr.L("Auf welchen Maps liege ich unter meinem Schnitt?"), Dimension = StatDimension.Map,
            Metric = StatMetric.WinRate, Filter = RandomOnly, Values = ValueMode.Deviation, MinBattles = 20, Sort = StatSort.ValueAscending, Top = 0
        },
        // One point per tank: damage dealt against win rate.
        new ChartDefinition
        {
            Name = Tr.L("Welche Panzer liegen mir?"), Dimension = StatDimension.Vehicle, Metric = StatMetric.AvgDamage,
            MetricY = StatMetric.WinRate, Kind = ChartKind.Scatter, Filter = RandomOnly, MinBattles = 20, Top = 0
        },
        new ChartDefinition
        {
            Name = Tr.L("Wie spiele ich als Low-Tier? (Siegquote)"), Dimension = StatDimension.MatchmakingPosition,
            Metric = StatMetric.WinRate, Filter = RandomOnly, Sort = StatSort.Natural, Kind = ChartKind.Columns, Top = 0
        },
        new ChartDefinition
        {
            Name = Tr.L("Wie spiele ich als Low-Tier? (Schaden)"), Dimension = StatDimension.MatchmakingPosition,
            Metric = StatMetric.AvgDamage, Filter = RandomOnly, Sort = StatSort.Natural, Kind = ChartKind.Columns, Top = 0
        },
        new ChartDefinition
        {
            Name = Tr.L("Welche Klasse auf welcher Map?"), Dimension = StatDimension.Map, SplitBy = StatDimension.VehicleClass,
            Metric = StatMetric.WinRate, Values = ValueMode.Deviation, Kind = ChartKind.Grid, Filter = RandomOnly,
            MinBattles = 10, Sort = StatSort.Natural, Top = 0
        },
        new ChartDefinition
        {
            Name = Tr.L("Wie oft Low-Tier?"), Dimension = StatDimension.MatchmakingPosition, Metric = StatMetric.ShareOfBattles, Filter = RandomOnly,
            Sort = StatSort.Natural, Kind = ChartKind.Pie, Top = 0
        },
        new ChartDefinition
        {
            Name = Tr.L("Siegquote nach Stufen-Abstand"), Dimension = StatDimension.TierGap, Metric = StatMetric.WinRate,
            Filter = RandomOnly, Sort = StatSort.Natural, Kind = ChartKind.Columns, Top = 0
        },
        new ChartDefinition
        {
            Name = Tr.L("Wo werde ich durchschlagen? (pro Panzer)"), Dimension = StatDimension.Vehicle, Metric = StatMetric.TakenPierceRate,
            Filter = RandomOnly, MinBattles = 20, Top = 20
        },
        new ChartDefinition
        {
            Name = Tr.L("Bester Panzer (Ø Schaden + Assist)"), Dimension = StatDimension.Vehicle, Metric = StatMetric.AvgCombined,
            Filter = RandomOnly, MinBattles = 20, Top = 20
        },
        new ChartDefinition { Name = Tr.L("Gefechte pro Panzer"), Dimension = StatDimension.Vehicle, Metric = StatMetric.Battles, Top = 20 },
        new ChartDefinition
        {
            Name = Tr.L("Gefechte nach Klasse"), Dimension = StatDimension.VehicleClass, Metric = StatMetric.Battles,
            Sort = StatSort.Natural, Kind = ChartKind.Pie, Top = 0
        },
        new ChartDefinition
        {
            Name = Tr.L("Siegquote nach Klasse"), Dimension = StatDimension.VehicleClass, Metric = StatMetric.WinRate,
            Filter = RandomOnly, Sort = StatSort.Natural, Kind = ChartKind.Radar, Top = 0
        },
        new ChartDefinition
        {
            Name = Tr.L("Ø Schaden nach Nation"), Dimension = StatDimension.Nation, Metric = StatMetric.AvgDamage, Filter = RandomOnly,
            MinBattles = 20, Sort = StatSort.Natural, Kind = ChartKind.Radar, Top = 0
        },
        new ChartDefinition
        {
            Name = Tr.L("Ø Schaden pro Stufe"), Dimension = StatDimension.Tier, Metric = StatMetric.AvgDamage,
            Filter = RandomOnly, Sort = StatSort.Natural, Kind = ChartKind.Columns, Top = 0
        },
        new ChartDefinition
        {
            Name = Tr.L("Gefechte pro Monat"), Dimension = StatDimension.Month, Metric = StatMetric.Battles,
            Kind = ChartKind.Line, Sort = StatSort.Natural, Top = 0
        },
        new ChartDefinition
        {
            Name = Tr.L("Siegquote nach Uhrzeit"), Dimension = StatDimension.Hour, Metric = StatMetric.WinRate,
            Filter = RandomOnly, Kind = ChartKind.Columns, Sort = StatSort.Natural, Top = 0
        },
        new ChartDefinition { Name = Tr.L("Credits pro Map"), Dimension = StatDimension.Map, Metric = StatMetric.AvgCredits, Filter = RandomOnly, MinBattles = 20, Top = 20 }
    };

    /// <summary>The previous name of the preset of the same meaning, for catalogs that did not follow the rename.</summary>
    private static readonly Dictionary<string, string> renamedPresets = new()
    {
        [Tr.L("Siegquote pro Map")] = Tr.L("Auf welchen Maps liege ich unter meinem Schnitt?")
    };

    /// <summary>
    /// Matches by name first and then through renamedPresets, so a chart that refers to an old
    /// preset name still finds the preset.
    /// </summary>
    private static ChartDefinition? presetNamed(string name) =>
        Presets.FirstOrDefault(p => p.Name == name) is { } preset ? preset :
        renamedPresets.TryGetValue(name, out var renamed) ? Presets.FirstOrDefault(p => p.Name == renamed) : null;

    public IReadOnlyList<BattleFact> Facts => facts;

    /// <summary>
    /// The neutral name for the random battle mode, used by presets and saved charts.
    /// </summary>
    private const string RandomBattle = "Random Battle";

    /// <summary>
    /// Rows of the battle list opened from a chart, at most MaxBattleRows of them.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<StatBattleRow> battleRows = [];
    [ObservableProperty] private string battleTitle = "";
    [ObservableProperty] private string battleNote = "";
    /// <summary>
    /// Whether the battle list is open; HideBattles and each recompute close it.
    /// </summary>
    [ObservableProperty] private bool isShowingBattles;
    /// <summary>Turns a replay entry into the screen that shows it: the chart switch knows that, not the screen.</summary>
    public Action<long>? OpenBattle { get; init; }
    /// <summary>
    /// All facts of the library, replaced as a whole by ReloadAsync; empty until the first load
    /// finishes.
    /// </summary>
    private List<BattleFact> facts = [];
    /// <summary>
    /// The player with the most battles in the library, or null when no fact names a player.
    /// </summary>
    private string? defaultPlayer;
    /// <summary>
    /// Set by the first load, so the default player is applied to the chart on screen only once.
    /// </summary>
    private bool playerChosen;
    /// <summary>
    /// The client's current name for the random battle mode. Until the first load it equals the
    /// neutral name, so neutral() and local() change nothing.
    /// </summary>
    private string randomBattleTitle = RandomBattle;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSplit))]
    [NotifyPropertyChangedFor(nameof(ShowsSplitLayout))]
    private Choice<StatDimension?> selectedSplit = SplitChoices[0];

    [ObservableProperty] private Choice<SplitLayout> selectedSplitLayout = SplitLayouts[0];
    [ObservableProperty] private Choice<CompareLayout> selectedCompareLayout = CompareLayouts[0];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSettingsHint))]
    private string settingsHint = "";

    /// <summary>
    /// The panes the view draws: one, or two for a side-by-side comparison.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<ChartPane> panes = [];
    [ObservableProperty] private string chartName = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRolling))]
    [NotifyPropertyChangedFor(nameof(ShowsGroupOptions))]
    [NotifyPropertyChangedFor(nameof(ShowsSplitLayout))]
    private Choice<StatDimension> selectedDimension = Dimensions[0];

    /// <summary>
    /// Index 1 is the 100-battle window, also the fallback in load().
    /// </summary>
    [ObservableProperty] private Choice<int> selectedRolling = RollingChoices[1];
    /// <summary>
    /// The y-axis metric of a scatter; it defaults to win rate.
    /// </summary>
    [ObservableProperty] private Choice<StatMetric> selectedMetricY = Metrics.First(m => m.Value == StatMetric.WinRate);
    [ObservableProperty] private Choice<StatMetric> selectedMetric = Metrics[0];
    [ObservableProperty] private Choice<ChartKind> selectedKind = Kinds[0];
    [ObservableProperty] private Choice<StatSort> selectedSort = Sorts[0];
    [ObservableProperty] private Choice<int> selectedTop = TopChoices[1];
    [ObservableProperty] private Choice<int> selectedMinBattles = MinBattleChoices[0];
    [ObservableProperty] private Choice<ValueMode> selectedValues = ValueModes[0];
    /// <summary>
    /// Passed to StatsEngine through current(); changing it recomputes like any Selected choice.
    /// </summary>
    [ObservableProperty] private bool includeWithoutResult = true;
    /// <summary>
    /// True from construction until the first load finishes, so an empty chart meanwhile says it is
    /// loading.
    /// </summary>
    [ObservableProperty] private bool isLoading = true;

    /// <summary>
    /// Charts holding more battles than one list of rows should show; the true count is always above them.
    /// </summary>
    private const int MaxBattleRows = 500;

    [RelayCommand]
    private void OpenBattleRow(StatBattleRow? row)
    {
        // A null row, or no OpenBattle handler, does nothing.
        if (row is not null) OpenBattle?.Invoke(row.ReplayId);
    }

    [RelayCommand]
    public void HideBattles()
    {
        // Called from recompute too, so a list never outlives the chart it came from.
        IsShowingBattles = false;
        BattleRows = [];
    }

    /// <summary>Lists the battles behind one bar, point or slice, so that a result can be checked in the games.</summary>
    public void ShowBattles(ChartPane pane, string group, int? part, int index = -1)
    {
        // Panes without a Source, such as the placeholder shown before facts exist, have no
        // battles to list.
        if (pane.Source is not { } charted) return;

        // In a comparison the side clicked decides the filter; otherwise the part decides the series.
        var definition = charted;
        string? series = null;
        string title = group;
        // Only a combined comparison pane carries a CompareFilter in its Source; side-by-side
        // panes already hold their own side's filter. Part 1 is side B, and any other part, or
        // none, is side A.
        if (charted.CompareFilter is { } compare)
        {
            var isB = part == 1;
            definition = isB
                ? charted with { Filter = compare, CompareFilter = null }
                : charted with { CompareFilter = null };
            title = $"{group} · {(isB ? "B" : "A")}";
        }
        else if (part is { } seriesIndex && seriesIndex < pane.Series.Count)
        {
            // A part index beyond the pane's series is ignored, and the whole group is listed.
            series = pane.Series[seriesIndex];
            title = $"{group} · {series}";
        }

        // A rolling point answers for the battles ending at it, most recent first: the games around that point.
        var facts = definition.Dimension == StatDimension.Rolling && index is >= 0 && index < pane.Points.Count &&
                    pane.Points[index].Position is { } before
            ? StatsEngine.RollingFactsOf(this.facts, definition, before, series, pane.Series)
            : StatsEngine.FactsOf(this.facts, definition, group, series, pane.Series);
        // The local facts shadow the field; this.facts is the whole library. A rolling title reads
        // "up to" the clicked point.
        if (definition.Dimension == StatDimension.Rolling)
            title = Tr.L("bis {0}", title);

        BattleTitle = Tr.L("{0}: {1}", title, Format.Battles(facts.Count));
        // Zero battles occurs for a group with no battles of its own, as the note says. More than
        // MaxBattleRows battles lists only the newest.
        BattleNote = facts.Count == 0
            ? Tr.L("Für diese Gruppe gibt es keine einzelnen Gefechte (z. B. „Sonstige“ im Kreisdiagramm).")
            : facts.Count > MaxBattleRows
                ? Tr.L("Die neuesten {0:N0} – Doppelklick öffnet das Gefecht.", MaxBattleRows)
                : Tr.L("Neueste zuerst – Doppelklick öffnet das Gefecht.");
        // Only the first MaxBattleRows rows are built; the title still shows the full count.
        BattleRows = facts.Take(MaxBattleRows).Select(row).ToList();
        IsShowingBattles = true;
    }

    /// <summary>
    /// A missing date or damage shows as an empty cell, and an Unknown outcome shows as without
    /// result.
    /// </summary>
    private static StatBattleRow row(BattleFact f) => new(
        f.ReplayId, f.Date?.ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? "", f.Map, f.VehicleName,
        f.Outcome == BattleOutcome.Unknown ? Tr.L("ohne Ergebnis") : outcomeName(f.Outcome),
        f.Damage?.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) ?? "");

    // Every control of the charting screen works at the same time: change the choice, recompute at once.
    // The input is small, the computation a few milliseconds, and a single "Update" button read like a
    // rule; noticing the missed update meant believing one was looking at data nobody had counted.
    public StatisticsViewModel(IEnumerable<ChartDefinition> savedCharts, Action<IReadOnlyList<ChartDefinition>> saveCharts)
    {
        // Receives the own charts whenever the catalog changes.
        this.saveCharts = saveCharts;
        var saved = savedCharts.ToList();
        // Each saved chart is upgraded with a lookup that finds a referenced name among the saved
        // charts first and the presets second, old preset names included.
        var own = saved.Select(c => c.Upgrade(name => saved.FirstOrDefault(a => a.Name == name) ?? presetNamed(name))).ToList();
        // Presets come first, so Charts[0] is always the first preset.
        Charts = new ObservableCollection<ChartEntry>(
            Presets.Select(p => new ChartEntry(p, true))
                .Concat(own.Select(c => new ChartEntry(c, false))));

        // Older catalogs are saved once in their upgraded form.
        if (!own.SequenceEqual(saved)) persist();
        // The handler is attached before the first selection, which loads Charts[0] through
        // OnSelectedChartChanged; with no facts yet, that shows the loading placeholder.
        PropertyChanged += onPropertyChanged;
        SelectedChart = Charts[0];
    }

    public ObservableCollection<ChartEntry> Charts { get; }

    /// <summary>
    /// Receives only the own charts, in catalog order; presets are never saved.
    /// </summary>
    private readonly Action<IReadOnlyList<ChartDefinition>> saveCharts;

    /// <summary>
    /// Null when no catalog entry is open, as after NewChart.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteChartCommand))]
    [NotifyPropertyChangedFor(nameof(SaveLabel))]
    private ChartEntry? selectedChart;

    /// <summary>A chart with a second grouping is a stacked one.</summary>
    public bool IsSplit => SelectedSplit.Value is not null;

    /// <summary>
    /// The hint row shows only while recompute left a hint.
    /// </summary>
    public bool HasSettingsHint => SettingsHint.Length > 0;

    public bool IsScatter => SelectedKind.Value == ChartKind.Scatter;

    public bool IsRolling => SelectedDimension.Value == StatDimension.Rolling;

    /// <summary>Grouping options have no meaning for an over-time chart.</summary>
    public bool ShowsGroupOptions => !IsRolling;

    /// <summary>The split layout applies to split charts, except over time and in a heatmap.</summary>
    public bool ShowsSplitLayout => IsSplit && !IsRolling && SelectedKind.Value != ChartKind.Grid;

    /// <summary>(Re)loads the facts from the library in the background; call on the UI thread.</summary>
    public async Task ReloadAsync(ReplayQueries queries)
    {
        // Setting IsLoading does not recompute; the recompute inside load() below sees it still
        // true.
        IsLoading = true;
        // The single largest cost on the statistics screen is building hundreds of thousands of facts from
        // the database; doing it on the calling thread blocked every frame until the window opened.
        var (facts, title) = await Task.Run(() => (queries.GetBattleFacts(), queries.GetRandomBattleTitle()));
        // The chart on screen, with the random battle mode under its stored name.
        var current = neutral(this.current());
        this.facts = facts;
        randomBattleTitle = title;

        // On a tie, the player whose battles come first in the facts wins, since GroupBy keeps
        // first-seen order and OrderByDescending is stable.
        defaultPlayer = this.facts.Where(f => f.Player.Length > 0).GroupBy(f => f.Player)
            .OrderByDescending(g => g.Count()).FirstOrDefault()?.Key;
        // The list editors now offer values from the new facts.
        refreshFilterOptions();

        // Once per screen: a player chosen mid-session belongs to that session, not to charts about to load.
        var applied = current;
        // Later reloads keep whatever player the chart on screen has.
        if (!playerChosen) { applied = withDefaultPlayer(applied); playerChosen = true; }
        // load() converts the mode back with the new title and recomputes once.
        load(applied);
        IsLoading = false;
    }

    /// <summary>
    /// Statistics is about the person running the client; a library of three players opens as one of them.
    /// The replays stay all imported, and the other players stay one click away in the filter bar, so the
    /// first picture is not a mix of every account ever played — which says nothing about the player in front of it.
    /// </summary>
    private ChartDefinition withDefaultPlayer(ChartDefinition d)
    {
        // A filter that already names players keeps them; only an empty player list gets the
        // default.
        ChartFilter withPlayer(ChartFilter f) => f.Players is { Count: > 0 } ? f : f with { Players = [defaultPlayer!] };
        // A library without named players leaves the chart unchanged.
        if (defaultPlayer is null) return d;
        return d with { Filter = withPlayer(d.Filter), CompareFilter = d.CompareFilter is { } c ? withPlayer(c) : null };
    }

    // The open chart changed: its fields are restored, its name too, and it is recomputed once.
    partial void OnSelectedChartChanged(ChartEntry? value)
    {
        // Every opened chart without a player filter gets the default player. A null selection, as
        // in NewChart, loads nothing.
        if (value is not null) { ChartName = value.Name; load(withDefaultPlayer(value.Definition)); }
    }

    partial void OnChartNameChanged(string value)
    {
        // The name appears in pane names and titles, so a rename recomputes, except while load()
        // applies a chart.
        if (!applying) recompute();
    }

    partial void OnSelectedKindChanged(Choice<ChartKind> value)
    {
        // IsScatter and ShowsSplitLayout depend on the kind. The recompute itself comes from
        // onPropertyChanged, since the name starts with Selected.
        OnPropertyChanged(nameof(IsScatter));
        OnPropertyChanged(nameof(ShowsSplitLayout));
    }

    // Duplicating stores what is on screen, even unsaved changes; the copy takes its place at once.
    [RelayCommand]
    private void DuplicateChart()
    {
        // A blank name falls back to a generic base, and the copy suffix is appended.
        var baseName = (string.IsNullOrWhiteSpace(ChartName) ? Tr.L("Diagramm") : ChartName.Trim()) + Tr.L(" (Kopie)");
        var name = baseName;
        // Example: when "X (Kopie)" is taken, the loop tries "X (Kopie 2)", then "X (Kopie 3)",
        // until no chart, preset or own, has the name.
        for (var i = 2; Charts.Any(c => c.Name == name); i++) name = $"{baseName.TrimEnd(')')} {i})";
        // Stored in neutral form. Selecting the entry below loads it back and switches the screen
        // to the copy.
        var entry = new ChartEntry(neutral(current()) with { Name = name }, false);
        Charts.Add(entry);
        persist();
        SelectedChart = entry;
    }

    // A fresh chart with the default choices, keeping the current filter.
    [RelayCommand]
    private void NewChart()
    {
        // Clearing the selection first means a later save adds a new own chart instead of
        // replacing one.
        SelectedChart = null;
        ChartName = Tr.L("Neues Diagramm");
        // Every setting returns to its default except filter A, which is carried over.
        load(new ChartDefinition { Name = ChartName, Filter = filterA });
    }

    /// <summary>
    /// An open own chart is updated in place; a preset, or no selection, is saved as a new own
    /// chart.
    /// </summary>
    public string SaveLabel => SelectedChart is { IsPreset: false }
        ? Tr.L("Änderungen speichern")
        : Tr.L("Als eigenes Diagramm speichern");

    [RelayCommand]
    private void SaveChart()
    {
        var name = string.IsNullOrWhiteSpace(ChartName) ? Tr.L("Eigenes Diagramm") : ChartName.Trim();
        var entry = new ChartEntry(neutral(current()) with { Name = name }, false);
        // Only an open own chart can be overwritten; an open preset is saved as a new own chart.
        var own = SelectedChart is { IsPreset: false } selected ? selected : null;

        // The name must stay unique among own charts: when another one carries it, that one is replaced.
        if (Charts.FirstOrDefault(c => !c.IsPreset && c.Name == name && c != own) is { } clash)
        {
            // Example: own chart "A" renamed to "B" while own chart "B" exists: A's slot takes the
            // new entry and the old B is removed. Presets are not checked, so an own chart may
            // share a preset's name.
            if (own is not null) { Charts[Charts.IndexOf(own)] = entry; Charts.Remove(clash); }
            else Charts[Charts.IndexOf(clash)] = entry;
        }
        else if (own is not null)
            Charts[Charts.IndexOf(own)] = entry;
        else
            Charts.Add(entry);

        persist();
        // Selecting the entry reloads it, so the screen shows exactly what was stored.
        SelectedChart = entry;
    }

    [RelayCommand(CanExecute = nameof(CanDeleteChart))]
    private void DeleteChart()
    {
        // Presets and an empty selection cannot be deleted; CanDeleteChart disables the command
        // for them.
        if (SelectedChart is not { IsPreset: false } own) return;

        Charts.Remove(own);
        persist();
        // After a deletion the first preset opens.
        SelectedChart = Charts[0];
    }

    private bool CanDeleteChart() => SelectedChart is { IsPreset: false };

    /// <summary>
    /// Sends every own chart, in catalog order, each time; presets are left out.
    /// </summary>
    private void persist() => saveCharts(Charts.Where(c => !c.IsPreset).Select(c => c.Definition).ToList());

    /// <summary>
    /// The filter controls speak in the client's name for the random battles mode; converted to the locally
    /// stored mode before it is computed with, and the other way round for the screen.
    /// </summary>
    private ChartDefinition neutral(ChartDefinition d) =>
        d with
        {
            Filter = d.Filter.MapModes(m => m == randomBattleTitle ? RandomBattle : m),
            CompareFilter = d.CompareFilter?.MapModes(m => m == randomBattleTitle ? RandomBattle : m)
        };

    /// <summary>
    /// The reverse of neutral(): the stored name becomes the client's title, for the filter
    /// controls.
    /// </summary>
    private ChartFilter local(ChartFilter f) => f.MapModes(m => m == RandomBattle ? randomBattleTitle : m);

    /// <summary>
    /// Reads every control and both filters into one definition. The filters are in their on-screen
    /// form, so saving passes the result through neutral() first.
    /// </summary>
    private ChartDefinition current() => new()
    {
        Name = ChartName,
        Dimension = SelectedDimension.Value,
        Metric = SelectedMetric.Value,
        Kind = SelectedKind.Value,
        Sort = SelectedSort.Value,
        Top = SelectedTop.Value,
        MinBattles = SelectedMinBattles.Value,
        Filter = filterA,
        IncludeWithoutResult = IncludeWithoutResult,
        SplitBy = SelectedSplit.Value,
        SplitLayout = SelectedSplitLayout.Value,
        CompareFilter = filterB,
        CompareLayout = SelectedCompareLayout.Value,
        Values = SelectedValues.Value,
        MetricY = SelectedMetricY.Value,
        RollingWindow = SelectedRolling.Value
    };

    private void load(ChartDefinition d)
    {
        // Applying a stored chart expands into many property changes (dimension, metric, filters, …); one
        // recompute at the end beats dozens, especially while stats load in the background.
        applying = true;
        // Each stored value picks its matching choice; a value without one falls back to a
        // default, mostly the first choice.
        SelectedDimension = Dimensions.FirstOrDefault(c => c.Value == d.Dimension) ?? Dimensions[0];
        SelectedMetric = Metrics.FirstOrDefault(c => c.Value == d.Metric) ?? Metrics[0];
        SelectedKind = Kinds.FirstOrDefault(c => c.Value == d.Kind) ?? Kinds[0];
        SelectedSort = Sorts.FirstOrDefault(c => c.Value == d.Sort) ?? Sorts[0];
        // A stored Top with no matching choice shows as all groups, the last choice.
        SelectedTop = TopChoices.FirstOrDefault(c => c.Value == d.Top) ?? TopChoices[^1];
        SelectedMinBattles = MinBattleChoices.LastOrDefault(c => c.Value <= d.MinBattles) ?? MinBattleChoices[0];
        IncludeWithoutResult = d.IncludeWithoutResult;
        SelectedSplit = SplitChoices.FirstOrDefault(c => c.Value == d.SplitBy) ?? SplitChoices[0];
        SelectedSplitLayout = SplitLayouts.FirstOrDefault(c => c.Value == d.SplitLayout) ?? SplitLayouts[0];
        SelectedCompareLayout = CompareLayouts.FirstOrDefault(c => c.Value == d.CompareLayout) ?? CompareLayouts[0];
        SelectedValues = ValueModes.FirstOrDefault(c => c.Value == d.Values) ?? ValueModes[0];
        SelectedRolling = RollingChoices.FirstOrDefault(c => c.Value == d.RollingWindow) ?? RollingChoices[1];
        // A stored y-axis metric missing from Metrics falls back to win rate, the same default as
        // a new screen.
        SelectedMetricY = Metrics.FirstOrDefault(c => c.Value == d.MetricY) ??
                          Metrics.First(m => m.Value == StatMetric.WinRate);
        // setFilters, unlike updateFilters, does not recompute.
        setFilters(local(d.Filter), d.CompareFilter is { } compare ? local(compare) : null);
        applying = false;
        // The single recompute for the whole chart, run after applying is cleared.
        recompute();
    }

    /// <summary>
    /// True only inside load(); onPropertyChanged and OnChartNameChanged skip their recompute while
    /// it is set.
    /// </summary>
    private bool applying;

    // Any choice changed: recompute, except while a chart is being applied or a filter kind is being picked.
    private void onPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // SelectedChart is excluded because its own handler loads and recomputes.
        if (applying || e.PropertyName is null || e.PropertyName == nameof(SelectedChart)
            || e.PropertyName == nameof(AddFilterKind) || e.PropertyName == nameof(AddCompareFilterKind)) return;

        // Any property whose name starts with "Selected" recomputes, so a new observable property
        // with that prefix will too; derived ones such as IsSplit are ignored.
        if (e.PropertyName.StartsWith("Selected", StringComparison.Ordinal) || e.PropertyName == nameof(IncludeWithoutResult))
            recompute();
    }

    /// <summary>
    /// True while a comparison filter exists; setFilters raises its change.
    /// </summary>
    public bool IsComparing => filterB is not null;

    // --- filters -----------------------------------------------------------------------------------------

    private ChartFilter filterA = ChartFilter.All;
    /// <summary>
    /// Null means no comparison. Both filters hold the on-screen form and are normalized whenever
    /// setFilters sets them.
    /// </summary>
    private ChartFilter? filterB;

    /// <summary>
    /// One chip per active filter of A; rebuilt by setFilters.
    /// </summary>
    public ObservableCollection<FilterChip> ChipsA { get; } = [];
    /// <summary>
    /// B's chips, empty while there is no comparison.
    /// </summary>
    public ObservableCollection<FilterChip> ChipsB { get; } = [];

    /// <summary>
    /// This order sets the order of chips and of describe(); FilterKind.Year has no entry.
    /// </summary>
    public static IReadOnlyList<Choice<FilterKind>> FilterKinds { get; } = new[]
    {
        new Choice<FilterKind>(FilterKind.Player, Tr.L("Spieler")),
        new Choice<FilterKind>(FilterKind.Vehicle, Tr.L("Panzer")),
        new Choice<FilterKind>(FilterKind.Map, "Map"),
        new Choice<FilterKind>(FilterKind.Mode, Tr.L("Modus")),
        new Choice<FilterKind>(FilterKind.Tier, Tr.L("Stufe")),
        new Choice<FilterKind>(FilterKind.VehicleClass, Tr.L("Klasse")),
        new Choice<FilterKind>(FilterKind.Nation, "Nation"),
        new Choice<FilterKind>(FilterKind.Outcome, Tr.L("Ergebnis")),
        new Choice<FilterKind>(FilterKind.Survival, Tr.L("Überlebt")),
        new Choice<FilterKind>(FilterKind.Spot, Tr.L("Matchmaking")),
        new Choice<FilterKind>(FilterKind.Date, Tr.L("Zeitraum")),
        new Choice<FilterKind>(FilterKind.Last, Tr.L("Letzte Gefechte"))
    };

    // --- filter editor ------------------------------------------------------------------------------------

    private Dictionary<FilterKind, IReadOnlyList<(string Value, string Label)>> filterValues = new();

    /// <summary>The tiers a range can start or end at, or none.</summary>
    public static IReadOnlyList<Choice<int?>> TierChoices { get; } =
        new[] { new Choice<int?>(null, Tr.L("beliebig")) }
            .Concat(Enumerable.Range(1, 11).Select(t => new Choice<int?>(t, VehicleLabels.RomanTier(t))))
            .ToList();

    /// <summary>How many of the most recent battles the filter keeps: about a day of play up to much more.</summary>
    private static readonly IReadOnlyList<Choice<int?>> LastChoices = new[] { 25, 50, 100, 250, 500, 1000 }
        .Select(n => new Choice<int?>(n, n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)))
        .ToList();

    /// <summary>
    /// Example with plain numbers: 5 and 8 give "5–8", 5 and 5 give "5", only 5 gives "ab 5", only
    /// 8 gives "bis 8", and neither gives an empty string.
    /// </summary>
    internal static string rangeText<T>(T? from, T? to, Func<T, string> text) where T : struct =>
        from is { } a && to is { } b ? Equals(a, b) ? text(a) : $"{text(a)}–{text(b)}" :
        from is { } c ? Tr.L("ab {0}", text(c)) :
        to is { } d ? Tr.L("bis {0}", text(d)) :
        "";
}
