/*
 * Builds a filterable, sortable grid of vehicle tiles from the replay statistics, merged with
 * vehicle kinds read from the game files. ReloadAsync groups the queried vehicles, keeps one
 * visible entry per group and stores the rows and tiles. refresh then filters them by the toggle
 * sets, search terms and played-only flag, sorts them, and cuts them into rows of the current
 * column count. Tiles ask for images through an unbounded channel that one background task drains;
 * it decodes bitmaps and hands them to the UI thread, where a queue caps how many stay decoded.
 * All loader access goes through withLoader under a lock, and Dispose completes the channel and
 * releases the loader.
 */
using System.Collections.ObjectModel;
using System.Threading.Channels;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WoTFileReader.Armor;
using WoTFileReader.Localization;
using WoTFileReader.Statistics;

namespace WoTFileReader.App.ViewModels;
// Catalog of every vehicle in the installed game, read from its data files. Filtering and
// sorting happen here, cards carry their images, and the armor loader is shared with the
// detail view.
public partial class VehicleCatalogViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// The loader is only valid for loaderDirectory, and withLoader rebuilds it whenever a
    /// different game path comes in.
    /// </summary>
    VehicleArmorLoader? loader;
    string? loaderDirectory;
    string? gameDirectory;
    List<VehicleTile> allTiles = [];
    List<ArmorVehicleRow> allVehicles = [];
    int columns = 6;
    /// <summary>
    /// While true, every refresh returns at once, so several filter changes can be batched and
    /// followed by one explicit refresh.
    /// </summary>
    bool refreshing;
    public const double TileWidth = 170;

    // At most this many images stay decoded at once.
    const int MaxImages = 300;
    /// <summary>
    /// The channel is unbounded, so requestImage never blocks the caller.
    /// </summary>
    readonly Channel<VehicleTile> images = Channel.CreateUnbounded<VehicleTile>();
    /// <summary>
    /// Tiles whose image is set, oldest first; showImage trims from the front.
    /// </summary>
    readonly Queue<VehicleTile> withImage = new();
    // Shared with VehicleDetailsViewModel: one loader over the pkg files instead of two.
    readonly object gate = new();
    bool disposed;
    /// <summary>
    /// Only the first image failure in this instance's lifetime is logged.
    /// </summary>
    bool imageErrorLogged;

    public ObservableCollection<VehicleTileRow> Rows { get; } = [];
    public IReadOnlyList<VehicleFilter> Tiers { get; }
    public IReadOnlyList<VehicleFilter> Nations { get; }
    public IReadOnlyList<VehicleFilter> Classes { get; }
    public IReadOnlyList<VehicleFilter> Kinds { get; }

    [ObservableProperty]
    string searchText = "";

    [ObservableProperty]
    bool playedOnly;

    [ObservableProperty]
    Choice<VehicleSort> selectedSort;

    [ObservableProperty]
    string countText = "";

    [ObservableProperty]
    string status = "";

    public IReadOnlyList<Choice<VehicleSort>> SortChoices { get; }

    // Every vehicle, no matter whether it matches the filters right now.
    public IReadOnlyList<ArmorVehicleRow> AllVehicles => allVehicles;

    public bool HasGame => gameDirectory != null;
    public string? GameDirectory => gameDirectory;
    public event Action<bool>? VehiclesChanged; // arg: loading still in progress
    public event Action<ArmorVehicleRow>? VehicleOpened;

    [RelayCommand]
    void Open(VehicleTile tile) => VehicleOpened?.Invoke(tile.Row);

    [RelayCommand]
    void ResetFilters()
    {
        // Clearing each toggle fires the refresh callback it was built with, and setting
        // SearchText and PlayedOnly fires their change handlers; the flag turns these into no-ops
        // so the rows are rebuilt once at the end.
        refreshing = true;
        foreach (var option in Tiers.Concat(Nations).Concat(Classes).Concat(Kinds))
            option.IsOn = false;
        SearchText = "";
        PlayedOnly = false;
        refreshing = false;
        refresh();
    }

    partial void OnSearchTextChanged(string value) => refresh();

    partial void OnPlayedOnlyChanged(bool value) => refresh();

    partial void OnSelectedSortChanged(Choice<VehicleSort> value) => refresh();

    public VehicleCatalogViewModel()
    {
        // Option values must match the casts in refresh: int for tiers, string for nations and
        // classes, VehicleKind for kinds, or selectedValues throws an InvalidCastException.
        Tiers = Enumerable.Range(1, 11)
            .Select(t => option(t, VehicleLabels.RomanTier(t), Tr.L("Stufe {0}", t))).ToList();
        Nations = new[] { "germany", "ussr", "usa", "china", "france", "uk", "japan", "czech", "poland", "sweden", "italy" }
            .Select(n => option(n, nationShort(n), VehicleLabels.NationName(n))).ToList();
        Classes = new[] { "lightTank", "mediumTank", "heavyTank", "AT-SPG", "SPG" }
            .Select(c => option(c, VehicleLabels.ClassShort(c), VehicleLabels.ClassName(c))).ToList();
        Kinds =
        [
            option(VehicleKind.TechTree, Tr.L("Technikbaum")),
            option(VehicleKind.Premium, Tr.L("Premium")),
            option(VehicleKind.Collector, Tr.L("Sammler")),
            option(VehicleKind.Special, Tr.L("Besondere"), Tr.L("Belohnungen und aus dem Technikbaum entfernte Fahrzeuge")),
        ];
        SortChoices =
        [
            new Choice<VehicleSort>(VehicleSort.Played, Tr.L("Meist gespielt")),
            new Choice<VehicleSort>(VehicleSort.Tier, Tr.L("Stufe")),
            new Choice<VehicleSort>(VehicleSort.Name, Tr.L("Name")),
        ];
        // Assigning the backing field rather than the property skips OnSelectedSortChanged, so no
        // refresh runs during construction.
        selectedSort = SortChoices[0];
        ErrorReporter.Forget(Task.Run(loadImagesAsync), Tr.L("Fahrzeugbilder laden"));
    }

    /// <summary>
    /// Each option calls refresh back when toggled.
    /// </summary>
    VehicleFilter option(object value, string label, string? tip = null) => new(value, label, tip, refresh);

    /// <summary>
    /// An unknown nation keeps its raw name as the short label.
    /// </summary>
    static string nationShort(string nation) => nation switch
    {
        "germany" => Tr.L("DE"),
        "ussr" => Tr.L("UdSSR"),
        "usa" => Tr.L("USA"),
        "china" => Tr.L("CN"),
        "france" => Tr.L("FR"),
        "uk" => Tr.L("UK"),
        "japan" => Tr.L("JP"),
        "czech" => Tr.L("CZ"),
        "poland" => Tr.L("PL"),
        "sweden" => Tr.L("SE"),
        "italy" => Tr.L("IT"),
        _ => nation,
    };

    // Called with the columns the tile strip currently has; rows rebuild only when the
    // count changes.
    public void SetColumns(int value)
    {
        // A width of 0 becomes 1, so the loop step in refresh is never zero.
        value = Math.Max(1, value);
        if (value == columns) return;
        columns = value;
        refresh();
    }

    public async Task<(VehicleModules? Modules, VehicleSpecs? Specs)> ReadVehicleAsync(
        string tag, VehicleLoadout loadout)
    {
        // The path is copied once, so a change made while the task runs does not affect this call.
        var game = gameDirectory;
        if (game == null) return (null, null);
        // Runs on the thread pool and waits on the loader lock while an image is being read.
        return await Task.Run(() => withLoader(game, l => VehicleDetailsViewModel.readSpecs(l, tag, loadout)));
    }

    public async Task ReloadAsync(Storage.ReplayQueries queries, string game)
    {
        gameDirectory = game;
        var vehicles = await Task.Run(() => queries.GetArmorVehicles());
        // kinds stays null when there is no game or reading failed; every entry then counts as
        // visible and as TechTree.
        var kinds = game == null ? null : await Task.Run(() =>
        {
            try
            {
                return withLoader(game, l => l.GetVehicleKinds());
            }
            catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
            {
                ErrorLog.Write("Fahrzeugarten lesen", ex);
                return null;
            }
        });
        refreshing = true;
        var rows = new List<(ArmorVehicleRow Row, VehicleKind Kind)>();
        // Entries with the same nation, name, tier and class become one row with summed battles.
        // With visible tags of 8 and 14 characters holding 12 and 30 battles, the row takes the
        // 8-character entry and reports 42 played. A group whose entries are all hidden is
        // dropped.
        foreach (var group in vehicles.GroupBy(v => (v.Nation, v.Name, v.Tier, v.VehicleClass)))
        {
            var played = group.Sum(v => v.Played);
            var info = group.Where(v => kinds?.GetValueOrDefault(v.Tag).Hidden != true).OrderBy(v => v.Tag.Length)
                            .FirstOrDefault();
            if (info != null) rows.Add((new ArmorVehicleRow(info with { Played = played }),
                                        kinds?.GetValueOrDefault(info.Tag).Kind ?? VehicleKind.TechTree));
        }
        // Kept in the same order as the default Played sort: battles, then tier descending, then
        // name.
        allVehicles = rows.Select(v => v.Row).OrderByDescending(v => v.Info.Played).ThenByDescending(v => v.Info.Tier)
                         .ThenBy(v => v.Name, StringComparer.CurrentCulture).ToList();
        // The tiles share the rows, and each keeps its kind for filtering.
        allTiles = rows.Select(v => new VehicleTile(v.Row, v.Kind, requestImage)).ToList();
        Status = game == null ? Tr.L("Ohne WoT-Installation keine Fahrzeuge. Wähle den Spielordner in den Einstellungen.") : "";
        refreshing = false;
        refresh();
        // false tells listeners loading has finished.
        VehiclesChanged?.Invoke(false);
    }

    public void SetGameDirectory(string game, Storage.ReplayQueries? queries)
    {
        gameDirectory = game;
        // true is raised at once, before the reload started here finishes; ReloadAsync raises
        // false when it is done.
        if (queries != null) ErrorReporter.Forget(ReloadAsync(queries, game), Tr.L("Fahrzeugliste laden"));
        VehiclesChanged?.Invoke(true);
    }

    void refresh()
    {
        if (refreshing) return;
        // A null set means nothing is selected in that group, so the group lets every vehicle
        // through.
        var tiers = selectedValues<int>(Tiers);
        var nations = selectedValues<string>(Nations);
        var classes = selectedValues<string>(Classes);
        var kinds = selectedValues<VehicleKind>(Kinds);
        // Every space-separated term must occur in the name, ignoring case: "t 34" needs both "t"
        // and "34". Empty text gives no terms, and All is then true.
        var terms = SearchText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Without a game directory the grid is empty.
        var filtered = gameDirectory == null ? [] : allTiles.Where(t =>
                (tiers == null || tiers.Contains(t.Row.Info.Tier)) &&
                (nations == null || nations.Contains(t.Row.Info.Nation)) &&
                (classes == null || classes.Contains(t.Row.Info.VehicleClass ?? "")) &&
                (kinds == null || kinds.Contains(t.Kind)) &&
                (!PlayedOnly || t.Row.Info.Played > 0) &&
                terms.All(term => t.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase)))
            .ToList();
        filtered = SelectedSort.Value switch
        {
            VehicleSort.Tier => filtered.OrderByDescending(t => t.Row.Info.Tier)
                .ThenBy(t => VehicleLabels.ClassOrder(t.VehicleClass))
                .ThenBy(t => t.Name, StringComparer.CurrentCulture).ToList(),
            VehicleSort.Name => filtered.OrderBy(t => t.Name, StringComparer.CurrentCulture).ToList(),
            _ => filtered.OrderByDescending(t => t.Row.Info.Played).ThenByDescending(t => t.Row.Info.Tier)
                .ThenBy(t => t.Name, StringComparer.CurrentCulture).ToList(),
        };
        // Rows are rebuilt from scratch: 14 tiles at 6 columns give rows of 6, 6 and 2.
        Rows.Clear();
        for (var i = 0; i < filtered.Count; i += columns)
            Rows.Add(new VehicleTileRow(filtered.Skip(i).Take(columns).ToList()));
        CountText = Tr.L("{0:N0} Fahrzeuge", filtered.Count);
    }

    internal static HashSet<T>? selectedValues<T>(IEnumerable<VehicleFilter> options)
    {
        // Values come out as object and are cast, so T must match the type each option was built
        // with.
        var selected = options.Where(o => o.IsOn).Select(o => (T)o.Value!).ToHashSet();
        return selected.Count > 0 ? selected : null;
    }

    /// <summary>
    /// Once Dispose has completed the writer, TryWrite returns false and the request is dropped.
    /// </summary>
    void requestImage(VehicleTile tile) => images.Writer.TryWrite(tile);

    async Task loadImagesAsync()
    {
        await foreach (var tile in images.Reader.ReadAllAsync())
        {
            // After disposal the remaining items are drained without work until the channel ends.
            if (disposed) continue;
            // Read fresh for each tile, so a changed game directory is picked up.
            var game = gameDirectory;
            if (game == null) continue;
            try
            {
                var data = withLoader(game, l => l.GetVehicleImage(tile.Row.Info.Tag));
                // A vehicle without image data keeps no image.
                if (data == null) continue;
                using var stream = new MemoryStream(data);
                // Decoding happens on the background thread; only the assignment is posted to the
                // UI thread.
                var bitmap = new Bitmap(stream);
                Avalonia.Threading.Dispatcher.UIThread.Post(() => showImage(tile, bitmap));
            }
            catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
            {
                // A broken game archive must not kill the loader for the whole run.
                if (!disposed && !imageErrorLogged)
                {
                    imageErrorLogged = true;
                    ErrorLog.Write("Fahrzeugbild: " + tile.Row.Info.Tag, ex);
                }
            }
        }
    }

    /// <summary>
    /// Runs on the UI thread, which is the only place withImage is touched.
    /// </summary>
    void showImage(VehicleTile tile, Bitmap bitmap)
    {
        tile.Image = bitmap;
        withImage.Enqueue(tile);
        // With 300 images decoded, the 301st shown releases the first one shown.
        while (withImage.Count > MaxImages)
            withImage.Dequeue().ReleaseImage();
    }

    // Serialized over both view models, and a loader built for another install is replaced.
    T withLoader<T>(string game, Func<VehicleArmorLoader, T> action)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (loader == null || loaderDirectory != game)
            {
                loader?.Dispose();
                loader = new VehicleArmorLoader(game);
                loaderDirectory = game;
            }
            // The action runs inside the lock, so Dispose or a rebuild cannot release the loader
            // in the middle of a call.
            return action(loader);
        }
    }

    public void Dispose()
    {
        // The flag is set first so the image loop stops using the loader. Completing the channel
        // ends its loop, and the lock lets a running action finish before the loader is released.
        disposed = true;
        images.Writer.TryComplete();
        lock (gate) { loader?.Dispose(); loader = null; }
    }
}
