/*
 * Builds heatmaps of where a player drives, dies, shoots, takes and deals damage on a map's
 * minimap, either for one side or as a comparison of won and lost battles. ReloadAsync loads the
 * replay position index and rebuilds the filter lists. Changes to any filter go through
 * onPropertyChanged, which rebuilds the map and gameplay lists and starts computeAsync.
 * computeAsync snapshots its inputs, runs compute on the thread pool and applies the result only
 * if it is still the latest run. showLayers then turns the switched-on layer options into Overlays
 * or Comparison plus a summary. The applying flag keeps the handlers quiet while the code rewrites
 * selections itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using WoTFileReader.App.Controls;
using WoTFileReader.Armor;
using WoTFileReader.Localization;
using WoTFileReader.Replay;
using WoTFileReader.Statistics;
using WoTFileReader.Storage;

namespace WoTFileReader.App.ViewModels;

/// <summary>
/// Heatmaps der eigenen Wege, Tode, Schüsse und Schadenspunkte auf der Minimap,
/// wahlweise als Vergleich von Siegen und Niederlagen.
/// </summary>
public partial class HeatmapViewModel : ViewModelBase
{
    /// <summary>
    /// Overlays are listed in this order, whatever order the layers were switched on in.
    /// </summary>
    private static readonly HeatLayer[] DrawOrder = [HeatLayer.Presence, HeatLayer.Deaths, HeatLayer.Shots, HeatLayer.DamageTaken, HeatLayer.DamageDealt];

    /// <summary>
    /// A choice with a null value means "no filter". names() turns it into a null list for
    /// ChartFilter.
    /// </summary>
    private static readonly Choice<string> AllPlayers = new(null, Tr.L("Alle Spieler"));
    private static readonly Choice<string> AllVehicles = new(null, Tr.L("Alle Fahrzeuge"));
    private static readonly Choice<string> AllModes = new(null, Tr.L("Alle Spielmodi"));
    private static readonly Choice<string> AllClasses = new(null, Tr.L("Alle Klassen"));
    private static readonly Choice<string> AllGameplays = new(null, Tr.L("Alle Spielarten"));
    public static IReadOnlyList<Choice<HeatDisplay>> Displays { get; } = [
        new(HeatDisplay.Smooth, Tr.L("Weiche Flächen")),
        new(HeatDisplay.Cells, Tr.L("Felder")),
        new(HeatDisplay.LargeCells, Tr.L("Große Felder"))];

    /// <summary>Die Ebenen zum Ein- und Ausschalten, jede mit eigener Farbe.</summary>
    public IReadOnlyList<HeatLayerOption> LayerOptions { get; } = [
        new(HeatLayer.Presence, Tr.L("Wo ich stehe und fahre"), Tr.L("Wege"), HeatPalette.Blue, true),
        new(HeatLayer.Deaths, Tr.L("Wo ich zerstört werde"), Tr.L("Tode"), HeatPalette.Red),
        new(HeatLayer.Shots, Tr.L("Von wo ich schieße"), Tr.L("Schüsse"), HeatPalette.Yellow),
        new(HeatLayer.DamageTaken, Tr.L("Wo ich Schaden nehme"), Tr.L("Schaden genommen"), HeatPalette.Pink),
        new(HeatLayer.DamageDealt, Tr.L("Von wo ich Schaden mache"), Tr.L("Schaden gemacht"), HeatPalette.Teal)];
    /// <summary>
    /// Exposes the shared palette list for the view.
    /// </summary>
    public static IReadOnlyList<HeatPalette> Palettes => HeatPalette.All;
    public static IReadOnlyList<Choice<bool>> Comparisons { get; } = [
        new(false, Tr.L("Eine Seite")),
        new(true, Tr.L("Gewinner gegen Verlierer"))];
    /// <summary>Jede Heatmap braucht eine Seite; „beide Seiten" gibt es nicht mehr zu wählen. Die Werte sind das Team wie gespeichert (1 oder 2).</summary>
    public static IReadOnlyList<Choice<int?>> Sides { get; } = [
        new(1, Tr.L("Top-Tier")),
        new(2, Tr.L("Low-Tier"))];
    /// <summary>
    /// Ignored while comparing; filtered() then keeps only victories and defeats.
    /// </summary>
    public static IReadOnlyList<Choice<BattleOutcome?>> Outcomes { get; } = [
        new(null, Tr.L("Sieg und Niederlage")),
        new(BattleOutcome.Victory, Tr.L("Nur Siege")),
        new(BattleOutcome.Defeat, Tr.L("Nur Niederlagen"))];

    private WoTFileReader.Storage.ReplayQueries? queries;
    private string? gameDirectory;
    /// <summary>
    /// Rows of the heat index. A row whose ReplayId has no entry in facts is dropped by every
    /// filter.
    /// </summary>
    private List<ReplayQueries.HeatReplayInfo> replays = [];
    private Dictionary<long, BattleFact> facts = [];
    /// <summary>
    /// Hands out a number to each computation, so only the newest one applies its result and drives
    /// IsLoading.
    /// </summary>
    private readonly LatestRun runs = new();
    /// <summary>
    /// Set while the code itself rewrites selections or layer switches. It stops onPropertyChanged
    /// and onLayerOptionChanged from recursing or starting extra computations.
    /// </summary>
    private bool applying;
    /// <summary>Beim ersten Laden mit Spielern fällt die Wahl auf den häufigsten Spieler;
    /// danach bleibt die Spielerwahl stehen.</summary>
    private bool playerChosen;
    /// <summary>
    /// After a computation, grids holds the single-side result and comparisons holds the win/loss
    /// result. The comparison path sets grids to null.
    /// </summary>
    private Dictionary<HeatLayer, HeatGrid>? grids;
    private Dictionary<HeatLayer, HeatComparison>? comparisons;
    /// <summary>Zuletzt gewählte Ebenen: beim Umschalten auf Gewinner gegen Verlierer
    /// bleibt nur die erste an, beim Zurück gehen genau diese wieder an.</summary>
    private List<HeatLayerOption>? layersBeforeComparison;

    /// <summary>Positionsdaten der zuletzt berechneten Karte; Filterwechsel lesen sie nicht neu.</summary>
    private (string Map, Dictionary<long, ReplayHeat> Heat)? heatCache;
    /// <summary>
    /// Keyed by minimapKey, that is installation, map and rendered gameplay.
    /// </summary>
    private (string Key, Avalonia.Media.Imaging.Bitmap Image)? minimapCache;
    /// <summary>
    /// Keyed by installation and map. A null definition, for a map the game no longer has, is
    /// cached too and not looked up again.
    /// </summary>
    private (string Key, MapDefinition? Definition)? definitionCache;

    /// <summary>
    /// Below this many battles on either side of a comparison, a warning is added to the note.
    /// </summary>
    private const int FewBattles = 20;

    [ObservableProperty]
    private IReadOnlyList<Choice<string>> playerChoices = [AllPlayers];
    [ObservableProperty]
    private Choice<string> selectedPlayer = AllPlayers;
    [ObservableProperty]
    private IReadOnlyList<Choice<string>> vehicleChoices = [AllVehicles];
    [ObservableProperty]
    private Choice<string> selectedVehicle = AllVehicles;
    [ObservableProperty]
    private IReadOnlyList<Choice<string>> modeChoices = [AllModes];
    [ObservableProperty]
    private Choice<string> selectedMode = AllModes;
    [ObservableProperty]
    private IReadOnlyList<Choice<string>> classChoices = [AllClasses];
    [ObservableProperty]
    private Choice<string> selectedClass = AllClasses;
    /// <summary>
    /// Both tier bounds start at the first tier choice.
    /// </summary>
    [ObservableProperty]
    private Choice<int?> selectedMinTier = StatisticsViewModel.TierChoices[0];
    [ObservableProperty]
    private Choice<int?> selectedMaxTier = StatisticsViewModel.TierChoices[0];
    [ObservableProperty]
    private Choice<int?> selectedSide = Sides[0];
    [ObservableProperty]
    private Choice<BattleOutcome?> selectedOutcome = Outcomes[0];
    [ObservableProperty]
    private Choice<HeatDisplay> selectedDisplay = Displays[0];
    /// <summary>
    /// Switching this also resets the layer switches; see syncLayersWithComparison.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsComparing), nameof(CanChooseOutcome))]
    private Choice<bool> selectedComparison = Comparisons[0];
    [ObservableProperty]
    private IReadOnlyList<Choice<string>> mapChoices = [];
    [ObservableProperty]
    private Choice<string>? selectedMap;
    [ObservableProperty]
    private IReadOnlyList<Choice<string>> gameplayChoices = [AllGameplays];
    [ObservableProperty]
    private Choice<string> selectedGameplay = AllGameplays;
    [ObservableProperty]
    private Avalonia.Media.Imaging.Bitmap? minimap;
    [ObservableProperty]
    private MapView? map;
    [ObservableProperty]
    private IReadOnlyList<HeatOverlay> overlays = [];
    [ObservableProperty]
    private HeatComparison? comparison;
    [ObservableProperty]
    private string title = "Heatmaps";
    [ObservableProperty]
    private string summary = "";
    [ObservableProperty]
    private string note = "";
    [ObservableProperty]
    private bool isLoading;

    /// <summary>
    /// Subscribes to its own property changes and to each layer option. The options live as long as
    /// the view model.
    /// </summary>
    public HeatmapViewModel()
    {
        PropertyChanged += onPropertyChanged;
        foreach (HeatLayerOption option in LayerOptions) option.PropertyChanged += onLayerOptionChanged;
    }

    public bool IsComparing => SelectedComparison.Value;
    public bool CanChooseOutcome => !IsComparing;

    /// <summary>
    /// These partial hooks run from the generated setters, so unlike onPropertyChanged they also
    /// fire while applying is set.
    /// </summary>
    partial void OnSelectedDisplayChanged(Choice<HeatDisplay> value) => refreshHeat3D();

    partial void OnMapChanged(MapView? value) => update3D();

    partial void OnOverlaysChanged(IReadOnlyList<HeatOverlay> value) => refreshHeat3D();

    partial void OnComparisonChanged(HeatComparison? value) => refreshHeat3D();

    private void onPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Selections written by the code itself must not trigger another round of refreshing.
        if (applying) return;
        switch (e.PropertyName)
        {
            // Layers are synced first, so the next showLayers sees at most one layer in comparison
            // mode. Maps are rebuilt because filtered() depends on IsComparing.
            case nameof(SelectedComparison):
                syncLayersWithComparison();
                refreshMaps();
                ErrorReporter.Forget(computeAsync(), Tr.L("Heatmap berechnen"));
                break;
            // Any of these filters can change which maps have battles, so the map list is rebuilt
            // before recomputing.
            case nameof(SelectedPlayer):
            case nameof(SelectedVehicle):
            case nameof(SelectedMinTier):
            case nameof(SelectedMaxTier):
            case nameof(SelectedOutcome):
            case nameof(SelectedMode):
            case nameof(SelectedSide):
            case nameof(SelectedClass):
                refreshMaps();
                ErrorReporter.Forget(computeAsync(), Tr.L("Heatmap berechnen"));
                break;
            // A new map only changes which gameplays are available; the map list stays as it is.
            case nameof(SelectedMap):
                refreshGameplays();
                ErrorReporter.Forget(computeAsync(), Tr.L("Heatmap berechnen"));
                break;
            // The gameplay only narrows the replays of the chosen map.
            case nameof(SelectedGameplay):
                ErrorReporter.Forget(computeAsync(), Tr.L("Heatmap berechnen"));
                break;
        }
    }

    /// <summary>Im Gewinner-gegen-Verlierer-Vergleich ist nur eine Ebene an: wer eine einschaltet, schaltet die anderen aus.</summary>
    private void onLayerOptionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Switches flipped by the code itself are ignored.
        if (applying) return;
        // Switching a layer on during comparison turns all the others off. Switching one off can
        // leave none on, which showLayers reports.
        if (IsComparing && e.PropertyName == nameof(HeatLayerOption.IsOn) && sender is HeatLayerOption chosen && chosen.IsOn)
        {
            applying = true;
            // applying keeps these writes from re-entering this handler.
            foreach (HeatLayerOption option in LayerOptions) option.IsOn = ReferenceEquals(option, chosen);
            applying = false;
        }
        // No recomputation is needed, because grids and comparisons already hold every layer.
        showLayers();
    }

    /// <summary>
    /// Writes to IsOn fire onLayerOptionChanged, which returns early because applying is set.
    /// showLayers runs later, after computeAsync.
    /// </summary>
    private void syncLayersWithComparison()
    {
        applying = true;
        if (IsComparing)
        {
            // The first switched-on layer stays on. If none was on, FirstOrDefault gives null and
            // all layers go off.
            layersBeforeComparison = LayerOptions.Where(o => o.IsOn).ToList();
            foreach (HeatLayerOption option in LayerOptions) option.IsOn = ReferenceEquals(option, layersBeforeComparison.FirstOrDefault());
        }
        else if (layersBeforeComparison is not null)
        {
            // Switches the remembered layers back on when the comparison ends.
            foreach (HeatLayerOption option in layersBeforeComparison) option.IsOn = true;
            layersBeforeComparison = null;
        }
        applying = false;
    }

    private void showLayers()
    {
        List<HeatLayerOption> chosen = LayerOptions.Where(o => o.IsOn).ToList();
        // In comparison mode, the first chosen layer is shown, and at most one is on there.
        Comparison = IsComparing && comparisons is not null && chosen.Count > 0 ? comparisons[chosen[0].Layer] : null;
        // Overlays stay empty during comparison, and also when no single-side grids are computed
        // yet.
        Overlays = IsComparing || grids is null
            ? new List<HeatOverlay>()
            : chosen.OrderBy(o => Array.IndexOf(DrawOrder, o.Layer)).Select(o => new HeatOverlay(grids![o.Layer], o.Palette, o.ShortName)).ToList();
        if (IsComparing && comparisons is not null)
        {
            // Battle counts come from Presence, since all layers of a comparison are built from
            // the same battles.
            Summary = describe(comparisons[HeatLayer.Presence]) + (chosen.Count == 0 ? Tr.L(" · keine Ebene gewählt") : "");
            return;
        }
        // Without grids the previous summary is left as it is.
        if (!IsComparing && grids is not null) Summary = describe(grids, chosen);
    }

    /// <summary>Lädt die Positionsdaten aus der Datenbank und baut die Filterlisten aus den
    /// übergebenen Gefechtsdaten neu auf; bestehende Auswahlen bleiben, soweit es sie noch gibt.</summary>
    public async Task ReloadAsync(WoTFileReader.Storage.ReplayQueries source, IReadOnlyList<BattleFact> battleFacts, string game)
    {
        // ReloadAsync: The source and installation are kept for later computations and for
        // update3D.
        queries = source;
        gameDirectory = game;
        // The database query runs on the thread pool.
        replays = await Task.Run(source.GetHeatReplays);
        // ToDictionary throws if battleFacts holds the same ReplayId twice.
        facts = battleFacts.ToDictionary(f => f.ReplayId);
        // The database may have changed, so position data and definitions are read again. The
        // minimap cache is kept, as it depends only on game files.
        heatCache = null;
        definitionCache = null;
        // Filter lists and selections are rewritten without each change starting its own
        // computation.
        applying = true;
        List<BattleFact> replayFacts = [.. replays.Select(r => facts.GetValueOrDefault(r.ReplayId)).OfType<BattleFact>()];
        // Players are grouped with the most frequent first. A label reads like "X (12)", with the
        // count formatted for the current culture.
        List<IGrouping<string, BattleFact>> names = [.. replayFacts.Where(f => f.Player.Length > 0).GroupBy(f => f.Player).OrderByDescending(g => g.Count())];
        PlayerChoices = [AllPlayers, .. names.Select(g => new Choice<string>(g.Key, $"{g.Key} ({g.Count():N0})"))];
        VehicleChoices = [AllVehicles, .. replayFacts.Select(f => f.VehicleName)
            .Where(n => n.Length > 0).Distinct().Order(StringComparer.CurrentCultureIgnoreCase)
            .Select(n => new Choice<string>(n, n))];
        ModeChoices = [AllModes, .. replayFacts.GroupBy(f => f.Mode)
            .Where(g => g.Key.Length > 0).OrderByDescending(g => g.Count())
            .Select(g => new Choice<string>(g.Key, g.Key))];
        // Classes follow VehicleLabels.ClassOrder and show their display name.
        ClassChoices = [AllClasses, .. replayFacts.Select(f => f.VehicleClass).Where(c => c.Length > 0).Distinct()
            .OrderBy(VehicleLabels.ClassOrder).Select(c => new Choice<string>(c, VehicleLabels.ClassName(c)))];
        // Beim ersten Laden fällt die Wahl auf den häufigsten Spieler; danach bleibt sie stehen.
        SelectedPlayer = playerChosen || names.Count == 0
            ? PlayerChoices.FirstOrDefault(c => c.Value == SelectedPlayer.Value) ?? AllPlayers
            : PlayerChoices[1];
        // Once a load had players, later loads keep the user's player choice. The first time,
        // PlayerChoices[1], the most frequent player, is picked.
        playerChosen |= names.Count > 0;
        // A selection that no longer exists falls back to "all".
        SelectedVehicle = VehicleChoices.FirstOrDefault(c => c.Value == SelectedVehicle.Value) ?? AllVehicles;
        SelectedMode = ModeChoices.FirstOrDefault(c => c.Value == SelectedMode.Value) ?? AllModes;
        SelectedClass = ClassChoices.FirstOrDefault(c => c.Value == SelectedClass.Value) ?? AllClasses;
        applying = false;
        // Maps are rebuilt only after applying is cleared. Then the computation is awaited, so
        // callers see the finished heatmap.
        refreshMaps();
        await computeAsync();
    }

    /// <summary>
    /// Position data comes from the database and stays cached. Minimap and definition depend on the
    /// installation and are dropped.
    /// </summary>
    public void SetGameDirectory(string game)
    {
        gameDirectory = game;
        minimapCache = null;
        definitionCache = null;
        ErrorReporter.Forget(computeAsync(), Tr.L("Heatmap berechnen"));
    }

    private ChartFilter currentFilter() =>
        new() { Players = names(SelectedPlayer.Value), Vehicles = names(SelectedVehicle.Value), Modes = names(SelectedMode.Value), Classes = names(SelectedClass.Value), MinTier = SelectedMinTier.Value, MaxTier = SelectedMaxTier.Value };

    /// <summary>
    /// For example, a chosen vehicle "V" becomes ["V"], and null becomes no restriction.
    /// </summary>
    private static IReadOnlyList<string>? names(string? value) => value is null ? null : [value];

    private List<ReplayQueries.HeatReplayInfo> filtered()
    {
        ChartFilter filter = currentFilter();
        // A replay must have a fact, match the chart filter and belong to the chosen team. For
        // example, side 1 keeps only rows with Team 1. In comparison mode only victories and
        // defeats pass, because draws and battles without a result fit neither side.
        return [.. replays.Where(r => facts.TryGetValue(r.ReplayId, out BattleFact? f) && filter.Matches(f)
            && (SelectedSide.Value is null || r.Team == SelectedSide.Value)
            && (IsComparing
                ? facts[r.ReplayId].Outcome is BattleOutcome.Victory or BattleOutcome.Defeat
                : SelectedOutcome.Value is null || facts[r.ReplayId].Outcome == SelectedOutcome.Value))];
    }

    private void refreshMaps()
    {
        applying = true;
        string? key = SelectedMap?.Value;
        // Maps with the most matching battles come first, labelled with their title and count.
        MapChoices = [.. filtered().GroupBy(r => r.MapName).OrderByDescending(g => g.Count())
            .Select(g => new Choice<string>(g.Key, $"{g.First().MapTitle} ({g.Count():N0})"))];
        // The previous map stays selected if it still has battles. Otherwise the busiest map is
        // chosen, or null when nothing matches.
        SelectedMap = MapChoices.FirstOrDefault(c => c.Value == key) ?? MapChoices.FirstOrDefault();
        applying = false;
        // Called after applying is cleared; refreshGameplays sets the flag again for itself.
        refreshGameplays();
    }

    private void refreshGameplays()
    {
        applying = true;
        string? key = SelectedGameplay.Value;
        List<Choice<string>> choices = [AllGameplays];
        // Only replays of the selected map that carry a gameplay id are offered, busiest first,
        // after "all gameplays".
        choices.AddRange(filtered().Where(r => r.MapName == SelectedMap?.Value && r.GameplayId is not null)
            .GroupBy(r => r.GameplayId!).OrderByDescending(g => g.Count()).Select(g => new Choice<string>(g.Key, $"{GameplayName(g.Key)} ({g.Count():N0})")));
        GameplayChoices = choices;
        SelectedGameplay = GameplayChoices.FirstOrDefault(c => c.Value == key) ?? AllGameplays;
        applying = false;
    }

    /// <summary>Anzeigename einer Spielart; unbekannte Ids bleiben, wie sie sind.</summary>
    public static string GameplayName(string id) => id switch
    {
        "ctf" => Tr.L("Standardgefecht"),
        "domination" => Tr.L("Begegnungsgefecht"),
        "assault" or "assault2" => Tr.L("Sturmangriff"),
        "comp7" => "Onslaught",
        _ => id
    };

    /// <summary>
    /// Both result sets are dropped. Overlays and Comparison are emptied, which also clears the 3D
    /// heat through their change hooks.
    /// </summary>
    private void clearLayers()
    {
        grids = null;
        comparisons = null;
        Overlays = [];
        Comparison = null;
    }

    /// <summary>Veraltete Läufe melden sich nicht nach vorn; Fehler landen im Fehlerprotokoll
    /// und in der Zusammenfassung.</summary>
    private async Task computeAsync()
    {
        // Fields are copied to locals before Task.Run, so the background work sees one fixed set
        // of inputs even if the filters change meanwhile.
        WoTFileReader.Storage.ReplayQueries? source = queries;
        if (source is null || SelectedMap is not { } selected)
        {
            // With nothing to compute, any earlier run is marked as superseded and the view is
            // reset.
            runs.StartIdle();
            IsLoading = runs.IsBusy;
            clearLayers();
            Map = null;
            Minimap = null;
            Title = "Heatmaps";
            Summary = replays.Count == 0 ? Tr.L("Noch keine Positionsdaten. Sie entstehen beim Import der Replays.") : Tr.L("Keine Gefechte für diese Filter.");
            Note = "";
            return;
        }
        // Map choices are built from map names, so the value is set.
        string map = selected.Value!;
        List<ReplayQueries.HeatReplayInfo> chosenReplays = [.. filtered().Where(r => r.MapName == map)];
        string? gameplay = SelectedGameplay.Value;
        string? game = gameDirectory;
        (string Map, Dictionary<long, ReplayHeat> Heat)? cachedHeat = heatCache;
        (string Key, Avalonia.Media.Imaging.Bitmap Image)? cachedMinimap = minimapCache;
        (string Key, MapDefinition? Definition)? cachedDefinition = definitionCache;
        // Victory ids. The other chosen replays count as defeats, because filtered() kept only
        // these two outcomes in comparison mode.
        HashSet<long>? wins = IsComparing
            ? [.. chosenReplays.Where(r => facts[r.ReplayId].Outcome == BattleOutcome.Victory).Select(r => r.ReplayId)]
            : null;
        int run = runs.Start();
        IsLoading = runs.IsBusy;
        try
        {
            Result result = await Task.Run(() => compute(source, map, chosenReplays, gameplay, game, cachedHeat, cachedMinimap, cachedDefinition, wins));
            // A newer computation has started. This result is dropped, including its cache
            // entries.
            if (!runs.IsCurrent(run)) return;
            // The caches are updated only from the current run, so the next run can reuse them.
            heatCache = (map, result.Heat);
            minimapCache = result.MinimapEntry;
            definitionCache = result.DefinitionEntry;
            Map = result.View;
            Minimap = result.Image;
            grids = result.Grids;
            comparisons = result.Comparisons;
            // showLayers needs grids and comparisons set first. update3D needs Map and
            // definitionCache from this result.
            showLayers();
            update3D();
            Title = chosenReplays.FirstOrDefault()?.MapTitle ?? "Heatmaps";
            // In comparison mode the Presence comparison provides the battle counts for the notes.
            HeatComparison? first = result.Comparisons?[HeatLayer.Presence];
            List<string> notes = [];
            if (result.Note.Length > 0) notes.Add(result.Note);
            // For example, 2 excluded wins and 1 excluded loss give 3, and the plural message is
            // used.
            int rejected = first is { } comparison ? comparison.First.Excluded + comparison.Second.Excluded : result.Grids[HeatLayer.Presence].Excluded;
            if (rejected > 0) notes.Add(rejected == 1
                ? Tr.L("Ein älteres Gefecht fehlt: Seine Positionen passen nicht zur heutigen Karte.")
                : Tr.L("{0:N0} ältere Gefechte fehlen: Ihre Positionen passen nicht zur heutigen Karte.", rejected));
            // For example, 35 wins against 12 losses gives a minimum of 12, which is below 20, so
            // the warning appears.
            if (first is { } shown && Math.Min(shown.First.Included, shown.Second.Included) < FewBattles)
                notes.Add(Tr.L("Weniger als {0} Gefechte auf einer Seite: Die Unterschiede können Zufall sein.", FewBattles));
            if (first is not null) notes.Add(Tr.L("Nur Gefechte mit Ergebnis: Wer ein Gefecht vorzeitig verlässt, hat keins, das trifft vermutlich vor allem Niederlagen. ") + Tr.L("Der Vergleich zeigt einen Zusammenhang, nicht die Ursache."));
            // These battles were dropped in compute because their gameplay uses different map
            // bounds.
            if (result.OtherGameplays > 0) notes.Add(result.OtherGameplays == 1
                ? Tr.L("Ein Gefecht fehlt, weil seine Spielart eigene Kartengrenzen hat. Wähle sie oben einzeln.")
                : Tr.L("{0:N0} Gefechte fehlen, weil ihre Spielart eigene Kartengrenzen hat. Wähle sie oben einzeln.", result.OtherGameplays));
            Note = string.Join(" ", notes);
        }
        catch (Exception e) when (ErrorLog.IsRecoverable(e))
        {
            ErrorLog.Write("Heatmap berechnen: " + map, e);
            // Only the current run may clear the layers and show the error.
            if (runs.IsCurrent(run))
            {
                clearLayers();
                Summary = Tr.L("Die Heatmap konnte nicht berechnet werden: {0}", ErrorLog.Describe(e));
            }
        }
        finally
        {
            // Runs for outdated runs as well, so IsLoading reflects only what is still running.
            runs.Finish(run);
            IsLoading = runs.IsBusy;
        }
    }

    /// <summary>Rechnet im Hintergrund: Positionsdaten, Kartendefinition und Minimap, jeweils aus dem Cache, wenn er passt.</summary>
    private static Result compute(WoTFileReader.Storage.ReplayQueries source, string mapName, List<ReplayQueries.HeatReplayInfo> rows, string? gameplay, string? game,
        (string Map, Dictionary<long, ReplayHeat> Heat)? cachedHeat, (string Key, Avalonia.Media.Imaging.Bitmap Image)? cachedMinimap,
        (string Key, MapDefinition? Definition)? cachedDefinition, HashSet<long>? wins)
    {
        // compute: Position data for the whole map is reused when the cached map matches. Gameplay
        // and filters are applied to it afterwards.
        Dictionary<long, ReplayHeat> heat = cachedHeat is { Map: var cached } && cached == mapName ? cachedHeat.Value.Heat : source.GetHeat(mapName);
        // A null gameplay keeps all rows.
        List<ReplayQueries.HeatReplayInfo> chosen = [.. rows.Where(r => gameplay is null || r.GameplayId == gameplay)];
        string note = "";
        MapDefinition? definition = null;
        MapLoader? loader = null;
        string definitionKey = game + "|" + mapName;
        try
        {
            // A cached definition is reused even when it is null. Without an installation no
            // definition is loaded.
            if (game is not null && cachedDefinition is { Key: var cachedKey } && cachedKey == definitionKey)
                definition = cachedDefinition.Value.Definition;
            else if (game is not null)
            {
                // The loader is created only when needed and disposed in the finally block.
                loader = new MapLoader(game);
                definition = loader.Load(mapName);
            }
            note = game is null ? Tr.L("Ohne WoT-Installation keine Minimap.")
                : definition is null ? Tr.L("Diese Karte gibt es im installierten Spiel nicht mehr, deshalb ohne Kartenbild.")
                : "";
            // Ohne gewählte Spielart zeigt die Minimap die häufigste.
            string? rendered = gameplay ?? chosen.GroupBy(r => r.GameplayId).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key;
            // Without a chosen gameplay, the view is that of the most frequent gameplay among the
            // chosen replays.
            MapView? view = definition?.View(rendered);
            int otherGameplays = 0;
            // With all gameplays shown, replays whose gameplay has other bounds or another minimap
            // would not fit the grid. They are counted and dropped, and the view's Points are
            // emptied.
            if (view is not null && gameplay is null)
            {
                List<ReplayQueries.HeatReplayInfo> sameBoundsReplays = [.. chosen.Where(r => sameMap(definition!.View(r.GameplayId), view))];
                otherGameplays = chosen.Count - sameBoundsReplays.Count;
                chosen = sameBoundsReplays;
                view = view with { Points = [] };
            }
            // Replays without stored position data are skipped.
            List<ReplayHeat> heats = [.. chosen.Select(r => heat.GetValueOrDefault(r.ReplayId)).OfType<ReplayHeat>()];
            // Without a definition, bounds come from the presence cells themselves. The cell
            // centre is (X + 0.5) × CellSize, so cell 3 lies at 3.5 × CellSize.
            view ??= MapView.FromPositions(mapName, gameplay, heats.SelectMany(d => HeatCodec.Decode(d.Presence))
                .Select(cell => new Vector3((cell.X + 0.5f) * ReplayHeatReader.CellSize, 0, (cell.Z + 0.5f) * ReplayHeatReader.CellSize)));
            string imageKey = minimapKey(game, mapName, rendered);
            // The cached image is reused only for the same installation, map and gameplay.
            Avalonia.Media.Imaging.Bitmap? image = cachedMinimap is { Key: var shownKey } && shownKey == imageKey ? cachedMinimap.Value.Image : null;
            if (cachedMinimap?.Key != imageKey)
            {
                // A definition taken from the cache leaves no loader, so one is created here to
                // read the minimap.
                if (game is not null && definition is not null && loader is null) loader = new(game);
                if (loader is not null && definition is not null
                    && loader.LoadMinimap(definition, rendered) is { } map)
                    image = ReplayViewModel.ToBitmap(map, false);
                // The entry is stored even when the image is null, so a missing minimap is not
                // retried for the same key.
                cachedMinimap = (imageKey, image!);
            }

            // Builds all layers from the replays accepted by belongs, on the shared view, so wins
            // and losses use the same grid.
            Dictionary<HeatLayer, HeatGrid> build(Func<long, bool> belongs) =>
                HeatGrid.BuildAll(chosen.Where(r => belongs(r.ReplayId)).Select(r => heat.GetValueOrDefault(r.ReplayId)).OfType<ReplayHeat>().ToList(), view);

            // Im Vergleich je eine Rechnung für Siege und für Niederlagen.
            if (wins is not null)
            {
                Dictionary<HeatLayer, HeatGrid> won = build(wins.Contains);
                // Losses are all chosen replays that are not wins.
                Dictionary<HeatLayer, HeatGrid> lost = build(id => !wins.Contains(id));
                // Pairs won and lost grids layer by layer; the first is wins, the second losses.
                Dictionary<HeatLayer, HeatComparison> comparisons = won.Keys.ToDictionary(key => key, key => new HeatComparison(won[key], lost[key]));
                // Grids are null in a comparison; computeAsync stores this in grids.
                return new(null!, comparisons, view, image, cachedMinimap, heat, note, otherGameplays, (definitionKey, definition));
            }
            return new(HeatGrid.BuildAll(heats, view), null, view, image, cachedMinimap, heat, note, otherGameplays, (definitionKey, definition));
        }
        finally { loader?.Dispose(); }
    }

    /// <summary>
    /// For example, installation "D", map "m1" and no gameplay give "D|m1|".
    /// </summary>
    private static string minimapKey(string? game, string map, string? gameplay) => $"{game}|{map}|{gameplay}";

    /// <summary>
    /// Two views count as one map only with equal bounds and the same minimap file.
    /// </summary>
    private static bool sameMap(MapView a, MapView b) => a.Min == b.Min && a.Max == b.Max && a.MinimapPath == b.MinimapPath;

    private static string describe(HeatComparison comparison)
    {
        var culture = CultureInfo.CurrentCulture;
        return Tr.L("{0} Siege gegen {1} Niederlagen, je Gefecht verglichen",
            comparison.First.Included.ToString("N0", culture), comparison.Second.Included.ToString("N0", culture));
    }

    /// <summary>
    /// The battle count comes first, then one part per chosen layer joined with " · ". The note
    /// about invisible enemies is added only when Damage dealt is the only layer chosen.
    /// </summary>
    private static string describe(Dictionary<HeatLayer, HeatGrid> all, List<HeatLayerOption> chosen)
    {
        string battles = Format.Battles(all[HeatLayer.Presence].Included);
        return chosen.Count == 0 ? Tr.L("{0} · keine Ebene gewählt", battles)
            : string.Join(" · ", chosen.Select(o => describe(all[o.Layer])).Prepend(battles))
            + (chosen is [{ Layer: HeatLayer.DamageDealt }] ? Tr.L(" (ohne Treffer auf unsichtbare Gegner)") : "");
    }

    /// <summary>
    /// Presence totals are treated as seconds. For example, 5400 gives 1 hour and 1800 / 60 = 30
    /// minutes.
    /// </summary>
    private static string describe(HeatGrid grid)
    {
        var culture = CultureInfo.CurrentCulture;
        double total = grid.Total;
        return grid.Layer switch
        {
            HeatLayer.Deaths => Tr.L("{0} Mal zerstört", total.ToString("N0", culture)),
            HeatLayer.Shots => Tr.L("{0} Schüsse", total.ToString("N0", culture)),
            HeatLayer.DamageTaken => Tr.L("{0} Schaden genommen", total.ToString("N0", culture)),
            HeatLayer.DamageDealt => Tr.L("{0} Schaden gemacht", total.ToString("N0", culture)),
            _ => total >= 3600
                ? Tr.L("{0} Std. {1} Min. im Gefecht", Math.Floor(total / 3600).ToString("N0", culture), ((total % 3600) / 60).ToString("0", culture))
                : Tr.L("{0} Min. im Gefecht", (total / 60).ToString("0", culture))
        };
    }

    /// <summary>
    /// Carries everything compute produced back to the UI thread, including the updated cache
    /// entries.
    /// </summary>
    private sealed record Result(
        Dictionary<HeatLayer, HeatGrid> Grids,
        Dictionary<HeatLayer, HeatComparison>? Comparisons,
        MapView View,
        Avalonia.Media.Imaging.Bitmap? Image,
        (string Key, Avalonia.Media.Imaging.Bitmap Image)? MinimapEntry,
        Dictionary<long, ReplayHeat> Heat,
        string Note,
        int OtherGameplays,
        (string Key, MapDefinition? Definition)? DefinitionEntry);
}
