/*
 * Manages the two filter sets of the statistics screen, A and an optional comparison B: their
 * chips, the editor that changes one filter kind, and the option lists that editor offers. Every
 * change goes through updateFilters, which normalizes both sets, closes the editor, rebuilds both
 * chip lists and recomputes. setFilters does the same without the recompute, for load().
 * refreshFilterOptions must run after facts are loaded so list editors offer values from the
 * library. describe and chipText turn filters into the texts of chips, comparison labels and
 * empty-chart reasons.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WoTFileReader.Localization;
using WoTFileReader.Statistics;
using WoTFileReader.Storage;

namespace WoTFileReader.App.ViewModels;

public partial class StatisticsViewModel
{
    public bool IsEditingFilter => Editor is not null;

    /// <summary>
    /// A new comparison starts with B equal to A, so only what should differ needs changing.
    /// </summary>
    [RelayCommand]
    private void AddComparison() => updateFilters(filterA, filterA);

    /// <summary>
    /// Dropping B also empties ChipsB and turns IsComparing off.
    /// </summary>
    [RelayCommand]
    private void RemoveComparison() => updateFilters(filterA, null);

    private void updateFilters(ChartFilter a, ChartFilter? b)
    {
        setFilters(a, b);
        recompute();
    }

    // Sets both filters, normalized, and their chips, without recomputing.
    private void setFilters(ChartFilter a, ChartFilter? b)
    {
        filterA = a.Normalized();
        filterB = b?.Normalized();
        // Any open editor is closed, because the filter it was opened for has just been replaced.
        Editor = null;
        fillChips(ChipsA, filterA, false);
        // Without a comparison, B's chips are built from ChartFilter.All.
        fillChips(ChipsB, filterB ?? ChartFilter.All, true);
        // IsComparing is computed from filterB, so its change needs raising by hand.
        OnPropertyChanged(nameof(IsComparing));
    }

    // One chip per active filter, in the order of FilterKinds: one command edits it, the other removes it.
    private void fillChips(ObservableCollection<FilterChip> chips, ChartFilter filter, bool isCompare)
    {
        chips.Clear();
        foreach (var kind in FilterKinds.Select(k => k.Value).Where(filter.Has))
        {
            // The remove command reads filterA and filterB when clicked, not when built, and lifts
            // the kind only from its own side: a B chip keeps A unchanged, an A chip keeps B.
            chips.Add(new FilterChip(chipText(kind, filter), new RelayCommand(() => edit(kind, isCompare)),
                new RelayCommand(() => updateFilters(isCompare ? filterA : filterA.Without(kind),
                    isCompare ? filterB?.Without(kind) : filterB)))
            );
        }
    }

    /// <summary>
    /// FilterKind.Year has no entry in FilterKinds, so it takes its label from this fallback.
    /// </summary>
    private static string kindName(FilterKind kind) =>
        FilterKinds.FirstOrDefault(k => k.Value == kind)?.Label ?? Tr.L("Jahr");

    // What a chip shows, and the reason for an empty chart: who, where, which vehicle.
    private string chipText(FilterKind kind, ChartFilter filter)
    {
        string day(DateTime d) => d.ToString("d", System.Globalization.CultureInfo.CurrentCulture);
        // Up to three labels are listed in full; from four on, the first two are shown plus the
        // count of the rest, e.g. five maps give two names and "3 weitere".
        string list(IReadOnlyList<string> labels) => labels.Count > 3
            ? Tr.L("{0} und {1} weitere", string.Join(", ", labels.Take(2)), labels.Count - 2)
            : string.Join(", ", labels);
        // Range kinds go through rangeText, Last shows its battle count, and list kinds show the
        // labels of their values.
        var text = kind switch
        {
            FilterKind.Tier => rangeText(filter.MinTier, filter.MaxTier, VehicleLabels.RomanTier),
            FilterKind.Year => rangeText(filter.FromYear, filter.ToYear, y => y.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            FilterKind.Date => rangeText(filter.FromDate, filter.ToDate, day),
            FilterKind.Last => filter.LastBattles?.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) ?? "",
            _ => list(filter.ValuesOf(kind).Select(v => labelOf(kind, v)).ToList())
        };
        return kindName(kind) + ": " + text;
    }

    /// <summary>Every value occurring in the library, as value and displayed text (count: the values are many).</summary>
    private IReadOnlyList<(string Value, string Label)> occurringValues(Func<BattleFact, string> key, bool withCount) =>
        facts.Select(key).Where(v => v.Length > 0).GroupBy(v => v).OrderByDescending(g => g.Count())
            .Select(g => (g.Key, label: withCount ? $"{g.Key} ({g.Count():N0})" : g.Key)).ToList();

    /// <summary>The values each list filter offers, from the facts just loaded.</summary>
    private void refreshFilterOptions()
    {
        // Class and nation values show their display name, without a count.
        IReadOnlyList<(string Value, string Label)> named(FilterKind kind, Func<BattleFact, string> key) =>
            occurringValues(key, false).Select(v => (v.Value, labelOf(kind, v.Value))).ToList();
        // The dictionary is replaced, not updated, so values from a previous library do not
        // linger. Outcome and Spot offer every enum member, occurring or not, and Survival offers
        // its two fixed values. A kind without an entry gets no known options in listOptions.
        filterValues = new()
        {
            [FilterKind.Player] = occurringValues(f => f.Player, true),
            [FilterKind.Vehicle] = occurringValues(f => f.VehicleName, true),
            [FilterKind.Map] = occurringValues(f => f.Map, true),
            [FilterKind.Mode] = occurringValues(f => f.Mode, true),
            [FilterKind.VehicleClass] = named(FilterKind.VehicleClass, f => f.VehicleClass),
            [FilterKind.Nation] = named(FilterKind.Nation, f => f.Nation),
            [FilterKind.Outcome] = enumOptions(Enum.GetValues<BattleOutcome>()),
            [FilterKind.Survival] = [.. new[] { ChartFilter.Survived, ChartFilter.Destroyed }.Select(v => (v, labelOf(FilterKind.Survival, v)))],
            [FilterKind.Spot] = enumOptions(Enum.GetValues<MatchmakingSpot>()),
        };
    }

    /// <summary>
    /// The option value is the enum member's name, which labelOf parses back.
    /// </summary>
    internal static IReadOnlyList<(string Value, string Label)> enumOptions<T>(IEnumerable<T> values) where T : struct, Enum =>
        values.Select(v => (v.ToString(), labelOf(kindOf<T>(), v.ToString()))).ToList();

    /// <summary>
    /// Only two enum types are passed here: BattleOutcome maps to Outcome, and any other type to
    /// Spot.
    /// </summary>
    private static FilterKind kindOf<T>() => typeof(T) == typeof(BattleOutcome) ? FilterKind.Outcome : FilterKind.Spot;

    /// <summary>
    /// Values that cannot be parsed or mapped show as stored. For Survival, anything other than
    /// ChartFilter.Survived reads as destroyed.
    /// </summary>
    private static string labelOf(FilterKind kind, string value) => kind switch
    {
        FilterKind.VehicleClass => VehicleLabels.ClassName(value),
        FilterKind.Nation => VehicleLabels.NationName(value),
        FilterKind.Outcome => Enum.TryParse<BattleOutcome>(value, out var outcome) ? outcomeName(outcome) : value,
        FilterKind.Survival => value == ChartFilter.Survived ? Tr.L("Überlebt") : Tr.L("Zerstört"),
        FilterKind.Spot => Enum.TryParse<MatchmakingSpot>(value, out var spot) ? StatsEngine.SpotName(spot) : value,
        _ => value
    };

    /// <summary>
    /// Unknown, and any other member, shows its enum name.
    /// </summary>
    private static string outcomeName(BattleOutcome outcome) => outcome switch
    {
        BattleOutcome.Victory => Tr.L("Sieg"),
        BattleOutcome.Defeat => Tr.L("Niederlage"),
        BattleOutcome.Draw => Tr.L("Unentschieden"),
        _ => outcome.ToString()
    };

    // The filter as one line; the header alone is enough while only the full library is meant.
    // The default player drops out of it: while statistics is about the launcher's player, naming that
    // player adds nothing on every comparison line. It returns as soon as a different player is picked,
    // or more than one.
    private string describe(ChartFilter filter)
    {
        // Kinds in FilterKinds order; the player part is dropped only when the filter holds
        // exactly one player and that player is the default one.
        var parts = FilterKinds.Select(k => k.Value)
            .Where(filter.Has)
            .Where(k => k != FilterKind.Player
                        || filter.Players.Count > 1 || filter.Players[0] != defaultPlayer)
            .Select(k => chipText(k, filter)).ToList();
        return parts.Count == 0 ? Tr.L("alle Gefechte") : string.Join(" · ", parts);
    }

    private void edit(FilterKind kind, bool isCompare)
    {
        // An editor for B without a comparison starts from A, so a B created this way begins as a
        // copy of A with one kind changed.
        var filter = isCompare ? filterB ?? filterA : filterA;
        var title = isCompare ? Tr.L("{0} (Vergleich B)", kindName(kind)) : kindName(kind);
        Editor = kind switch
        {
            // A range whose end lies before its start ends at its start.
            FilterKind.Tier => new FilterEditor(title, isCompare, FilterEditorMode.Range, e =>
            {
                // Example: From 8 and To 5 store the range 8 to 8; an open end stays null.
                var f = filter with
                {
                    MinTier = e.From?.Value,
                    MaxTier = e.To?.Value is { } to && e.From?.Value is { } fr && to < fr ? fr : e.To?.Value
                };
                ApplyEditor(isCompare, f);
            }, () => Editor = null, null, TierChoices, filter.MinTier, filter.MaxTier, null, null),
            FilterKind.Date => new FilterEditor(title, isCompare, FilterEditorMode.Dates, e =>
            {
                // Dates are cut to their day, and a To date before the From date becomes the From
                // date.
                var f = filter with
                {
                    FromDate = e.FromDate?.Date,
                    ToDate = e.ToDate is { } to && e.FromDate is { } fr && to < fr ? fr.Date : e.ToDate?.Date
                };
                ApplyEditor(isCompare, f);
            }, () => Editor = null, null, null, null, null, filter.FromDate, filter.ToDate),
            FilterKind.Last => new FilterEditor(title, isCompare, FilterEditorMode.Single, e =>
            {
                // The value comes from LastChoices; a filter without a count opens at 100.
                ApplyEditor(isCompare, filter with { LastBattles = e.From?.Value });
            }, () => Editor = null, null, LastChoices, filter.LastBattles ?? 100, null, null, null),
            _ => new FilterEditor(title, isCompare, FilterEditorMode.List, e => ApplyEditor(isCompare,
                    filter.With(kind, e.Options.Where(o => o.IsChecked).Select(o => o.Value).ToList())),
                () => Editor = null, listOptions(kind, filter), null, null, null, null, null)
        };
    }

    /// <summary>
    /// Chosen values the current library no longer holds, such as those from a saved chart, come
    /// first so they can still be unticked. The known values follow in their frequency order, each
    /// ticked when chosen.
    /// </summary>
    private List<FilterValue> listOptions(FilterKind kind, ChartFilter filter)
    {
        var chosen = filter.ValuesOf(kind);
        var known = !filterValues.TryGetValue(kind, out var values) ? (IReadOnlyList<(string Value, string Label)>)[] : values;
        return chosen.Where(v => known.All(k => k.Value != v)).Select(v => (Value: v, Label: labelOf(kind, v)))
            .Concat(known)
            .Select(v => new FilterValue(v.Value, v.Label) { IsChecked = chosen.Contains(v.Value) }).ToList();
    }

    /// <summary>
    /// The open editor, or null; IsEditingFilter follows it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditingFilter))]
    private FilterEditor? editor;
    /// <summary>
    /// The add-filter pickers for A and B; picking a kind opens its editor.
    /// </summary>
    [ObservableProperty] private Choice<FilterKind>? addFilterKind;
    [ObservableProperty] private Choice<FilterKind>? addCompareFilterKind;

    private void ApplyEditor(bool isCompare, ChartFilter f)
    {
        // Each apply replaces one side and keeps the other, and updateFilters also closes the
        // editor.
        if (isCompare) updateFilters(filterA, f);
        else updateFilters(f, filterB);
    }

    partial void OnAddFilterKindChanged(Choice<FilterKind>? value)
    {
        if (value is null) return;

        edit(value.Value, false);
        // The reset to null is posted to run later on the UI thread, after the current selection
        // change, so the picker empties and the same kind can be picked again. The null re-enters
        // this handler, which returns at once.
        Dispatcher.UIThread.Post(() => AddFilterKind = null);
    }

    partial void OnAddCompareFilterKindChanged(Choice<FilterKind>? value)
    {
        if (value is null) return;

        edit(value.Value, true);
        // Same as for A, for the comparison side.
        Dispatcher.UIThread.Post(() => AddCompareFilterKind = null);
    }
}
