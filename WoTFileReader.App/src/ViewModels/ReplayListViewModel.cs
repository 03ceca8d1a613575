/*
 * Holds every imported replay as a row, narrows the rows by search text and five picklist filters,
 * sorts them by a chosen column and shows them one page at a time. ReloadAsync loads the rows and
 * builds the picklists off the UI thread, assigns them with filtering held back, then runs one
 * filter pass. Each search, filter, sort or page-size change runs applyFilter, which rebuilds
 * filteredRows, the count and sort texts and the page count, then shows a page. showPage slices
 * filteredRows and loads the page's images in the background, and a request counter lets only the
 * newest page replace Rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WoTFileReader.Localization;
using WoTFileReader.Storage;
namespace WoTFileReader.App.ViewModels;

public partial class ReplayListViewModel : ViewModelBase
{
    /// <summary>
    /// The first entry has no key in OutcomeByLabel, so choosing it applies no outcome filter; the
    /// other labels must go through Tr.L exactly as the dictionary keys do, or they would never
    /// match.
    /// </summary>
    public static IReadOnlyList<string> OutcomeFilters { get; } =
    [
        Tr.L("Alle Ergebnisse"), Tr.L("Sieg"), Tr.L("Niederlage"),
        Tr.L("Unentschieden"), Tr.L("Ohne Ergebnis"),
    ];

    /// <summary>
    /// A null key means "no filter": applyFilter only narrows by tier, nation or class when the
    /// selected option's Key is non-null.
    /// </summary>
    private static readonly FilterOption AllTiers = new(null, Tr.L("Alle Stufen"));
    private static readonly FilterOption AllNations = new(null, Tr.L("Alle Nationen"));
    private static readonly FilterOption AllClasses = new(null, Tr.L("Alle Klassen"));
    /// <summary>
    /// Unlike the other "all" entries this is a plain string, and applyFilter recognizes it by
    /// comparing the selected mode against it.
    /// </summary>
    private static readonly string AllModes = Tr.L("Alle Modi");
    /// <summary>
    /// The keys drive the sort switch in applyFilter, and the labels feed SortText; a key the
    /// switch does not name falls back to sorting by date.
    /// </summary>
    public static IReadOnlyList<SortOption> SortKeys { get; } =
    [
        new("Date", Tr.L("Datum")),
        new("Credits", "Credits"),
        new("Xp", Tr.L("Erfahrung")),
        new("Kills", Tr.L("Abschüsse")),
        new("Damage", Tr.L("Schaden")),
        new("Assist", "Assist"),
        new("Spotted", Tr.L("Spotting")),
        new("Map", "Map"),
        new("Vehicle", Tr.L("Panzer")),
        new("Tier", Tr.L("Stufe")),
        new("Nation", "Nation"),
        new("Class", Tr.L("Klasse")),
    ];

    public static IReadOnlyList<int> PageSizes { get; } = [25, 50, 100, 200];

    /// <summary>
    /// The full unfiltered set, replaced only by ReloadAsync; RowOf and TotalCount read it, so they
    /// ignore filters and paging.
    /// </summary>
    private List<ReplayRow> allRows = [];
    private string sortColumn = "Date";
    private bool sortDescending = true;
    /// <summary>
    /// While true, each selected-filter change handler reaches applyFilter and returns at once, so
    /// ReloadAsync can swap several picklists with a single filter pass.
    /// </summary>
    private bool suppressFilter;


    [ObservableProperty]
    private IReadOnlyList<ReplayRow> rows = [];

    [ObservableProperty]
    private ReplayRow? selectedRow;

    [ObservableProperty]
    private string searchText = "";

    [ObservableProperty]
    private string selectedOutcomeFilter = OutcomeFilters[0];   // "Alle Ergebnisse"

    [ObservableProperty]
    private string countText = Tr.L("Noch keine Replays importiert");

    [ObservableProperty]
    private string sortText = Tr.L("Sortiert nach Datum ↓");

    [ObservableProperty]
    private IReadOnlyList<string> modeFilters = [AllModes];

    [ObservableProperty]
    private string selectedModeFilter = AllModes;

    [ObservableProperty]
    private IReadOnlyList<FilterOption> tierFilters = [AllTiers];

    [ObservableProperty]
    private FilterOption selectedTierFilter = AllTiers;

    [ObservableProperty]
    private IReadOnlyList<FilterOption> nationFilters = [AllNations];

    [ObservableProperty]
    private FilterOption selectedNationFilter = AllNations;

    [ObservableProperty]
    private IReadOnlyList<FilterOption> classFilters = [AllClasses];

    [ObservableProperty]
    private FilterOption selectedClassFilter = AllClasses;

    /// <summary>
    /// Result of the last applyFilter; showPage takes its page slices from this list.
    /// </summary>
    private List<ReplayRow> filteredRows = [];

    [ObservableProperty]
    private int pageSize = 50;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(FirstPageCommand), nameof(PreviousPageCommand), nameof(NextPageCommand), nameof(LastPageCommand))]
    private int currentPage = 1;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand), nameof(LastPageCommand))]
    private int pageCount = 1;

    [ObservableProperty]
    private string pageText = Tr.L("Seite 1 von 1");

    /// <summary>
    /// The most recent page task; ReloadAsync awaits it so the reselection lookup sees the new
    /// Rows.
    /// </summary>
    private Task shownPage = Task.CompletedTask;

    /// The row with the given replay id, searched across every replay, not
    /// only the currently shown page.
    public ReplayRow? RowOf(long replayId) => allRows.FirstOrDefault(r => r.Item.Id == replayId);

    /// The number of every replay in the library.
    public int TotalCount => allRows.Count;

    /// Reloads every replay from the given queries and rebuilds the filter
    /// choices (mode, tier, nation, class) from them, keeping the current
    /// filters and selection where they still exist.
    public async Task ReloadAsync(ReplayQueries queries)
    {
        // Reloading builds new ReplayRow objects, so the selection is restored by replay id, not
        // by reference.
        var selectedId = SelectedRow?.Item.Id;

        // Loading and grouping run on a worker thread; the properties are only assigned after the
        // await.
        var (rows, modes, tiers, nations, classes) = await Task.Run(() =>
        {
            var all = queries.GetReplays().Select(i => new ReplayRow(i)).ToList();

            var modeList = new List<string> { AllModes };
            modeList.AddRange(all.Select(r => r.Mode).Where(m => m.Length > 0).Distinct().Order());

            var tierList = new List<FilterOption> { AllTiers };
            // Tiers of zero or below are dropped; the rest are listed highest first, with the
            // number as an invariant string key, e.g. tier 10 gets key "10" and a label built from
            // RomanTier(10).
            tierList.AddRange(all.Select(r => r.TierNumber).Where(t => t > 0)
                .Distinct().OrderDescending().Select(t => new FilterOption(t.ToString(CultureInfo.InvariantCulture),
                    Tr.L("Stufe {0}", ReplayRow.RomanTier(t)))));

            var nationList = new List<FilterOption> { AllNations };
            // Nations are sorted by their display name in the current culture, not by their key.
            nationList.AddRange(all.Select(r => r.Nation).Where(n => n.Length > 0).Distinct()
                .Select(n => new FilterOption(n, ReplayRow.NationName(n))).OrderBy(o => o.Label, StringComparer.CurrentCulture));

            var classList = new List<FilterOption> { AllClasses };
            // Classes follow ClassOrder rather than alphabetical order.
            classList.AddRange(all.Select(r => r.ClassKey).Where(c => c.Length > 0).Distinct()
                .OrderBy(ReplayRow.ClassOrder).Select(c => new FilterOption(c, ReplayRow.ClassName(c))));

            return (all, modeList, tierList, nationList, classList);
        });

        // Captured as keys because the rebuilt picklists hold new FilterOption objects; matching
        // is by Key below.
        var mode = SelectedModeFilter;
        var tierKey = SelectedTierFilter?.Key;
        var nationKey = SelectedNationFilter?.Key;
        var classKey = SelectedClassFilter?.Key;

        // Refill the filter picklists without their own filter pass; it only
        // happens once, below, against the reloaded rows.
        suppressFilter = true;
        try
        {
            allRows = rows;
            ModeFilters = modes;
            // A choice missing from the reloaded data falls back to its "all" entry.
            SelectedModeFilter = modes.Contains(mode) ? mode : AllModes;
            TierFilters = tiers;
            SelectedTierFilter = tiers.FirstOrDefault(f => f.Key == tierKey) ?? AllTiers;
            NationFilters = nations;
            SelectedNationFilter = nations.FirstOrDefault(f => f.Key == nationKey) ?? AllNations;
            ClassFilters = classes;
            SelectedClassFilter = classes.FirstOrDefault(f => f.Key == classKey) ?? AllClasses;
        }
        finally
        {
            // Reset in finally so a throwing setter cannot leave filtering switched off.
            suppressFilter = false;
        }

        // Stays on the current page, clamped to the new page count.
        applyFilter(keepPage: true);
        await shownPage;
        // Searched in Rows, the shown page only, so a selected replay that is no longer on that
        // page ends up unselected.
        SelectedRow = selectedId == null ? null : Rows.FirstOrDefault(r => r.Item.Id == selectedId);
    }

    [RelayCommand]
    private void Sort(string column)
    {
        // Clicking the active column flips direction; a new text column starts ascending, any
        // other descending, e.g. Sort("Kills") from Date gives descending, and a second
        // Sort("Kills") gives ascending.
        if (sortColumn == column)
            sortDescending = !sortDescending;
        else
        {
            sortColumn = column;
            sortDescending = column is not ("Map" or "Vehicle" or "Nation" or "Class");
        }
        // A sort change always returns to page 1.
        applyFilter();
    }

    /// Maps each outcome filter label to the battle outcome it selects.
    private static readonly Dictionary<string, BattleOutcome> OutcomeByLabel = new()
    {
        [Tr.L("Sieg")] = BattleOutcome.Victory,
        [Tr.L("Niederlage")] = BattleOutcome.Defeat,
        [Tr.L("Unentschieden")] = BattleOutcome.Draw,
        [Tr.L("Ohne Ergebnis")] = BattleOutcome.Unknown,
    };

    /// <summary>
    /// Every filter and page-size change reruns the full pass and goes back to page 1.
    /// </summary>
    partial void OnSearchTextChanged(string value) => applyFilter();
    partial void OnSelectedOutcomeFilterChanged(string value) => applyFilter();
    partial void OnSelectedModeFilterChanged(string value) => applyFilter();
    partial void OnSelectedTierFilterChanged(FilterOption value) => applyFilter();
    partial void OnSelectedNationFilterChanged(FilterOption value) => applyFilter();
    partial void OnSelectedClassFilterChanged(FilterOption value) => applyFilter();
    partial void OnPageSizeChanged(int value) => applyFilter();
    /// <summary>
    /// A page change only re-slices filteredRows; it never filters or sorts again.
    /// </summary>
    partial void OnCurrentPageChanged(int value) => showPage();

    /// <summary>
    /// CanExecute is refreshed by the NotifyCanExecuteChangedFor attributes on CurrentPage and
    /// PageCount.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void FirstPage() => CurrentPage = 1;

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void PreviousPage() => CurrentPage--;

    [RelayCommand(CanExecute = nameof(CanGoForward))]
    private void NextPage() => CurrentPage++;

    [RelayCommand(CanExecute = nameof(CanGoForward))]
    private void LastPage() => CurrentPage = PageCount;

    private bool CanGoBack() => CurrentPage > 1;
    private bool CanGoForward() => CurrentPage < PageCount;

    private void applyFilter(bool keepPage = false)
    {
        if (suppressFilter)
            return;

        IEnumerable<ReplayRow> query = allRows;

        // Trimmed, so whitespace-only text turns the search off; a row matches if its map, vehicle
        // or player contains the text, ignoring case.
        var search = SearchText.Trim();
        if (search.Length > 0)
            query = query.Where(r =>
                r.Map.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                r.Vehicle.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                r.Player.Contains(search, StringComparison.CurrentCultureIgnoreCase));

        if (SelectedModeFilter != AllModes && SelectedModeFilter != null)
            query = query.Where(r => r.Mode == SelectedModeFilter);

        if (OutcomeByLabel.TryGetValue(SelectedOutcomeFilter, out var outcome))
            query = query.Where(r => r.Item.Outcome == outcome);

        // The tier key is parsed back to a number with the invariant culture it was written with.
        if (SelectedTierFilter?.Key is { } tierKey && int.TryParse(tierKey, CultureInfo.InvariantCulture, out var tier))
            query = query.Where(r => r.TierNumber == tier);

        if (SelectedNationFilter?.Key is { } nation)
            query = query.Where(r => r.Nation == nation);

        if (SelectedClassFilter?.Key is { } vehicleClass)
            query = query.Where(r => r.ClassKey == vehicleClass);

        // Missing stats sort below every real value: credits become int.MinValue, other counts -1.
        // Tier, Nation and Class break ties by higher tier and later DateTime, always descending,
        // whatever sortDescending is.
        query = sortColumn switch
        {
            "Map" => order(query, static r => r.Map),
            "Vehicle" => order(query, static r => r.Vehicle),
            "Credits" => order(query, static r => r.Item.Credits ?? int.MinValue),
            "Xp" => order(query, static r => r.Item.Xp ?? -1),
            "Kills" => order(query, static r => r.Item.Kills ?? -1),
            "Damage" => order(query, static r => r.Item.Damage ?? -1),
            "Assist" => order(query, static r => r.Item.Assist ?? -1),
            "Spotted" => order(query, static r => r.Item.Spotted ?? -1),
            "Tier" => order(query, static r => r.TierNumber).ThenByDescending(r => r.Item.DateTime),
            "Nation" => order(query, r => ReplayRow.NationName(r.Nation)).ThenByDescending(r => r.TierNumber)
                .ThenByDescending(r => r.Item.DateTime),
            "Class" => order(query, r => ReplayRow.ClassOrder(r.ClassKey)).ThenByDescending(r => r.TierNumber)
                .ThenByDescending(r => r.Item.DateTime),
            _ => order(query, static r => r.Item.DateTime ?? ""),
        };

        // Materialized once so the count and every page slice reuse it instead of rerunning the
        // query.
        filteredRows = query.ToList();

        CountText = filteredRows.Count == allRows.Count
            ? Tr.L("{0:N0} Replays", allRows.Count)
            : Tr.L("{0:N0} von {1:N0} Replays", filteredRows.Count, allRows.Count);
        // Falls back to the raw column key when no SortKeys entry matches.
        var sortLabel = SortKeys.FirstOrDefault(k => k.Key == sortColumn)?.Label ?? sortColumn;
        SortText = Tr.L("Sortiert nach {0} {1}", sortLabel, sortDescending ? "↓" : "↑");

        // Ceiling division with at least one page, e.g. 101 rows at size 50 gives (101 + 49) / 50
        // = 3 pages, and 0 rows gives 1.
        PageCount = Math.Max(1, (filteredRows.Count + PageSize - 1) / PageSize);
        var page = keepPage ? Math.Min(CurrentPage, PageCount) : 1;
        // Assigning CurrentPage its current value raises no change event, hence the direct call.
        if (page == CurrentPage)
            // No change event, so no paging runs: do it here.
            showPage();
        else
            CurrentPage = page; // the change event pages
    }

    /// Shows the rows of the current page. The images load off the UI thread
    /// and the page swaps in afterwards, so paging stays responsive while
    /// they load.
    private void showPage()
    {
        PageText = Tr.L("Seite {0:N0} von {1:N0}", CurrentPage, PageCount);
        // Page n skips (n - 1) × PageSize rows, e.g. page 3 at size 50 skips 100 and takes the
        // next 50.
        shownPage = showPageAsync(filteredRows.Skip((CurrentPage - 1) * PageSize).Take(PageSize).ToList());
        ErrorReporter.Forget(shownPage, Tr.L("Seite anzeigen"));
    }

    /// <summary>
    /// Counts page requests so a slower, older image load cannot overwrite a newer page.
    /// </summary>
    private int pageRequest;

    private async Task showPageAsync(List<ReplayRow> page)
    {
        // Taken before the await, so each call gets its own number in call order.
        var request = ++pageRequest;
        await Task.Run(() =>
        {
            foreach (var row in page)
                row.LoadImages();
        });
        // Page changes come fast; only the latest one may replace the list.
        if (request == pageRequest)
            Rows = page;
    }

    /// <summary>
    /// Applies the current direction to the primary key only; callers add their own tie-breakers.
    /// </summary>
    private IOrderedEnumerable<ReplayRow> order<TKey>(IEnumerable<ReplayRow> query,
        Func<ReplayRow, TKey> key) =>
        sortDescending ? query.OrderByDescending(key) : query.OrderBy(key);
}
