/*
 * Backs the details window for one battle replay. LoadAsync fills the header from the list row,
 * fetches the battle result on a background thread and passes it to show, which fills the team
 * lists, medals, missions and footer and then either the per-tank view or the stats panels.
 * showStats turns one RecorderStats, either the battle total or one tank's share, into formatted
 * lines for the view, and picking a TankChoice reruns it for that choice. When the recorder drove
 * several tanks, the tank table is first ordered by the recorder's tank list and reordered with a
 * spawn timeline once the replay's Movement is available.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WoTFileReader.App.Controls;
using WoTFileReader.GameData;
using WoTFileReader.Localization;
using WoTFileReader.Replay;
using WoTFileReader.ReplayData;
using WoTFileReader.Storage;

namespace WoTFileReader.App.ViewModels;

public partial class BattleDetailsViewModel : ViewModelBase
{
    [ObservableProperty] private string title = "Replay";
    [ObservableProperty] private string windowTitle = "WoT Replay Analyzer";
    [ObservableProperty] private string subtitle = "";
    /// <summary>
    /// Set only after show has filled the result panels; HasTabs reads it, so it notifies HasTabs
    /// as well.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasTabs))] private bool hasResult;
    [ObservableProperty] private string message = Tr.L("Lade Gefecht…");

    /// <summary>
    /// One entry for the battle total plus one per tank, filled by showTanks only when the recorder
    /// used more than one tank.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<TankChoice> tankChoices = System.Array.Empty<TankChoice>();

    [ObservableProperty] private IReadOnlyList<TankRow> tankRows = System.Array.Empty<TankRow>();
    [ObservableProperty] private IReadOnlyList<TankSegment> tankSegments = System.Array.Empty<TankSegment>();
    /// <summary>
    /// Length of the tank timeline axis in seconds; updateTankOrder keeps it at 1 or more.
    /// </summary>
    [ObservableProperty] private double timelineDuration = 1;
    [ObservableProperty] private string timelineEnd = "";
    [ObservableProperty] private string timelineText = "";
    [ObservableProperty] private bool hasSeveralTanks;
    [ObservableProperty] private bool hasTankTimeline;
    [ObservableProperty] private TankChoice? selectedTank;

    /// <summary>
    /// Reruns showStats for the picked total or tank. A null value, which showTanks sets briefly,
    /// is ignored, and so is a pick made before any battle has been shown.
    /// </summary>
    partial void OnSelectedTankChanged(TankChoice? value)
    {
        if (value != null && shownBattle != null && shownRow != null)
            showStats(shownRow, shownBattle, value.Stats, value.Tank);
    }
    /// <summary>
    /// True once results were shown or a replay view model was attached, so the tabs also appear
    /// for replays without results.
    /// </summary>
    public bool HasTabs => HasResult || Replay != null;
    [ObservableProperty] private int selectedTab;
    /// <summary>
    /// Tab indices of the 2D and 3D replay views; both use the same ReplayViewModel, and only its
    /// Is3D flag differs.
    /// </summary>
    public const int ReplayTab = 3;
    public const int Replay3DTab = 4;
    [ObservableProperty] private bool isFullscreen;

    /// <summary>
    /// Is3D changes only when one of the two replay tabs is entered, so other tabs leave the last
    /// mode in place. Leaving the 3D tab always ends fullscreen.
    /// </summary>
    partial void OnSelectedTabChanged(int value)
    {
        if (Replay != null && (value == ReplayTab || value == Replay3DTab)) Replay.Is3D = value == Replay3DTab;
        if (value != Replay3DTab) IsFullscreen = false;
    }
    [ObservableProperty] private string playInGameNote = "";

    /// <summary>
    /// Fullscreen can only be switched on while the 3D tab is selected; on any other tab the toggle
    /// sets it to false.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void ToggleFullscreen() => IsFullscreen = !IsFullscreen && SelectedTab == Replay3DTab;

    /// <summary>
    /// Starts the game client with the replay file as its only argument and puts a note in
    /// PlayInGameNote about which install was used.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void PlayInGame()
    {
        var current = Replay;
        if (current == null) return;
        try
        {
            // Prefers the client version read from the replay's movement data and falls back to
            // the version stored with the battle results; both may be null.
            var version = current.Movement?.ClientVersion ?? shownBattle?.ClientVersion;
            // A null target means no usable game install was found, so the user gets a native
            // error box and nothing is started.
            var target = GameLaunch.Choose(current.GameDirectory, version);
            if (target == null)
            {
                ErrorReporter.ShowNative(Tr.L("Keine World-of-Tanks-Installation mit {0} gefunden. Bitte in den Einstellungen den Spielordner wählen.", "WorldOfTanks.exe"), true);
                return;
            }
            // With UseShellExecute off, the executable runs directly, and WorkingDirectory points
            // it at its own install folder.
            var start = new System.Diagnostics.ProcessStartInfo(target.Executable)
            {
                WorkingDirectory = target.Directory,
                UseShellExecute = false
            };
            // ArgumentList passes the path as one argument, so .NET handles quoting of paths that
            // contain spaces.
            start.ArgumentList.Add(current.FilePath);
            // Disposing only releases this process handle. The started game keeps running and is
            // not watched.
            System.Diagnostics.Process.Start(start)?.Dispose();
            // When the install's release differs from the replay's version, the note names both
            // versions, with "?" for any that is unknown.
            PlayInGameNote = target.SameRelease
                ? Tr.L("Gestartet mit {0}", target.Directory)
                : Tr.L("Gestartet mit {0} (Version {1}, Replay {2}): Das Spiel spielt es eventuell nicht ab.", target.Directory, target.Version ?? "?", GameVersion.Parse(version) ?? "?");
        }
        catch (System.Exception e) when (ErrorLog.IsRecoverable(e))
        {
            // Only errors that ErrorLog.IsRecoverable accepts are reported here; any other
            // exception propagates out of the command.
            ErrorReporter.Report(Tr.L("Replay im Spiel abspielen"), e);
        }
    }

    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasTabs))] private ReplayViewModel? replay;

    /// <summary>
    /// Rebuilds the tank order and timeline whenever the replay's Movement changes, because
    /// movement data may arrive after show has run.
    /// </summary>
    partial void OnReplayChanged(ReplayViewModel? value)
    {
        if (value != null)
            value.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(value.Movement)) updateTankOrder(); };
    }
    [ObservableProperty] private string resultText = "";
    [ObservableProperty] private IBrush resultBrush = PlayerRow.Text;
    [ObservableProperty] private string finishText = "";
    [ObservableProperty] private Bitmap? mapBackground;
    [ObservableProperty] private Bitmap? vehicleImage;
    [ObservableProperty] private IReadOnlyList<AchievementView> medals = System.Array.Empty<AchievementView>();
    [ObservableProperty] private string netCredits = "";
    [ObservableProperty] private string totalXp = "";
    [ObservableProperty] private string kills = "";
    [ObservableProperty] private Bitmap? mapImage;
    [ObservableProperty] private string mapTitle = "";
    [ObservableProperty] private string playerName = "";
    [ObservableProperty] private string dateText = "";
    [ObservableProperty] private string survivalText = "";
    [ObservableProperty] private string vehicleName = "";
    [ObservableProperty] private IReadOnlyList<StatLine> personalLines = System.Array.Empty<StatLine>();
    [ObservableProperty] private IReadOnlyList<InteractionRow> interactions = System.Array.Empty<InteractionRow>();

    [ObservableProperty] private string alliedHeader = Tr.L("Eigenes Team");
    [ObservableProperty] private string enemyHeader = Tr.L("Gegnerisches Team");
    [ObservableProperty] private IReadOnlyList<PlayerRow> alliedTeam = System.Array.Empty<PlayerRow>();
    [ObservableProperty] private IReadOnlyList<PlayerRow> enemyTeam = System.Array.Empty<PlayerRow>();
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowDetailsRight))] private PlayerRow? selectedAllied;

    /// <summary>
    /// While SortTeam is re-sorting, this handler does nothing, so restoring the saved selection
    /// neither clears the enemy side nor rebuilds the details.
    /// </summary>
    partial void OnSelectedAlliedChanged(PlayerRow? value)
    {
        if (sorting) return;
        // Only one team can hold a selection. Clearing the enemy runs its handler with null, which
        // calls updateDetails but leaves this selection alone.
        if (value != null) SelectedEnemy = null;
        updateDetails();
    }

    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowDetailsLeft))] private PlayerRow? selectedEnemy;

    partial void OnSelectedEnemyChanged(PlayerRow? value)
    {
        if (sorting) return;
        if (value != null) SelectedAllied = null;
        updateDetails();
    }
    /// <summary>
    /// The details panel opens on the side opposite the selected player's team: enemy picks show it
    /// left, allied picks right.
    /// </summary>
    public bool ShowDetailsLeft => SelectedEnemy != null;
    public bool ShowDetailsRight => SelectedAllied != null;

    [ObservableProperty] private PlayerDetailsView? playerDetails;
    private bool sorting;

    /// <summary>
    /// Builds the details for whichever team has a selection, or clears them when neither has one.
    /// </summary>
    private void updateDetails()
    {
        var p = SelectedAllied ?? SelectedEnemy;
        PlayerDetails = p != null ? new PlayerDetailsView(p) : null;
    }

    /// <summary>
    /// Clearing both selections makes their handlers null out PlayerDetails.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void CloseDetails()
    {
        SelectedAllied = null;
        SelectedEnemy = null;
    }

    /// <summary>
    /// Current sort column and direction per team; both start with damage, highest first.
    /// </summary>
    private (TeamColumn Column, bool Descending) alliedSort = (TeamColumn.Damage, true);
    private (TeamColumn Column, bool Descending) enemySort = (TeamColumn.Damage, true);

    /// <summary>Sortiert ein Team nach einer Spalte, ohne erneut auf die Datenbank zugreifen zu müssen.</summary>
    public (TeamColumn Column, bool Descending) SortTeam(bool allied, TeamColumn column)
    {
        var sort = allied ? alliedSort : enemySort;
        sort = sort.Column == column ? (column, !sort.Descending) : (column, TeamSort.DescendingByDefault(column));
        // Keeps OnSelectedAlliedChanged and OnSelectedEnemyChanged from acting while the list is
        // swapped and the selection is put back.
        sorting = true;
        if (allied) { var selected = SelectedAllied; alliedSort = sort; AlliedTeam = TeamSort.Sort(AlliedTeam, r => r.Player, sort.Column, sort.Descending); SelectedAllied = selected; }
        else { var selected = SelectedEnemy; enemySort = sort; EnemyTeam = TeamSort.Sort(EnemyTeam, r => r.Player, sort.Column, sort.Descending); SelectedEnemy = selected; }
        sorting = false;
        return sort;
    }

    [ObservableProperty] private IReadOnlyList<StatSection> leftSections = System.Array.Empty<StatSection>();
    [ObservableProperty] private IReadOnlyList<StatSection> rightSections = System.Array.Empty<StatSection>();
    [ObservableProperty] private string footer = "";
    [ObservableProperty] private IReadOnlyList<MissionView> missions = System.Array.Empty<MissionView>();
    [ObservableProperty] private bool hasMissions;

    /// <summary>Lädt die Ergebnisse in einem Hintergrund-Thread und zeigt sie an.</summary>
    public async System.Threading.Tasks.Task LoadAsync(ReplayRow row, ReplayQueries queries)
    {
        // The title, window title and images come from the list row, so they show before the
        // database query finishes.
        Title = Tr.L("{0} auf {1}", row.Vehicle, row.Map);
        WindowTitle = $"{row.Map} · {row.Vehicle} · {row.Date}";
        Subtitle = row.Subtitle;
        MapBackground = Images.MapLarge(row.Item.MapName);
        VehicleImage = Images.VehicleLarge(row.Item.Vehicle?.Tag);
        // Without an arena id the replay holds no results. The message depends on whether reading
        // the file failed, and the view jumps to the replay tab. HasResult stays false.
        if (row.Item.ArenaUniqueId == null)
        {
            Message = row.Item.Status == "error"
                ? Tr.L("Die Datei konnte nicht gelesen werden.")
                : Tr.L("Dieses Replay enthält keine Gefechtsergebnisse, weil das Gefecht nicht bis zum Ende aufgenommen wurde.");
            ResultText = Tr.L("KEIN ERGEBNIS");
            SelectedTab = ReplayTab;
            return;
        }
        // The query runs on the thread pool. The code after the await goes on in the caller's
        // context, so it sets bound properties on the UI thread when called from it.
        var battle = await System.Threading.Tasks.Task.Run(() => queries.GetBattle(row.Item.Id));
        // A missing result only changes the message; the tab and HasResult stay as they were.
        if (battle == null)
        {
            Message = Tr.L("Für dieses Gefecht wurden keine Ergebnisse gefunden.");
            return;
        }
        show(row, battle);
        HasResult = true;
        SelectedTab = 0;
    }

    private void show(ReplayRow row, BattleDetails battle)
    {
        // An empty RecorderStats stands in when the battle has no recorder stats, so missions and
        // stats can still be formatted.
        var stats = battle.Recorder ?? new RecorderStats();
        var me = battle.RecorderRow;
        // A winner team of 0 counts as a draw. The win test compares it directly with the
        // recorder's team.
        var won = battle.WinnerTeam == battle.RecorderTeam;
        var drawn = battle.WinnerTeam == 0;

        ResultText = drawn ? Tr.L("") : won ? Tr.L("SIEG!") : Tr.L("NIEDERLAGE");
        // The brush comes from the row's stored outcome, not from the won and drawn values
        // computed here.
        ResultBrush = ReplayRow.BrushesOnImage(row.Item.Outcome);
        FinishText = finishReason(battle.FinishReason, won, drawn).ToUpperInvariant();
        var medals = new List<AchievementView>();
        if (battle.Mastery != null) medals.Add(new AchievementView(battle.Mastery));
        // A mastery badge, if any, goes first, followed by the recorder's own achievements.
        if (me != null) medals.AddRange(me.Achievements.Select(a => new AchievementView(a)));
        Medals = medals;
        MapImage = Images.MapSmall(battle.MapName);
        MapTitle = $"{battle.Map} – {battle.Mode}";
        // The clan tag is added in brackets only when it is not empty.
        PlayerName = me?.Clan is { Length: > 0 } c ? $"{battle.RecorderName} [{c}]" : battle.RecorderName ?? "";
        DateText = battle.DateTime ?? "";

        // Every player not on the recorder's team goes to the enemy list.
        var alliedPlayers = battle.Players.Where(p => p.Team == battle.RecorderTeam).ToList();
        var enemyPlayers = battle.Players.Where(p => p.Team != battle.RecorderTeam).ToList();
        AlliedHeader = teamHeader(Tr.L("Eigenes Team"), alliedPlayers, won);
        // The enemy header is marked as winner only when the battle was neither drawn nor won by
        // the recorder's team.
        EnemyHeader = teamHeader(Tr.L("Gegnerisches Team"), enemyPlayers, !drawn && !won);
        AlliedTeam = alliedPlayers.Select(p => new PlayerRow(p)).ToList();
        EnemyTeam = enemyPlayers.Select(p => new PlayerRow(p)).ToList();

        Missions = battle.Missions.Select(m => new MissionView(m, stats)).ToList();
        HasMissions = Missions.Count > 0;

        // Joins the server, mode, version and recorder parts that are known, separated by " | ";
        // parts that are null are left out.
        Footer = string.Join("  |  ", new[]
        {
            battle.ServerName != null ? Tr.L("Server: {0}", battle.ServerName) : null,
            battle.Mode != null ? Tr.L("Modus: {0}", battle.Mode) : null,
            battle.ClientVersion != null ? Tr.L("Version: {0}", battle.ClientVersion) : null,
            battle.RecorderName != null ? Tr.L("Aufgenommen von: {0}", battle.RecorderName) : null
        }.Where(s => s != null));
        // These must be set before showTanks, because it changes SelectedTank, and
        // OnSelectedTankChanged only calls showStats when both are present.
        shownRow = row;
        shownBattle = battle;
        // With more than one per-tank entry, the tank view is built and showStats runs through the
        // tank selection. Otherwise the total stats are shown at once.
        if ((battle.Recorder?.PerTank.Count ?? 0) > 1)
        {
            HasSeveralTanks = true;
            // First order the table by the recorder's own tank list. updateTankOrder replaces this
            // with spawn order if movement data is already loaded, and later through the Replay
            // handler if it is not.
            showTanks(battle, stats, me?.Tanks.Select(t => t.TankId).ToList() ?? new List<int>());
            updateTankOrder();
        }
        else showStats(row, battle, stats);
    }

    /// <summary>Fügt die Fahrzeuge in der Zeitleiste des Replays ein.
    /// Die Zeit des Replays läuft ab dessen Beginn und erfasst damit auch das Laden im Gefecht, der Gefechtsserver misst dagegen erst ab der Teilnahme.</summary>
    private void updateTankOrder()
    {
        // Returns without changes unless there are several per-tank entries, loaded movement data,
        // a recorder vehicle and at least one spawn. In that case the order from show stays.
        var movement = Replay?.Movement;
        var stats = shownBattle?.Recorder;
        if (stats == null || (stats.PerTank?.Count ?? 0) <= 1 || movement == null) return;
        var recorder = movement.Vehicles.FirstOrDefault(v => v.IsRecorder);
        if (recorder == null) return;
        var spawns = movement.SpawnsOf(recorder.EntityId);
        if (spawns.Count == 0) return;
        // Tank ids in the order they were first spawned; a tank spawned twice keeps its first
        // position.
        var order = spawns.Select(s => s.TankId).Distinct().ToList();
        showTanks(shownBattle!, stats, order);

        var battle = shownBattle!;
        // Battle time is the result's duration, or the replay length if that is not positive, and
        // then origin becomes 0.
        var gametimeLength = battle.Duration > 0 ? battle.Duration : movement.Duration;
        // Offset between replay time and battle time. Example: a 480 s replay with a 420 s battle
        // gives origin 60, so a spawn at 75 s starts at 15 s on the timeline.
        var origin = System.Math.Max(0, movement.Duration - gametimeLength);
        var tanks = battle.RecorderRow?.Tanks ?? System.Array.Empty<PlayerTank>();
        var segments = new List<TankSegment>();
        for (var i = 0; i < spawns.Count; i++)
        {
            // Each segment runs from its spawn to the next spawn, clamped to 0 through the battle
            // length. The last one runs to the end of the battle.
            var start = System.Math.Clamp(spawns[i].Time - origin, 0, gametimeLength);
            var end = i + 1 < spawns.Count ? System.Math.Clamp(spawns[i + 1].Time - origin, 0, gametimeLength) : gametimeLength;
            var name = tanks.FirstOrDefault(t => t.TankId == spawns[i].TankId)?.ShortName ?? Tr.L("Panzer {0}", spawns[i].TankId);
            // The color is picked by the tank's first-spawn position, so every segment of one tank
            // gets the same color. Positions past the palette reuse its last color.
            segments.Add(new TankSegment(start, end, name, ChartColors.Split[System.Math.Min(order.IndexOf(spawns[i].TankId), ChartColors.Split.Count - 1)]));
        }
        // The clock and text forms drop fractions of a second by casting to int.
        TimelineDuration = System.Math.Max(1, gametimeLength);
        TimelineEnd = Format.Clock((int)gametimeLength);
        TimelineText = string.Join("\n", segments.Select(s => $"{Format.Clock((int)s.Start)}–{Format.Clock((int)s.End)}  {s.Label}"));
        TankSegments = segments;
        HasTankTimeline = true;
    }

    private BattleDetails? shownBattle;
    private ReplayRow? shownRow;

    /// <summary>Eine Zeile nach Fahrzeug.</summary>
    private void showTanks(BattleDetails battle, RecorderStats total, IReadOnlyList<int> order)
    {
        // The recorder's tank entries supply names and vehicles. A tank missing from them gets a
        // placeholder with a null name, its id and its tank index.
        var known = battle.RecorderRow?.Tanks ?? System.Array.Empty<PlayerTank>();
        // Tanks listed in order come in that order; all others follow sorted by time in action,
        // longest first.
        var tanks = total.PerTank.OrderBy(t =>
        {
            var i = -1;
            // Stops at the first matching position. Each mismatch resets i to -1, so the result is
            // that position, or int.MaxValue when nothing matches.
            for (var n = 0; n < order.Count && i < 0; n++) i = order[n] == t.TypeCompDescr ? n : -1;
            return i >= 0 ? i : int.MaxValue;
        }).ThenByDescending(t => t.LifeTime)
          .Select(t => (t, tank: known.FirstOrDefault(k => k.TankId == t.TypeCompDescr) ?? new PlayerTank(t.TypeCompDescr, null, t.TankIndex, 0, 0, 0, 0, 0, 0, 0, 0, false)))
          .ToList();
        // The row color follows the row position with the same palette cap as the timeline. In
        // spawn order this matches the timeline colors.
        var rows = tanks.Select((t, i) => new TankRow(t.tank.Name, Format.Clock(t.t.LifeTime), t.t.DeathCount.ToString(System.Globalization.CultureInfo.CurrentCulture), Format.Number(t.t.DamageDealt), Format.Number(t.t.Kills), Format.Number(t.t.Xp), ChartColors.Split[System.Math.Min(i, ChartColors.Split.Count - 1)])).ToList();
        // The total row is appended last in the plain text brush and semi-bold.
        rows.Add(new TankRow(Tr.L("Gesamt"), Format.Clock(total.LifeTime), total.DeathCount.ToString(System.Globalization.CultureInfo.CurrentCulture), Format.Number(total.DamageDealt), Format.Number(total.Kills), Format.Number(total.Xp), PlayerRow.Text, FontWeight.SemiBold, 0));
        TankRows = rows;
        // The previously picked tank is remembered by id, so a rebuild keeps the same tank
        // selected, or falls back to the total entry.
        var previous = SelectedTank?.Tank?.TankId;
        var choices = new List<TankChoice> { new(Tr.L("Gesamt"), total, null) };
        choices.AddRange(tanks.Select(t => new TankChoice(t.tank.ShortName, t.t, t.tank)));
        TankChoices = choices;
        // Clearing first makes the next assignment count as a change. OnSelectedTankChanged then
        // reruns showStats even when the new choice equals the old one.
        SelectedTank = null;
        SelectedTank = choices.FirstOrDefault(c => c.Tank?.TankId == previous) ?? choices[0];
    }

    private void showStats(ReplayRow row, BattleDetails battle, RecorderStats stats, PlayerTank? tank = null)
    {
        // multiTank depends on the whole battle, so a single tank's share and the total are both
        // worded the multi-tank way.
        var multiTank = (battle.Recorder?.PerTank.Count ?? 0) > 1;
        NetCredits = Format.Number(stats.NetCredits);
        TotalXp = Format.Number(stats.Xp);
        Kills = Format.Number(stats.Kills);
        VehicleImage = Images.VehicleLarge(tank?.Vehicle?.Tag ?? row.Item.Vehicle?.Tag);
        VehicleName = tank?.Name ?? row.Vehicle;
        // For one tank, a DeathReason of -1 reads as survived, otherwise as destroyed after its
        // lifetime. With several tanks, the total shows lives and a single tank shows its death
        // count, and both add the time in action.
        SurvivalText = !multiTank ? stats.DeathReason == -1 ? Tr.L("Überlebt") : Tr.L("Zerstört nach {0}", Format.Duration(stats.LifeTime))
            : (tank == null ? Format.Lives(stats.DeathReason == -1, stats.DeathCount) : stats.DeathCount == 0 ? Tr.L("Nie zerstört") : Tr.L("{0}× zerstört", stats.DeathCount))
              + Tr.L(" · {0} im Einsatz", Format.Clock(stats.LifeTime));

        // Assisted damage is the sum of the radio, track and stun assists.
        var assist = stats.AssistRadio + stats.AssistTrack + stats.AssistStun;
        // The hit rate shows a dash when no shots were fired, which avoids dividing by zero.
        // Example: 7 hits from 10 shots gives "7/10  (70.0 %)".
        PersonalLines = new[]
        {
            new StatLine(Tr.L("Credits (nach Kosten)"), Format.Number(stats.NetCredits), total: true),
            new StatLine(Tr.L("Erfahrung"), Format.Number(stats.Xp), total: true),
            new StatLine(Tr.L("Freie Erfahrung"), Format.Number(stats.FreeXp)),
            new StatLine(Tr.L("Trefferquote"), stats.Shots == 0 ? "–" : $"{stats.DirectHits}/{stats.Shots}  ({100.0 * stats.DirectHits / stats.Shots:0.0} %)"),
            new StatLine(Tr.L("Schaden (assistiert / eigen)"), Format.Number(assist) + " / " + Format.Number(stats.DamageDealt)),
            new StatLine(Tr.L("Geblockter Schaden"), Format.Number(stats.DamageBlocked)),
            new StatLine(Tr.L("Aufgeklärt / Abschüsse"), $"{stats.Spotted} / {stats.Kills}")
        };
        // Interactions are grouped by vehicle id so each enemy row can look up its entries. An
        // enemy without entries gets an empty list.
        var interactionsById = stats.Interactions.GroupBy(i => i.VehicleId).ToDictionary(g => g.Key, g => g.ToList());
        Interactions = battle.Players.Where(p => p.Team != battle.RecorderTeam)
            .Select(p => new InteractionRow(p, interactionsById.GetValueOrDefault(p.VehicleId) ?? new List<EnemyInteraction>()))
            .ToList();
        // Mileage is divided by 1000, e.g. 2350 becomes 2.35 km. The clock text takes characters
        // 11 to 15 of the date string when it has at least 16 characters, and is empty otherwise.
        LeftSections = new[]
        {
            new StatSection(Tr.L("Statistik"), new[]
            {
                new StatLine(Tr.L("Schüsse"), Format.Number(stats.Shots)),
                new StatLine(Tr.L("Treffer / Durchschläge"), $"{stats.DirectHits} / {stats.Piercings}", true),
                new StatLine(Tr.L("Splash-Treffer"), Format.Number(stats.ExplosionHits), true),
                new StatLine(Tr.L("Schaden"), Format.Number(stats.DamageDealt)),
                new StatLine(Tr.L("aus mehr als 300 m"), Format.Number(stats.SniperDamageDealt), true),
                new StatLine(Tr.L("Erhaltene Treffer"), Format.Number(stats.DirectHitsReceived)),
                new StatLine(Tr.L("Durchschläge"), Format.Number(stats.PiercingsReceived), true),
                new StatLine(Tr.L(""), Format.Number(stats.NoDamageDirectHitsReceived), true),
                new StatLine(Tr.L("Erhaltene Splash-Treffer"), Format.Number(stats.ExplosionHitsReceived)),
                new StatLine(Tr.L("Erhaltener Schaden"), Format.Number(stats.DamageReceived)),
                new StatLine(Tr.L("Durch Panzerung geblockt"), Format.Number(stats.DamageBlocked)),
                new StatLine(Tr.L("Schaden an Verbündeten (zerstört / HP)"), $"{stats.TeamKills} / {Format.Number(stats.TeamDamageDealt)}"),
                new StatLine(Tr.L("Aufgeklärte Gegner"), Format.Number(stats.Spotted)),
                new StatLine(Tr.L("Gegner beschädigt / zerstört"), $"{stats.Damaged} / {stats.Kills}"),
                new StatLine(Tr.L("Assist-Schaden"), Format.Number(assist)),
                new StatLine(Tr.L("Aufklärung / Ketten / Stun"), $"{Format.Number(stats.AssistRadio)} / {Format.Number(stats.AssistTrack)} / {Format.Number(stats.AssistStun)}", true),
                new StatLine(Tr.L("Eroberungs- / Verteidigungspunkte"), $"{stats.CapturePoints} / {stats.DroppedCapturePoints}"),
                new StatLine(Tr.L("Zurückgelegte Strecke"), $"{stats.Mileage / 1000.0:0.00} km")
            }),
            new StatSection(Tr.L("Zeit"), new[]
            {
                new StatLine(Tr.L(""), battle.DateTime is { Length: >= 16 } d ? d[11..16] : ""),
                new StatLine(Tr.L(""), Format.Duration(battle.Duration)),
                multiTank
                    ? new StatLine(Tr.L("Im Einsatz"), Format.Duration(stats.LifeTime))
                    : new StatLine(Tr.L("Zerstört nach"), stats.DeathReason == -1 ? "–" : Format.Duration(stats.LifeTime))
            })
        };

        // Repair, ammo and consumable lines are marked negative only when the cost is above zero.
        // Gold amounts are added only when they are positive.
        var credits = new List<StatLine>
        {
            new(Tr.L("Verdient im Gefecht"), Format.Number(stats.BattleCredits)),
            new(Tr.L("Belohnungen (Missionen, Events)"), Format.Number(stats.EventCredits)),
            new(Tr.L("Summe"), Format.Number(stats.Credits), total: true),
            new(Tr.L("Reparatur"), Format.Signed(stats.RepairCost), negative: stats.RepairCost > 0),
            new(Tr.L("Munition"), Format.Signed(stats.AmmoCost) + (stats.AmmoCostGold > 0 ? $"  ({stats.AmmoCostGold:N0} Gold)" : ""), negative: stats.AmmoCost > 0),
            new(Tr.L("Verbrauchsgüter"), Format.Signed(stats.ConsumablesCost) + (stats.ConsumablesCostGold > 0 ? $"  ({stats.ConsumablesCostGold:N0} Gold)" : ""), negative: stats.ConsumablesCost > 0)
        };
        // The booster line only appears when there was a booster cost.
        if (stats.BoostersCost > 0) credits.Add(new StatLine("Booster", Format.Signed(stats.BoostersCost), negative: true));
        credits.Add(new StatLine(Tr.L("Ergebnis"), Format.Number(stats.NetCredits), total: true));
        // The factor is stored times 100, e.g. 150 shows as ×1.5. It is listed only above the
        // neutral value of 100.
        if (stats.PremiumCreditsFactor100 > 100)
            credits.Add(new StatLine(Tr.L("Premium-Faktor"), $"×{stats.PremiumCreditsFactor100 / 100.0:0.##}"));

        var xp = new List<StatLine> { new(Tr.L("Grunderfahrung"), Format.Number(stats.OriginalXp)) };
        if (stats.PremiumXpFactor100 > 100) xp.Add(new StatLine(Tr.L("Premium-Faktor"), $"×{stats.PremiumXpFactor100 / 100.0:0.##}", true));
        // The daily factor is stored times 10, e.g. 20 shows as ×2, and is listed only above 10.
        if (stats.DailyXpFactor10 > 10) xp.Add(new StatLine(Tr.L("Bonus erster Sieg des Tages"), $"×{stats.DailyXpFactor10 / 10.0:0.#}", true));
        xp.Add(new StatLine(Tr.L("Erhaltene Erfahrung"), Format.Number(stats.Xp), total: true));
        xp.Add(new StatLine(Tr.L("Freie Erfahrung"), Format.Number(stats.FreeXp)));

        var sections = new List<StatSection>
        {
            new(stats.IsPremium ? Tr.L("Credits (Premium)") : "Credits", credits),
            new(Tr.L("Erfahrung"), xp)
        };
        // The bonds section is added only when some were earned.
        if (stats.Crystal > 0) sections.Add(new StatSection("Bonds", new[] { new StatLine(Tr.L("Erhalten"), Format.Number(stats.Crystal)) }));
        RightSections = sections;
    }

    /// <summary>
    /// The text depends on the finish code and on the outcome. The draw wording is used only for
    /// code 1, and unknown codes give an empty string, which show then upper-cases.
    /// </summary>
    private static string finishReason(int reason, bool won, bool draw) => reason switch
    {
        1 => draw ? Tr.L("Alle Fahrzeuge zerstört") : won ? Tr.L("Alle gegnerischen Fahrzeuge zerstört") : Tr.L("Alle eigenen Fahrzeuge zerstört"),
        2 => won ? Tr.L("Gegnerische Basis eingenommen") : Tr.L("Eigene Basis wurde eingenommen"),
        3 => Tr.L("Zeit abgelaufen"),
        10 => won ? Tr.L("Gegnerische Hauptziele zerstört") : Tr.L("Eigene Hauptziele wurden zerstört"),
        _ => ""
    };

    /// <summary>
    /// The header adds the team's summed damage and kills to its name, plus a winner mark when won
    /// is true.
    /// </summary>
    private static string teamHeader(string name, List<BattlePlayerRow> players, bool won)
        => Tr.L("{0}{1} · {2:N0} Schaden · {3}", name, won ? Tr.L(" – Sieger") : "", players.Sum(p => p.Damage), Format.Kills(players.Sum(p => p.Kills)));
}
