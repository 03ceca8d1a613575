/*
 * Backs the replay window: LoadAsync reads the replay on a worker thread and gathers map view,
 * minimap, marker layers, vehicle names and chat, then publishes them on the UI thread and builds
 * the team lists and the event list. The first switch to 3D starts load3DAsync. It waits for the
 * 2D movement data and checks that the installed terrain still fits. It then loads scenery, map
 * objects, tank models, hit models and scope data in the background, posting each snapshot through
 * the dispatcher. Playback moves CurrentTime through a DispatcherTimer or, in 3D, through frame
 * requests, and the shared frameLoop counter ends stale loops. Overlay, view and speed choices go
 * into static start values and static callbacks, so the next replay opens with them.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Numerics;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WoTFileReader.App.Controls;
using WoTFileReader.Armor;
using WoTFileReader.GameData;
using WoTFileReader.Localization;
using WoTFileReader.Replay;
using WoTFileReader.ReplayData;
using WoTFileReader.Settings;
using WoTFileReader.Storage;

namespace WoTFileReader.App.ViewModels;

/// <summary>
/// Das geöffnete Replay: die Bewegungsdaten, die Ereignisliste und die Zeitleiste. Die
/// einzelnen Panzer werden von der Kartenansicht gezeichnet; hier liegen nur ihre
/// Zustände ("an Position X zum Zeitpunkt T").
/// </summary>
public partial class ReplayViewModel : ViewModelBase, IDisposable
{
	/// <summary>
	/// Replay file path; load reads it, DestructionTimeline.Attach gets it, and the error log
	/// entries name it.
	/// </summary>
	private readonly string path;
	/// <summary>
	/// Holds the constructor's nullable argument, so it can be null; load, buildChat and
	/// load3DAsync all check for that before touching game files.
	/// </summary>
	private readonly string gameDirectory;
	/// <summary>
	/// Optional database access; when null, tank ids are not translated to tags and vehicleInfo and
	/// tankInfo stay empty.
	/// </summary>
	private readonly ReplayQueries? queries;
	/// <summary>
	/// Created lazily by startClock for 2D playback and reused afterwards; it is stopped when 3D
	/// frame requests take over and by stop.
	/// </summary>
	private DispatcherTimer? timer;
	/// <summary>
	/// UTC time of the previous tick; TogglePlay sets it right before the first tick, so the first
	/// delta is only the time since play was pressed.
	/// </summary>
	private DateTime lastTick;

	/// <summary>Zählt jeden Start und jedes Anhalten der Wiedergabe.</summary>
	private int frameLoop;
	/// <summary>
	/// Upper limit for the terrain's median gap to the recorded positions; the 3D message reports
	/// it in metres, so a median of 2.5 refuses 3D and 1.8 accepts it.
	/// </summary>
	private const float MaxTerrainGap = 2f;
	/// <summary>
	/// One token for all 3D background work; Dispose cancels it, which ends the wait for 2D data,
	/// the loader tasks and the per-tank loops that check it.
	/// </summary>
	private readonly CancellationTokenSource loading3D = new();
	/// <summary>
	/// Makes load3DAsync start only once per replay, even when the user toggles between 2D and 3D
	/// several times.
	/// </summary>
	private bool started3D;
	/// <summary>
	/// Raw minimap texture kept from load so the 3D view can use it as MapTexture without reading
	/// it again.
	/// </summary>
	private TextureImage? loadedMinimap;
	/// <summary>
	/// Filled by load on the worker thread and copied to MinimapLayers in LoadAsync, so the
	/// observable property is only set on the UI thread.
	/// </summary>
	private IReadOnlyList<MinimapOverlay> loadedLayers = Array.Empty<MinimapOverlay>();
	/// <summary>
	/// Filled together with loadedLayers by loadMapEvents and copied to MapEvents in LoadAsync.
	/// </summary>
	private IReadOnlyList<MapEventMark> loadedEvents = Array.Empty<MapEventMark>();

	/// <summary>
	/// Tank id to tag, set by load only when queries exist and the replay has spawns; load3DAsync
	/// adds the tags of respawned tanks to its model list from it.
	/// </summary>
	private IReadOnlyDictionary<int, string> loadedTankTags = new Dictionary<int, string>();

	/// <summary>
	/// Setting it runs OnIs3DChanged, which starts the 3D load on first use and restarts the
	/// playback clock.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(Is2D)), NotifyPropertyChangedFor(nameof(HasStatus3D))] private bool is3D;
	[ObservableProperty] private MapTerrain? terrain;
	/// <summary>Wann welcher Geländeflicken im Spiel eingebaut wird.</summary>
	[ObservableProperty] private TerrainTimeline? terrainStates;
	[ObservableProperty] private TextureImage? mapTexture;
	/// <summary>
	/// Always replaced by a fresh copy instead of being changed in place, so every posted snapshot
	/// raises a change and the UI never sees the worker's dictionary mid-update.
	/// </summary>
	[ObservableProperty] private IReadOnlyDictionary<string, ReplayTankModel> tanks3D = new Dictionary<string, ReplayTankModel>();
	[ObservableProperty] private IReadOnlyDictionary<int, string> tankTags3D = new Dictionary<int, string>();
	[ObservableProperty] private OwnVehicleNames? ownNames;
	[ObservableProperty] private DamagePanelArt? panelArt;
	/// <summary>
	/// Starts from the saved overlay; every change goes back through OnTeamListChanged into
	/// StartOverlay.
	/// </summary>
	[ObservableProperty] private TeamListMode teamList = StartOverlay.TeamList;

	[ObservableProperty] private bool markerPlayer = StartOverlay.MarkerPlayer;
	[ObservableProperty] private bool markerTank = StartOverlay.MarkerTank;
	[ObservableProperty] private bool markerHealth = StartOverlay.MarkerHealth;

	/// <summary>
	/// Not saved; while true, MapTankNamesShown and MapPlayerNamesShown report false.
	/// </summary>
	[ObservableProperty] private bool showDetails;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(MapTankNamesShown))] private bool mapTankNames = StartOverlay.MapTankNames;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(MapPlayerNamesShown))] private bool mapPlayerNames = StartOverlay.MapPlayerNames;

	[ObservableProperty] private bool mapGrid = StartOverlay.MapGrid;
	/// <summary>
	/// SketchTools[0] is the None tool, so a new replay starts with plain map panning.
	/// </summary>
	[ObservableProperty] private SketchToolChoice selectedSketchTool = SketchTools[0];
	[ObservableProperty] private SketchColorChoice selectedSketchColor = SketchColors[0];
	[ObservableProperty] private bool showObjects = true;
	[ObservableProperty] private MapObjectSet? objects;

	/// <summary>Die Fahrzeug-Id, der die 3D-Kamera folgt.</summary>
	[ObservableProperty] private int? followedEntity;
	/// <summary>
	/// Uses the saved view if CameraViews has it, otherwise the first entry (Free).
	/// </summary>
	[ObservableProperty] private Choice<CameraViewMode> selectedCameraView = CameraViews.FirstOrDefault(c => c.Value == StartView) ?? CameraViews[0];
	[ObservableProperty] private CameraViewMode viewMode = StartView;
	/// <summary>
	/// True while OnViewModeChanged writes back into SelectedCameraView, so that echo is not saved
	/// as a user choice.
	/// </summary>
	private bool syncingView;
	/// <summary>
	/// Shown only when GpuProblem is null, because Status3DText prefers the GPU message.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatus3D)), NotifyPropertyChangedFor(nameof(Status3DText))] private string status3D = "";
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatus3D)), NotifyPropertyChangedFor(nameof(Status3DText))] private string? gpuProblem;

	/// <summary>
	/// Stays 0 until the 3D load has read the recorder's view range.
	/// </summary>
	[ObservableProperty] private double ownViewRange;
	[ObservableProperty] private ReplayMovement? movement;
	[ObservableProperty] private MapView? map;
	[ObservableProperty] private Bitmap? minimap;
	[ObservableProperty] private IReadOnlyList<MinimapOverlay> minimapLayers = Array.Empty<MinimapOverlay>();
	[ObservableProperty] private IReadOnlyList<MapEventMark> mapEvents = Array.Empty<MapEventMark>();
	[ObservableProperty] private IReadOnlyDictionary<string, ReplayVehicleInfo> vehicleInfo = new Dictionary<string, ReplayVehicleInfo>();
	[ObservableProperty] private IReadOnlyDictionary<int, ReplayVehicleInfo> tankInfo = new Dictionary<int, ReplayVehicleInfo>();
	/// <summary>
	/// This starting text is also what IsLoadingOrPending compares against, so changing it alters
	/// when load3DAsync stops waiting.
	/// </summary>
	[ObservableProperty] private string status = Tr.L("Lade Replay…");
	/// <summary>Warn- und Hinweiszeile, z.B. wenn Karte oder Spielversion nicht zum Replay passen.</summary>
	[ObservableProperty] private string notice = "";
	/// <summary>
	/// True only when the replay has at least one track.
	/// </summary>
	[ObservableProperty] private bool isReady;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(TimeText))] private double currentTime;
	/// <summary>
	/// Starts at 1 and LoadAsync keeps it at least 1, so Step's clamp and tick's end test always
	/// have a positive range.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(TimeText))] private double duration = 1;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(PlayLabel))] private bool isPlaying;
	/// <summary>
	/// Replaced as a whole set by selectionChanged; an empty set means every player is shown.
	/// </summary>
	[ObservableProperty] private IReadOnlySet<int> hiddenEntities = new HashSet<int>();
	[ObservableProperty] private int? highlightedEntity;
	/// <summary>
	/// Set by setShown while it flips many players, so their callbacks don't rebuild the list once
	/// per player.
	/// </summary>
	private bool updatingSelection;

	/// <summary>Die aus den Startparametern gewählte Tempostufe.</summary>
	[ObservableProperty] private Choice<double> selectedSpeed =
		Speeds.FirstOrDefault(s => s.Value == StartSpeed) ?? Speeds.First(s => s.Value == 1);

	[ObservableProperty] private bool showDirections = StartOverlay.MapDirections;

	/// <summary>Die Ereignisse, gefiltert und nach Zeit sortiert (wie sie im Listenfeld unten stehen).</summary>
	public ObservableCollection<ReplayEventItem> Events { get; } = new();

	/// <summary>
	/// Shots are the only event category hidden by default.
	/// </summary>
	[ObservableProperty] private bool listShots;
	[ObservableProperty] private bool listDamage = true;
	[ObservableProperty] private bool listKills = true;
	[ObservableProperty] private bool listSpotting = true;
	/// <summary>
	/// When true, FilteredEvents and chat pings drop entries that involve only hidden players.
	/// </summary>
	[ObservableProperty] private bool onlySelectedPlayers = true;
	[ObservableProperty] private bool listChat = true;

	/// <summary>Wird geschrieben, wenn der Nutzer einen Listeneintrag anklickt (springt dorthin).</summary>
	[ObservableProperty] private ReplayEventItem? selectedEvent;

	/// <summary>Fahrzeug-ID → Fahrzeug, für die Namen im Ereignistext.</summary>
	private Dictionary<int, ReplayVehicle> vehiclesById = new();

	/// <summary>Die Seite des aufzeichnenden Spielers.</summary>
	private int ownTeam = 1;
	/// <summary>Alliierte und feindliche Spieler, zum Sichtbarkeitsfilter.</summary>
	public ObservableCollection<ReplayPlayerItem> AlliedPlayers { get; } = new();

	public ObservableCollection<ReplayPlayerItem> EnemyPlayers { get; } = new();
	/// <summary>
	/// Computed from TeamList; an unknown mode shows the last choice (Players), and null from the
	/// list control is ignored.
	/// </summary>
	public TeamListChoice? SelectedTeamList
	{
		get => TeamListChoices.FirstOrDefault(c => c.Mode == TeamList) ?? TeamListChoices[^1];
		set { if (value != null) TeamList = value.Mode; }
	}

	/// <summary>Spur-Länge am Panzer in Sekunden; unendlich heißt die ganze Strecke.</summary>
	[ObservableProperty] private Choice<double> selectedTrail = startTrail();

	[ObservableProperty] private ChatTimeline? chat;
	[ObservableProperty] private bool showChat = StartOverlay.Chat;
	[ObservableProperty] private bool showPings = StartOverlay.Pings;
	[ObservableProperty] private MapScenery? scenery;

	[ObservableProperty] private ReplayScopeData? scopeData;

	/// <summary>Nach so vielen geladenen Kollisionsmodellen geht ein Zwischenstand an das Zielfernrohr.</summary>
	private const int ScopeBatch = 6;

	/// <summary>Die Bilder der Schadensanzeige je Spielverzeichnis, einmal gelesen für alle Replays.</summary>
	private static readonly ConcurrentDictionary<string, DamagePanelArt> panelArtCache = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Values are compared with == against StartSpeed, which works because both come from these
	/// exact literals.
	/// </summary>
	public static IReadOnlyList<Choice<double>> Speeds { get; } = new[]
	{
		new Choice<double>(0.25, "0,25×"), new(0.5, "0,5×"), new(0.75, "0,75×"), new(1, "1×"), new(2, "2×"), new(4, "4×"), new(8, "8×"),
	};

	/// <summary>
	/// Infinity means the whole path; the settings store it as -1 (see OnSelectedTrailChanged and
	/// startTrail).
	/// </summary>
	public static IReadOnlyList<Choice<double>> Trails { get; } = new[]
	{
		new Choice<double>(0, Tr.L("Keine Spur")),
		new Choice<double>(10, Tr.L("Spur 10 s")),
		new Choice<double>(30, Tr.L("Spur 30 s")),
		new Choice<double>(double.PositiveInfinity, Tr.L("Ganze Strecke")),
	};

	/// <summary>
	/// Exposes the replay path given to the constructor.
	/// </summary>
	public string FilePath => path;
	public string? GameDirectory => gameDirectory;

	/// <summary>Bestellt in der 3D-Ansicht das nächste Bild; ohne sie läuft die Wiedergabe über einen Dispatcher-Takt.</summary>
	public Action<Action>? RequestFrame { get; set; }

	/// <summary>
	/// Does no loading; the caller must await LoadAsync, and a missing profile means
	/// GraphicsProfile.High.
	/// </summary>
	public ReplayViewModel(string path, string? gameDirectory, ReplayQueries? queries, GraphicsProfile? graphics = null)
	{
		this.path = path;
		this.gameDirectory = gameDirectory;
		this.queries = queries;
		Graphics = graphics ?? GraphicsProfile.High;
	}

	/// <summary>Das aktive Grafikprofil; die Stellregler richten sich danach aus.</summary>
	public GraphicsProfile Graphics { get; }

	/// <summary>Die im Bedienfeld gewählte Minimap-Größe; trägt sie in die Einstellungen über.</summary>
	public static Action<double>? MinimapSizeChosen { get; set; }

	/// <summary>Meldet geänderte Anzeigeeinstellungen, damit sie gespeichert werden.</summary>
	public static Action<ReplayOverlaySettings>? OverlayChosen { get; set; }

	/// <summary>Namen am Panzer auf der Minimap: nicht, solange Einzelheiten unten stehen.</summary>
	public bool MapTankNamesShown => MapTankNames && !ShowDetails;
	/// <summary>
	/// Like MapTankNamesShown, player names are hidden while the details are shown below.
	/// </summary>
	public bool MapPlayerNamesShown => MapPlayerNames && !ShowDetails;

	/// <summary>
	/// Applies a record change to the static start values first and then notifies, so later replays
	/// start with the new value even when no listener is set.
	/// </summary>
	private static void saveOverlay(Func<ReplayOverlaySettings, ReplayOverlaySettings> change)
	{
		StartOverlay = change(StartOverlay);
		OverlayChosen?.Invoke(StartOverlay);
	}

	/// <summary>
	/// SelectedTeamList is computed from TeamList, so it needs its own change notice before the
	/// value is saved.
	/// </summary>
	partial void OnTeamListChanged(TeamListMode value)
	{
		OnPropertyChanged(nameof(SelectedTeamList));
		saveOverlay(o => o with { TeamList = value });
	}

	partial void OnMarkerPlayerChanged(bool value) => saveOverlay(o => o with { MarkerPlayer = value });

	partial void OnMarkerTankChanged(bool value) => saveOverlay(o => o with { MarkerTank = value });

	partial void OnMarkerHealthChanged(bool value) => saveOverlay(o => o with { MarkerHealth = value });

	/// <summary>
	/// Only forwards change notices for the two computed name flags; ShowDetails itself is not
	/// saved.
	/// </summary>
	partial void OnShowDetailsChanged(bool value)
	{
		OnPropertyChanged(nameof(MapTankNamesShown));
		OnPropertyChanged(nameof(MapPlayerNamesShown));
	}

	partial void OnMapTankNamesChanged(bool value) => saveOverlay(o => o with { MapTankNames = value });

	partial void OnMapPlayerNamesChanged(bool value) => saveOverlay(o => o with { MapPlayerNames = value });

	partial void OnMapGridChanged(bool value) => saveOverlay(o => o with { MapGrid = value });

	partial void OnShowDirectionsChanged(bool value) => saveOverlay(o => o with { MapDirections = value });

	/// <summary>
	/// A null choice saves nothing; an infinite trail is stored as -1 so the settings only hold
	/// finite numbers.
	/// </summary>
	partial void OnSelectedTrailChanged(Choice<double> value)
	{
		if (value != null)
			saveOverlay(o => o with { MapTrailSeconds = double.IsPositiveInfinity(value.Value) ? -1 : value.Value });
	}

	partial void OnShowChatChanged(bool value) => saveOverlay(o => o with { Chat = value });

	/// <summary>
	/// Pings also control the chat entries in the event list, so the list is rebuilt after saving.
	/// </summary>
	partial void OnShowPingsChanged(bool value)
	{
		saveOverlay(o => o with { Pings = value });
		refreshEvents();
	}

	/// <summary>
	/// Starting minimap size; MinimapSizeChosen reports the user's choice.
	/// </summary>
	public static double StartMinimapSize { get; set; } = 220;

	/// <summary>Die zuletzt gewählten Anzeigeeinstellungen, Startwerte für die nächste Anzeige.</summary>
	public static ReplayOverlaySettings StartOverlay { get; set; } = new ReplayOverlaySettings();

	/// <summary>Die Zeichnung auf der Minimap.</summary>
	public MapSketch Sketch { get; } = new();

	/// <summary>
	/// Order matters: index 0 is the None tool that StopSketching and the default selection use.
	/// </summary>
	public static IReadOnlyList<SketchToolChoice> SketchTools { get; } = new[]
	{
		new SketchToolChoice(SketchTool.None, icon("M12,2 L15,5 M12,2 L9,5 M12,2 V22 M12,22 L15,19 M12,22 L9,19 M2,12 H22 M2,12 L5,9 M2,12 L5,15 M22,12 L19,9 M22,12 L19,15"), Tr.L("Karte: Ziehen verschiebt die gezoomte Karte, Maus über einem Fahrzeug zeigt Details")),
		new(SketchTool.Move, icon("M5,3 L19,11 L12,13 L9,20 Z"), Tr.L("Bewegen: Gezeichnetes anfassen und verschieben")),
		new(SketchTool.Pen, icon("M3,17 C6,7 9,7 11,13 C13,19 17,19 21,7"), Tr.L("Freihand")),
		new(SketchTool.Line, icon("M4,20 L20,4"), Tr.L("Gerade")),
		new(SketchTool.Eraser, icon("M3,15 L13,5 L20,12 L12,20 H7 Z M8,10 L15,17"), Tr.L("Radiergummi: entfernt, was er berührt")),
		new(SketchTool.Text, icon("M5,5 H19 M12,5 V20 M9,20 H15"), Tr.L("Text: klicken, schreiben, Enter")),
		new(SketchTool.Measure, icon("M3,16 L16,3 L21,8 L8,21 Z M7,12 L9,14 M10,9 L12,11 M13,6 L15,8"), Tr.L("Entfernung messen")),
	};

	/// <summary>
	/// One choice per palette entry, keeping its index and a brush made from its color.
	/// </summary>
	public static IReadOnlyList<SketchColorChoice> SketchColors { get; } = ReplayMapView.SketchPalette
		.Select((paint, i) => new SketchColorChoice(i, new ImmutableSolidColorBrush(paint.Color), paint.Tip)).ToArray();

	/// <summary>
	/// Parses SVG-style path data into an Avalonia geometry for the tool buttons.
	/// </summary>
	private static Geometry icon(string path) => Geometry.Parse(path);

	[RelayCommand]
	private void UndoSketch() => Sketch.Undo();

	[RelayCommand]
	private void ClearSketch() => Sketch.Clear();

	/// <summary>
	/// Returns to the None tool, ending any drawing mode.
	/// </summary>
	public void StopSketching() => SelectedSketchTool = SketchTools[0];

	/// <summary>
	/// A negative stored value means infinity, so -1 picks the whole path; a value with no match,
	/// such as 20, falls back to Trails[1] (10 s).
	/// </summary>
	private static Choice<double> startTrail()
	{
		var seconds = StartOverlay.MapTrailSeconds < 0 ? double.PositiveInfinity : StartOverlay.MapTrailSeconds;
		return Trails.FirstOrDefault(t => t.Value == seconds) ?? Trails[1];
	}
	/// <summary>
	/// One entry per team list mode; SelectedTeamList searches this list and uses the last entry
	/// when nothing matches.
	/// </summary>
	public static IReadOnlyList<TeamListChoice> TeamListChoices { get; } = new[]
	{
		new TeamListChoice(TeamListMode.Off, "✕", Tr.L("Teamlisten ausblenden")),
		new TeamListChoice(TeamListMode.Symbols, "▮", Tr.L("Nur Symbole")),
		new TeamListChoice(TeamListMode.Tanks, "▮▮", Tr.L("Panzer")),
		new TeamListChoice(TeamListMode.TanksHealth, "▮▮▮", Tr.L("Panzer und Lebenspunkte")),
		new TeamListChoice(TeamListMode.Players, "▮▮▮▮", Tr.L("Spieler, Panzer und Lebenspunkte")),
	};

	/// <summary>
	/// Clamped to the replay, so Step(-5) at 3 s gives 0 and Step(5) near the end stops at
	/// Duration.
	/// </summary>
	[RelayCommand]
	private void Step(double seconds) => CurrentTime = Math.Clamp(CurrentTime + seconds, 0, Duration);
	/// <summary>
	/// OnViewModeChanged looks up ViewMode here with First, which throws if a mode is missing from
	/// this list.
	/// </summary>
	public static IReadOnlyList<Choice<CameraViewMode>> CameraViews { get; } = new[]
	{
		new Choice<CameraViewMode>(CameraViewMode.Free, Tr.L("Ansicht: Frei")),
		new Choice<CameraViewMode>(CameraViewMode.Player, Tr.L("Ansicht: Wie der Spieler")),
		new Choice<CameraViewMode>(CameraViewMode.ThirdPerson, Tr.L("Ansicht: Third Person")),
	};

	/// <summary>Meldet die im Bedienfeld gewählte Ansicht, damit sie gespeichert wird.</summary>
	public static Action<CameraViewMode>? ViewChosen { get; set; }

	/// <summary>Die letzte im Bedienfeld gewählte Ansicht, Startwert für die nächste Anzeige.</summary>
	public static CameraViewMode StartView { get; set; } = CameraViewMode.Player;

	/// <summary>
	/// Starting speed; SpeedChosen reports the user's choice.
	/// </summary>
	public static double StartSpeed { get; set; } = 1;

	/// <summary>
	/// Sets ViewMode from the choice; only real user choices that differ from StartView are saved,
	/// and the echo from OnViewModeChanged is skipped via syncingView.
	/// </summary>
	partial void OnSelectedCameraViewChanged(Choice<CameraViewMode> value)
	{
		ViewMode = value.Value;
		if (!syncingView && value.Value != StartView)
		{
			StartView = value.Value;
			ViewChosen?.Invoke(value.Value);
		}
	}

	/// <summary>Hält die Auswahl im Bedienfeld gleich; die Spieleransicht folgt immer dem Aufzeichner.</summary>
	partial void OnViewModeChanged(CameraViewMode value)
	{
		// Keeps the control in step when ViewMode is set directly, without saving that as a user
		// choice.
		if (SelectedCameraView.Value != value)
		{
			syncingView = true;
			SelectedCameraView = CameraViews.First(c => c.Value == value);
			syncingView = false;
		}
		// Player always returns the camera to the recorder; ThirdPerson picks the recorder only
		// when nothing is followed yet; Free leaves FollowedEntity as it is.
		if (value == CameraViewMode.Player || (value != CameraViewMode.Free && FollowedEntity == null))
			FollowedEntity = Movement?.Vehicles.FirstOrDefault(v => v.IsRecorder)?.EntityId;
	}

	/// <summary>
	/// Saves and reports only a real change, so picking the current speed again reports nothing.
	/// </summary>
	partial void OnSelectedSpeedChanged(Choice<double> value)
	{
		if (value != null && value.Value != StartSpeed)
		{
			StartSpeed = value.Value;
			SpeedChosen?.Invoke(value.Value);
		}
	}

	/// <summary>
	/// Inverse of Is3D for bindings; is3D sends its change notice too.
	/// </summary>
	public bool Is2D
	{
		get => !Is3D;
		set => Is3D = !value;
	}

	public string Status3DText => GpuProblem ?? Status3D;
	/// <summary>
	/// True only in 3D and when there is a GPU problem or a 3D status to show.
	/// </summary>
	public bool HasStatus3D => Is3D && Status3DText.Length > 0;

	/// <summary>Die 3D-Daten werden erst beim ersten Umschalten geladen.</summary>
	partial void OnIs3DChanged(bool value)
	{
		// The first switch to 3D starts the background load; errors go to ErrorReporter instead of
		// being awaited.
		if (value && !started3D)
		{
			started3D = true;
			ErrorReporter.Forget(load3DAsync(), Tr.L("3D-Replay laden"));
		}
		// Restarting picks the right clock for the new mode, timer in 2D and frame requests in 3D,
		// and startClock's counter ends the old loop.
		if (IsPlaying) startClock();
	}

	/// <summary>
	/// Waits for the 2D data, refuses 3D when game files are missing or the terrain no longer fits,
	/// then publishes terrain, scenery, tank models, hit models, names, panel art and objects as
	/// they arrive.
	/// </summary>
	private async Task load3DAsync()
	{
		// Default status text once loading has finished; notes about missing parts are appended
		// after it.
		string controlsHint = Tr.L("Ziehen: drehen · Rechts/WASD: bewegen · Rad: zoomen · Klick: folgen · Esc: frei · Leertaste: abspielen · Komma/Punkt: ±5 s · +/−: Minimap");
		try
		{
			// Das 2D-Laden läuft und liefert die Bewegungsdaten mit.
			while (Movement == null && IsLoadingOrPending) await Task.Delay(50, loading3D.Token);
			// The loop above polls every 50 ms until Movement is set or Status has left the
			// loading text; a failed 2D load leaves Movement null.
			var loaded = Movement;
			if (loaded == null || gameDirectory == null)
				{ Status3D = gameDirectory == null ? Tr.L("Für die 3D-Ansicht wird die WoT-Installation gebraucht.") : Tr.L("Dieses Replay enthält keine Bewegungsdaten."); return; }
			// Scenery starts right after this and loads while the terrain is read.
			Status3D = Tr.L("Lade Gelände…");
			// Boden und Umgebung laden neben dem Gelände.
			var sceneryTask = loadSceneryAsync(gameDirectory, loaded.MapName);
			// Only fine samples of tracks that belong to a vehicle, the same filter load uses.
			var positions = loaded.Tracks.Where(t => t.Vehicle != null).SelectMany(t => t.Samples)
				.Where(s => !s.Coarse).Select(s => s.Position).ToList();
			// Terrain and its median gap are computed on a worker; with no terrain the gap stays 0
			// and the null check below handles it.
			var (terrain, gap) = await Task.Run(() =>
			{
				var t = MapTerrainReader.Read(gameDirectory, loaded.MapName);
				return (t, t?.MedianGap(positions) ?? 0);
			}, loading3D.Token);
			// A map missing from the installed game leaves only the 2D view.
			if (terrain == null)
				{ Status3D = Tr.L("Diese Karte gibt es im installierten Spiel nicht mehr, deshalb geht hier nur die 2D-Ansicht."); return; }
			// Stehen die Fahrzeuge im Mittel zu weit neben dem Boden, passt das heutige Gelände nicht mehr.
			if (gap > MaxTerrainGap)
				{ Status3D = Tr.L("Die Karte wurde seit diesem Gefecht überarbeitet: Die Fahrzeuge stehen im Mittel {0:0} m neben dem heutigen Boden. Hier geht nur die 2D-Ansicht.", gap); return; }
			// Scenery is awaited before Terrain is set, so the terrain appears only after scenery
			// loading has finished or returned null.
			MapTexture = loadedMinimap;
			TankTags3D = loadedTankTags;
			Scenery = await sceneryTask;
			Terrain = terrain;
			// Gebäude und Bäume laden im Hintergrund, während die Panzer folgen.
			var objectsTask = Task.Run(() =>
			{
				try
				{
					// A null result stays null; otherwise the destruction timeline from this
					// replay file is attached.
					var result = MapObjectLoader.Load(gameDirectory, loaded.MapName, loaded.GameplayId, Graphics, loading3D.Token);
					return result == null ? null : DestructionTimeline.Attach(result, path);
				}
				catch (Exception ex) when (ex is not OperationCanceledException && ErrorLog.IsRecoverable(ex))
				{
					ErrorLog.Write("Kartenobjekte laden: " + loaded.MapName, ex);
					return null;
				}
			}, loading3D.Token);
			// Die Panzer des Gefechts und die, mit denen Spieler im Gefecht zurückkommen.
			var tags = loaded.Vehicles.Select(v => v.VehicleTag).Concat(loadedTankTags
				.Where(t => loaded.Spawns?.Values.Any(s => s.Any(x => x.TankId == t.Key)) == true).Select(t => t.Value))
				.Where(t => t.Length > 0).Distinct().ToList();
			// The tag list above joins every vehicle's tag with the tags of tank ids that appear
			// in any spawn entry, drops empty ones and duplicates; models is only changed on the
			// worker thread.
			var models = new Dictionary<string, ReplayTankModel>();
			// Ein Modell je Fahrzeug; Panzer, die sich nicht laden lassen, werden gezählt.
			var missing = await Task.Run(() =>
			{
				// Counts tags with no model; these show as blocks and are reported in the final
				// status.
				var skipped = 0;
				// One loader serves every step in this worker and is disposed when the lambda
				// returns.
				using var armorLoader = new VehicleArmorLoader(gameDirectory);
				foreach (var tag in tags)
				{
					// Lets Dispose end the loop between tanks.
					loading3D.Token.ThrowIfCancellationRequested();
					// Numbers the tank being loaded: after two loaded and one skipped out of ten,
					// this reads tank 4 of 10.
					var progress = Tr.L("Lade Panzer {0} von {1}…", models.Count + skipped + 1, tags.Count);
					// Set before the worker goes on, so no progress text lands after the final status.
					Dispatcher.UIThread.Invoke(() => Status3D = progress);
					try
					{
						// A tag the loader cannot resolve counts as missing instead of failing.
						var resolved = armorLoader.ResolveTag(tag);
						if (resolved == null) { skipped++; continue; }
						// Level of detail and texture size come from the active graphics profile.
						var visual = armorLoader.LoadVisual(resolved, Graphics.TankLod, null, false, null, Graphics.TankTextureSize);
						var mounting = armorLoader.GetMounting(resolved);
						var (crew, hasTurretDrive) = armorLoader.GetOwnParts(resolved);
						// Reload data may be null when the specs can't be read, and the last field
						// (hit model) is filled later only when the replay has impacts.
						models[tag] = new ReplayTankModel(visual, mounting, CombatTimeline.Muzzle(visual, ref mounting),
							readReload(armorLoader, resolved), CombatTimeline.BoxOf(visual), crew, hasTurretDrive, null);
						// Jeder geladene Panzer wird gleich gezeigt.
						var snapshot = new Dictionary<string, ReplayTankModel>(models);
						// Posts a copy so the UI thread never reads the dictionary while the
						// worker keeps adding to it.
						Dispatcher.UIThread.Post(() => Tanks3D = snapshot);
					}
					catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
					{
						ErrorLog.Write("Panzermodell für das 3D-Replay laden: " + tag, ex);
						// A failing tank is logged and counted, and the loop moves on to the next
						// tag.
						skipped++;
					}
				}

				// Die Sichtweite des eigenen Fahrzeugs für die Minimap.
				try
				{
					// View range comes only from the recorder's tag; on any failure OwnViewRange
					// stays 0.
					var own = loaded.Vehicles.FirstOrDefault(v => v.IsRecorder);
					if (own?.VehicleTag is { Length: > 0 } ownTag && armorLoader.ResolveTag(ownTag) is { } resolvedOwn)
					{
						var range = armorLoader.GetSpecs(resolvedOwn).ViewRange;
						Dispatcher.UIThread.Post(() => OwnViewRange = range);
					}
				}
				catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
				{
					ErrorLog.Write("Sichtweite für die Minimap lesen", ex);
				}

				// Gibt es Einschläge, bekommen alle geladenen Panzer ihr Kollisionsmodell
				// für die Trefferpunkte.
				var impacts = loaded.Impacts;
				// Hit models are only loaded when the replay has impacts to place.
				if (impacts is { Count: > 0 })
				{
					// Iterates over a copy of the keys because the loop writes models[tag].
					foreach (var tag in models.Keys.ToList())
					{
						loading3D.Token.ThrowIfCancellationRequested();
						try
						{
							// The tag already resolved for this model; the record copy adds the
							// hit model, and on error the model keeps none.
							models[tag] = models[tag] with { HitModel = new VehicleHitModel(armorLoader.Load(armorLoader.ResolveTag(tag))) };
						}
						catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
						{
							ErrorLog.Write("Kollisionsmodell für die Trefferpunkte laden: " + tag, ex);
						}
					}
					// One post after all hit models, instead of one per tank.
					var withHits = new Dictionary<string, ReplayTankModel>(models);
					Dispatcher.UIThread.Post(() => Tanks3D = withHits);
				}
				// Die Namen der eigenen Munition für die Zustandsspalte.
				try
				{
					// Passes the recorder's ammo item ids, or none when the replay lacks the
					// recorder's own vehicle data.
					var names = armorLoader.GetOwnVehicleNames(loaded.OwnVehicle?.Ammo.Select(a => a.Item) ?? Array.Empty<int>());
					Dispatcher.UIThread.Post(() => OwnNames = names);
				}
				catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
				{
					ErrorLog.Write("Namen für die Zustandsspalte lesen", ex);
				}
				// Die Bilder der Schadensanzeige, einmal je Spielverzeichnis.
				try
				{
					if (gameDirectory != null)
					{
						// Loaded once per game folder, case-insensitively, and shared by all
						// replays; GetOrAdd may still run the loader twice if two replays race.
						var art = panelArtCache.GetOrAdd(gameDirectory, DamagePanelArt.Load);
						Dispatcher.UIThread.Post(() => PanelArt = art);
					}
				}
				catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
				{
					ErrorLog.Write("Bilder der Schadensanzeige lesen", ex);
				}
				// The count becomes missing below and adds the block note to the status.
				return skipped;
			}, loading3D.Token);
			// Das Zielfernrohr lädt nebenher; das Replay wartet nicht darauf.
			ErrorReporter.Forget(loadScopeAsync(gameDirectory, loaded, tags), Tr.L("Zielfernrohr laden"));

			// The scope load has already started on its own and is not awaited.
			Status3D = Tr.L("Lade Gebäude und Bäume…");
			// Null here means the object load failed or found nothing; the note below reports it.
			Objects = await objectsTask;
			// Die Geländeflicken brauchen die Objekte der Karte.
			if (Objects is { TerrainZones.Count: > 0 } withZones)
				TerrainStates = await Task.Run(() => terrainStatesOf(gameDirectory, loaded, terrain, withZones), loading3D.Token);
			// The final status joins the controls hint and any notes with " · ".
			var controls = new List<string> { controlsHint };
			// Tanks without a model are counted but still shown, as blocks.
			if (missing > 0)
				controls.Add(Tr.L("{0} Panzer ohne Modell werden als Block gezeigt", missing));
			if (Objects == null)
				controls.Add(Tr.L("Gebäude und Bäume konnten nicht gelesen werden (Details in logs/fehler.log)"));
			// Replaces the last progress text; the Invoke in the tank loop makes sure no progress
			// text arrives after this.
			Status3D = string.Join(" · ", controls);
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
		{
			// Any other recoverable failure ends the 3D load with one status message; cancellation
			// ends it quietly.
			ErrorLog.Write("3D-Replay laden: " + path, ex);
			Status3D = Tr.L("Die Kartendaten konnten nicht gelesen werden (vermutlich geändertes Format nach einem WoT-Patch). Details in logs/fehler.log");
		}
	}

	/// <summary>
	/// Baut den Zeitstrahl der Geländeflicken. Im Modus <c>comp7</c> zählen die
	/// Gefechtsphasen mit, wenn Replay und installiertes Spiel zur selben Version gehören.
	/// </summary>
	private static TerrainTimeline? terrainStatesOf(string game, ReplayMovement movement, MapTerrain terrain, MapObjectSet objects)
	{
		// Errors give null, so the 3D view keeps working without terrain patches.
		try
		{
			// Keeps whole samples, not just positions, of the fine vehicle tracks for the
			// timeline.
			var positions = movement.Tracks.Where(t => t.Vehicle != null).SelectMany(t => t.Samples)
				.Where(s => !s.Coarse).ToList();
			// Battle phases count only in comp7 when both versions parse and belong to the same
			// release.
			var useBattlePhases = movement.GameplayId == "comp7"
				&& GameVersion.Parse(movement.ClientVersion) is { } clientVersion
				&& GameVersion.Installed(game) is { } installedVersion
				&& GameVersion.SameRelease(clientVersion, installedVersion);
			return TerrainTimeline.Build(terrain, objects.TerrainZones, objects.Entities, positions, useBattlePhases);
		}
		catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
		{
			ErrorLog.Write("Geländeflicken anwenden: " + movement.MapName, ex);
			return null;
		}
	}

	/// <summary>
	/// Returns null on error so the tank still gets its model without reload data.
	/// </summary>
	private static GunReloadSpec? readReload(VehicleArmorLoader loader, string tag)
	{
		try
		{
			return GunReloadSpec.From(loader.GetSpecs(tag));
		}
		catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
		{
			ErrorLog.Write("Fahrzeugwerte für das 3D-Replay lesen: " + tag, ex);
			return null;
		}
	}


	/// <summary>Noch nicht aufgebaut oder gerade beim Aufbau: das 3D-Laden kommt danach.</summary>
	private bool IsLoadingOrPending => Status == Tr.L("Lade Replay…");

	/// <summary>
	/// Reports the chosen speed so it can be saved.
	/// </summary>
	public static Action<double>? SpeedChosen { get; set; }

	/// <summary>
	/// Id 0 stands for the environment; an id not found among the replay's vehicles gives the
	/// unknown label.
	/// </summary>
	private string nameOf(int entity)
	{
		if (entity == 0) return Tr.L("Umgebung");
		return vehiclesById.TryGetValue(entity, out var v) ? v.Name : Tr.L("Unbekannt");
	}

	/// <summary>Die Teamfarbe am Spielernamen: eigenes Team, feindliches Team, und der
	/// Aufzeichner eigen.</summary>
	private IBrush brushOf(int entity)
	{
		// Unknown ids get plain text color; the recorder's own color takes priority over its team
		// color.
		if (!vehiclesById.TryGetValue(entity, out var v)) return AppColors.Text;
		if (v.IsRecorder) return AppColors.MarkerOwn;
		return v.Team == ownTeam ? AppColors.MarkerAlly : AppColors.MarkerEnemy;
	}

	/// <summary>Ob ein Ereignis einen angezeigten Spieler betrifft.</summary>
	private bool involvesShown(ReplayEvent e)
	{
		// With nobody hidden, every event passes; otherwise a known, shown source or target is
		// enough, e.g. a hidden shooter hitting a shown tank still passes.
		if (HiddenEntities.Count == 0) return true;
		// Die Umgebung (Id 0) zählt nicht als angezeigter Spieler.
		return (e.Source != 0 && !HiddenEntities.Contains(e.Source)) || (e.Target != 0 && !HiddenEntities.Contains(e.Target));
	}

	/// <summary>Die Ereignisse, gefiltert nach Kategorie und Spielerauswahl und nach Zeit sortiert.</summary>
	public IEnumerable<ReplayEvent> FilteredEvents() => (Movement?.EventList ?? Array.Empty<ReplayEvent>()).Where(e =>
	{
		// Shots, damage and kills/respawns have their own switches; every other kind, such as
		// spotted and lost, follows ListSpotting.
		bool wanted = e.Kind switch
		{
			ReplayEventKind.Shot => ListShots,
			ReplayEventKind.Damage => ListDamage,
			ReplayEventKind.Destroyed or ReplayEventKind.Respawned => ListKills,
			_ => ListSpotting,
		};
		// Player filtering applies only when OnlySelectedPlayers is on.
		return wanted && (!OnlySelectedPlayers || involvesShown(e));
	});

	/// <summary>
	/// Each list switch rebuilds the list at once.
	/// </summary>
	partial void OnListShotsChanged(bool value) => refreshEvents();

	partial void OnListDamageChanged(bool value) => refreshEvents();

	partial void OnListKillsChanged(bool value) => refreshEvents();

	partial void OnListSpottingChanged(bool value) => refreshEvents();

	partial void OnOnlySelectedPlayersChanged(bool value) => refreshEvents();

	partial void OnListChatChanged(bool value) => refreshEvents();

	/// <summary>
	/// Rebuilds the event list from the filtered events plus chat pings, sorted by time, and
	/// refreshes the timeline markers.
	/// </summary>
	private void refreshEvents()
	{
		// Cleared first and refilled in time order below, so the list never holds stale entries.
		Events.Clear();
		var all = new List<ReplayEventItem>();
		foreach (var e in FilteredEvents())
		{
			// Damage text ends with a cause suffix from Reason; unknown reason codes add nothing.
			var (icon, detail) = e.Kind switch
			{
				ReplayEventKind.Shot => ("•", Tr.L("{0} schießt", nameOf(e.Source))),
				ReplayEventKind.Damage => ("✸", Tr.L("{0} → {1}: {2} Schaden", nameOf(e.Source), nameOf(e.Target), e.Amount)
					+ e.Reason switch { 0 => "", 1 => Tr.L(" (Feuer)"), 2 => Tr.L(" (Rammen)"), 3 => " (Sturz/Kollision)", _ => "" }),
				ReplayEventKind.Destroyed => ("✕", Tr.L("{0} zerstört von {1}", nameOf(e.Target), nameOf(e.Source))),
				ReplayEventKind.Spotted => ("◉", Tr.L("{0} aufgedeckt", nameOf(e.Target))),
				ReplayEventKind.Respawned => ("↻", Tr.L("{0} kommt zurück mit {1}", nameOf(e.Target), TankInfo.GetValueOrDefault(e.Amount)?.VehicleName ?? Tr.L("anderem Panzer"))),
				_ => ("○", Tr.L("{0} aus der Sicht", nameOf(e.Target))),
			};
			// Spotting, losing and respawning are colored by the target; shots, damage and kills
			// by the source, so a kill shows the killer's color.
			var involved = e.Kind is ReplayEventKind.Spotted or ReplayEventKind.Lost or ReplayEventKind.Respawned ? e.Target : e.Source;
			// Each item carries its time both as a number for sorting and as m:ss text.
			all.Add(new ReplayEventItem(e, e.Time, clock(e.Time), icon, detail, brushOf(involved)));
		}
		// Pings show only when both chat and pings are on; lines without a vehicle always pass the
		// player filter.
		if (ListChat && ShowPings)
		foreach (var line in Chat?.Lines.Where(l => l.FromCommand && (!OnlySelectedPlayers || l.Vehicle is not { } id || !HiddenEntities.Contains(id))) ?? [])
			all.Add(new ReplayEventItem(null, line.Time, clock(line.Time), "⚑", $"{line.Sender}: {line.Text}", line.Own ? AppColors.MarkerOwn : AppColors.MarkerAlly));
		// OrderBy is stable, so entries with the same time keep their order: events first, then
		// pings.
		foreach (var i in all.OrderBy(i => i.Time)) Events.Add(i);
		// Markers depend on vehiclesById, so they are refreshed with every rebuild.
		OnPropertyChanged(nameof(EventMarkers));
	}

	/// <summary>Die Marken auf der Zeitleiste: Abschüsse und die Ereignisse des eigenen Fahrzeugs.</summary>
	public IReadOnlyList<ReplayEvent> EventMarkers =>
		(Movement?.EventList ?? Array.Empty<ReplayEvent>())
		.Where(e => e.Kind == ReplayEventKind.Destroyed
			|| (e.Kind == ReplayEventKind.Respawned && vehiclesById.TryGetValue(e.Target, out var v) && v.IsRecorder)
			|| (e.Kind == ReplayEventKind.Damage && vehiclesById.TryGetValue(e.Source, out var s) && s.IsRecorder)
			|| (e.Kind == ReplayEventKind.Damage && vehiclesById.TryGetValue(e.Target, out var w) && w.IsRecorder)).ToList();

	/// <summary>
	/// jump sets the clock one second before the event, so the +1.05 limit skips the event just
	/// jumped to: after jumping to 30 s the clock is 29 and the next event must be later than
	/// 30.05.
	/// </summary>
	[RelayCommand]
	private void NextEvent() => jump(FilteredEvents().FirstOrDefault(e => e.Time > CurrentTime + 1.05));
	/// <summary>
	/// The mirror of NextEvent: at 29 s the limit 29.95 leaves out the 30 s event and finds the one
	/// before it.
	/// </summary>
	[RelayCommand]
	private void PreviousEvent() => jump(FilteredEvents().LastOrDefault(e => e.Time < CurrentTime + 0.95));

	/// <summary>Zum Ereignis springen und den Listeneintrag markieren.</summary>
	private void jump(ReplayEvent? target)
	{
		// No event in that direction means nothing happens.
		if (target == null) return;
		// Eine Sekunde davor, damit der Flug oder die Vorgeschichte zu sehen ist.
		CurrentTime = Math.Max(0, target.Time - 1);
		// The item is found because Events is built from the same filter; OnSelectedEventChanged
		// then sees the time already matches and does not move it.
		SelectedEvent = Events.FirstOrDefault(i => i.Event == target);
	}

	/// <summary>
	/// A click moves the clock to one second before the entry; within 0.05 s of that it is left
	/// alone, which stops jump from moving it twice.
	/// </summary>
	partial void OnSelectedEventChanged(ReplayEventItem? value)
	{
		// Never earlier than 0, so an event in the first second starts at 0.
		if (value != null && Math.Abs(CurrentTime - (value.Time - 1)) > 0.05)
			CurrentTime = Math.Max(0, value.Time - 1);
	}

	/// <summary>
	/// Each time change updates the tanks shown in the team lists.
	/// </summary>
	partial void OnCurrentTimeChanged(double value) => showCurrentTanks();

	/// <summary>
	/// HasNotice is computed, so it needs its own change notice.
	/// </summary>
	partial void OnNoticeChanged(string value) => OnPropertyChanged(nameof(HasNotice));

	/// <summary>
	/// Shows position and length, e.g. "1:05 / 7:30".
	/// </summary>
	public string TimeText => clock(CurrentTime) + " / " + clock(Duration);
	public string PlayLabel => IsPlaying ? Tr.L("⏸ Pause") : Tr.L("▶ Abspielen");
	public bool HasNotice => Notice.Length > 0;

	/// <summary>
	/// Cuts off fractions: 125.7 s gives 125, so 2 minutes and 5 seconds, "2:05".
	/// </summary>
	private static string clock(double seconds) => $"{(int)seconds / 60}:{(int)seconds % 60:00}";

	/// <summary>Die Datei lesen; das dauert, deshalb in einem Hintergrund-Thread.</summary>
	public async Task LoadAsync()
	{
		// Everything after the worker step runs on the caller's thread; file errors give a short
		// message, other recoverable errors are logged with a longer one.
		try
		{
			// The chat is built on the worker too, from the movement, view and vehicle info load
			// returns.
			var ((movement, view, minimap, info, tankNames, notice), chat) = await Task.Run(() => { var loaded = load(); return (loaded, buildChat(loaded.Item1, loaded.Item2, loaded.Item4)); });
			// Order matters: TankInfo, the chat and the lookup tables must be set before
			// buildPlayers, refreshEvents and showCurrentTanks below read them.
			TankInfo = tankNames;
			VehicleInfo = info;
			Map = view;
			Minimap = minimap;
			MinimapLayers = loadedLayers;
			MapEvents = loadedEvents;
			Notice = notice;
			Chat = chat;
			Movement = movement;
			// Names and team colors in the event list come from this lookup.
			vehiclesById = movement.Vehicles.ToDictionary(v => v.EntityId);
			// The recorder's team is the reference for ally and enemy colors; with no recorder
			// team 1 is assumed.
			ownTeam = movement.Vehicles.FirstOrDefault(v => v.IsRecorder)?.Team ?? 1;
			buildPlayers(movement, info);
			refreshEvents();
			showCurrentTanks();
			// Kept at least 1 s, so an empty replay still has a valid slider range.
			Duration = Math.Max(1, movement.Duration);
			// Setting the clock also refreshes the tanks shown in the team lists.
			CurrentTime = 0;
			// Playback is possible only with at least one track.
			IsReady = movement.Tracks.Count > 0;
			// Counts only tracks with a vehicle, shots and seen kills for the summary.
			Status = IsReady
				? Tr.L("{0} Fahrzeuge · {1} Spielzeit · ", movement.Tracks.Count(t => t.Vehicle != null), clock(movement.Duration))
					+ Tr.L("{0} Schüsse, ", movement.EventList.Count(e => e.Kind == ReplayEventKind.Shot))
					+ Tr.L("{0} Abschüsse gesehen", movement.EventList.Count(e => e.Kind == ReplayEventKind.Destroyed))
				: Tr.L("Dieses Replay enthält keine Bewegungsdaten.");
		}
		catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
		{
			// Read and access errors give a short message and are not logged.
			Status = Tr.L("Replay konnte nicht gelesen werden: {0}", ErrorLog.Describe(ex));
		}
		catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
		{
			// Other recoverable failures usually mean an unknown format, so they are logged with
			// the path.
			ErrorLog.Write("2D-Replay laden: " + path, ex);
			Status = Tr.L("Replay konnte nicht abgespielt werden – die Datei ist beschädigt oder stammt aus einer Spielversion, ")
				+ Tr.L("deren Format dieses Programm nicht kennt ({0}). Details in logs/fehler.log", ErrorLog.Describe(ex));
		}
	}

	/// <summary>
	/// Returns null when the replay has no messages and no commands, or when building fails, so
	/// chat never blocks opening a replay.
	/// </summary>
	private ChatTimeline? buildChat(ReplayMovement movement, MapView? view, IReadOnlyDictionary<string, ReplayVehicleInfo> info)
	{
		// The pattern below is also true for a null log.
		var log = movement.Chat;
		if (log is not { Messages.Count: > 0 } and not { Commands.Count: > 0 }) return null;
		try
		{
			// Message texts come from the game folder, which may be null here.
			var texts = ChatTexts.Load(gameDirectory);
			// Labels like "Name[CLAN] (Short)": the clan only when present, the short tank name
			// preferred over the full name.
			var labels = movement.Vehicles.ToDictionary(v => v.EntityId, v =>
			{
				var tank = info.GetValueOrDefault(v.VehicleTag)?.ShortName ?? info.GetValueOrDefault(v.VehicleTag)?.VehicleName;
				return v.Name + (v.Clan is { Length: > 0 } clan ? $"[{clan}]" : "") + (tank is not null ? $" ({tank})" : "");
			});
			// Time the battle period starts, or null when the replay has no periods or no battle
			// period.
			var change = movement.Periods?.Where(p => p.Period == ArenaPeriod.Battle).Select(p => (float?)p.Time).FirstOrDefault();
			// The chat gets a lookup from vehicle id to label; unknown ids give null.
			return new ChatTimeline(log, movement, view, texts, id => labels.GetValueOrDefault(id), change);
		}
		catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
		{
			// Eine schon geöffnete Wiedergabe soll sich nicht durch einen Chat aufhängen,
			// der sich wegen einer neuen Meldungsart nicht aufbauen lässt.
			ErrorLog.Write("Chat im Replay aufbereiten: " + path, ex);
			return null;
		}
	}

	/// <summary>
	/// Zeigt in den Teamlisten den Panzer, den jeder Spieler zum aktuellen Zeitpunkt fährt.
	/// </summary>
	private void showCurrentTanks()
	{
		// Needs spawns and the tank id table; without them the lists keep each player's starting
		// tank.
		if (Movement?.Spawns is not { Count: > 0 } || TankInfo.Count == 0) return;
		// Updates only players whose tank at this time differs from the one shown, so most calls
		// change nothing.
		foreach (var player in AlliedPlayers.Concat(EnemyPlayers))
			if (Movement.TankAt(player.EntityId, (float)CurrentTime) is { } tankId
				&& TankInfo.GetValueOrDefault(tankId) is { } tank && tank.VehicleName != player.VehicleName)
				player.ShowTank(tank);
	}

	/// <summary>
	/// Runs on a worker thread: reads movement, map view, minimap and layers, version notes and
	/// vehicle names; it also fills loadedMinimap, loadedLayers, loadedEvents and loadedTankTags
	/// for later use.
	/// </summary>
	private (ReplayMovement movement, MapView? view, Bitmap? minimap, IReadOnlyDictionary<string, ReplayVehicleInfo> vehicles,
		IReadOnlyDictionary<int, ReplayVehicleInfo>, string notice) load()
	{
		// Without queries the tank id lookup is empty, so tank ids translate to no tag.
		var byTankId = queries?.GetVehiclesByTankId() ?? new Dictionary<int, VehicleInfo>();
		// The stream stays open for the whole method because loadMapEvents reads prefab entities
		// from it too.
		using var stream = ReplayStream.Read(path);
		// Bewegungen und Ereignisse; die Panzer-Ids übersetzt die Datenbank in Tags.
		var movement = ReplayMovementReader.Read(stream,
			tank => byTankId.GetValueOrDefault(tank)?.Tag,
			ReplayParts.All | ReplayParts.ShotResults);
		// Only fine samples of vehicle tracks; they test the map fit here and build the fallback
		// view.
		var positions = movement.Tracks.Where(t => t.Vehicle != null).SelectMany(t => t.Samples)
			.Where(s => !s.Coarse).Select(s => s.Position).ToList();

		// When no map view is built, the fallback from positions below takes over.
		MapView? view = null;
		Bitmap? minimap = null;
		var notice = "";
		// Without a game folder there is no map data, only a notice.
		if (gameDirectory != null)
		{
			try
			{
				// Disposed at the end of this block, after minimap and layers are read.
				using var loader = new MapLoader(gameDirectory);
				var map = loader.Load(movement.MapName);
				if (map != null)
				{
					// The view is dropped when OutsideShare(positions, 0.01f) is above 0.02; the
					// paths are then shown on a view built from the positions alone.
					view = map.View(movement.GameplayId);
					// Liegen zu viele Fahrwege außerhalb, wurde die Karte seitdem umgebaut.
					if (view.OutsideShare(positions, 0.01f) > 0.02)
					{
						notice = Tr.L("Die Karte wurde seit diesem Gefecht überarbeitet – die heutige Minimap passt nicht, ")
							+ Tr.L("deshalb werden die Fahrwege ohne Kartenbild gezeigt.");
						view = null;
					}
					else
					{
						// The minimap is only loaded when the map fits; the texture is also kept
						// for the 3D view.
						var texture = loader.LoadMinimap(map, movement.GameplayId);
						// A missing texture leaves the view without a picture, while layers and
						// events are still read.
						if (texture != null) { minimap = ToBitmap(texture); loadedMinimap = texture; }
					}
					// Die Marker-Layer passen nur zur allgemeinen Minimap, nicht zu einem
					// eigenen Bild des Spielmodus.
					var layerImages = minimap != null && map.Gameplay(movement.GameplayId)?.MinimapPath == null
						? map.MinimapLayers : null;
					(loadedLayers, loadedEvents) = loadMapEvents(loader, map, layerImages, stream);
				}
				else
				{
					// A map missing from the game also leaves the paths without a map picture.
					notice = Tr.L("Diese Karte gibt es im installierten Spiel nicht mehr – die Fahrwege werden ohne Kartenbild gezeigt.");
				}
			}
			catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
			{
				// On a read error everything about the map is dropped and the fallback view is
				// used.
				ErrorLog.Write("Kartendaten lesen: " + movement.MapName, ex);
				view = null;
				minimap = null;
				notice = Tr.L("Die Kartendaten konnten nicht gelesen werden (vermutlich geändertes Format nach einem WoT-Patch) – ")
					+ Tr.L("die Fahrwege werden ohne Kartenbild gezeigt.");
			}
		}
		else
		{
			// Without a game folder there is no minimap, so only a notice is set.
			notice = Tr.L("Ohne WoT-Installation keine Minimap – die Fahrwege werden ohne Kartenbild gezeigt.");
		}
		// Every path ends with a view; this one is built from the recorded positions.
		view ??= MapView.FromPositions(movement.MapName, movement.GameplayId, positions);

		// Stammt das Replay aus einer anderen Spielversion, können Karte und Fahrzeuge abweichen.
		var replayVersion = GameVersion.Parse(movement.ClientVersion);
		// With no game folder the installed version is null, and SameRelease decides what that
		// means.
		var installedVersion = gameDirectory is null ? null : GameVersion.Installed(gameDirectory);
		// A version note is added to any map notice, separated by a space.
		if (!GameVersion.SameRelease(replayVersion, installedVersion))
		{
			var versionNote = Tr.L(
				"Dieses Replay stammt aus Version {0}, installiert ist {1}. Auch das Spiel warnt bei solchen Replays vor Fehlern; Fahrwege, Wracks und Anzeigen können hier abweichen.",
				replayVersion, installedVersion);
			notice = notice.Length == 0 ? versionNote : notice + " " + versionNote;
		}

		// Tags are compared case-insensitively, the same as the database lookup.
		var vehicleInfo = new Dictionary<string, ReplayVehicleInfo>(StringComparer.OrdinalIgnoreCase);
		// Without queries the info stays empty and the UI gets no names from the database.
		if (queries is not null)
		{
			// Die Namen aus der Datenbank, sonst aus dem Tag.
			var armor = queries.GetArmorVehicles().ToDictionary(v => v.Tag, StringComparer.OrdinalIgnoreCase);
			// One entry per distinct tag; a tag not found as it is is tried again as its base tag,
			// and without a match the name is made from the tag.
			foreach (var tag in movement.Vehicles.Select(v => v.VehicleTag).Distinct())
			{
				var armorInfo = armor.GetValueOrDefault(tag) ?? armor.GetValueOrDefault(VehicleNames.BaseTag(tag));
				// An empty short name counts as none.
				vehicleInfo[tag] = new ReplayVehicleInfo(
					armorInfo?.Name ?? VehicleNames.Pretty(tag),
					armorInfo?.VehicleClass,
					armorInfo?.Tier,
					armorInfo?.ShortName is { Length: > 0 } shortName ? shortName : null);
			}
		}

		// Wechseln Spieler im Gefecht den Panzer, braucht es alle Panzer nach ihrer Id.
		var tankInfo = new Dictionary<int, ReplayVehicleInfo>();
		// The full id tables are built only when the replay has spawns, because only tank changes
		// need tanks outside the starting lineup.
		if (queries is not null && movement.Spawns is { Count: > 0 })
		{
			// Every tank in the database, keyed by tank id, for the names in the team lists and
			// respawn events.
			tankInfo = byTankId.ToDictionary(v => v.Key,
				v => new ReplayVehicleInfo(v.Value.Name, v.Value.VehicleClass, v.Value.Tier,
					v.Value.ShortName is { Length: > 0 } shortName ? shortName : null));
			// Dazu die Tags, für die Modelle der 3D-Ansicht.
			loadedTankTags = byTankId.ToDictionary(v => v.Key, v => v.Value.Tag);
		}

		// The last entry is the tank id table; loadedTankTags is returned through the field.
		return (movement, view, minimap, vehicleInfo, tankInfo, notice);
	}

	/// <summary>
	/// Liest die Marker-Layer der Minimap mit ihrem Zeitstrahl und die Kartenereignisse.
	/// Geht etwas schief, bleibt die Minimap einfach ohne Marker, und das Replay öffnet
	/// trotzdem.
	/// </summary>
	private (IReadOnlyList<MinimapOverlay> layers, IReadOnlyList<MapEventMark> events) loadMapEvents(
		MapLoader loader, MapDefinition definition, IReadOnlyDictionary<string, string>? layerPaths, ReplayStream stream)
	{
		// Errors give empty layers and events, so the replay still opens.
		try
		{
			// The last argument tells the reader whether layer images are wanted; the non-null
			// assertion relies on load calling this only with a game folder.
			var (folders, spans) = MinimapLayerReader.ReadMap(gameDirectory!, definition.Name, layerPaths is { Count: > 0 });
			// No layer folders means neither layers nor events.
			if (folders.Count == 0) return (Array.Empty<MinimapOverlay>(), Array.Empty<MapEventMark>());
			// Die Objekte im Replay liefern die Ereignisse und die Zeiten der Layer.
			var prefabs = PrefabEntityReader.Read(stream);
			var events = MinimapLayerReader.Events(prefabs, name => folders.GetValueOrDefault(name));
			// Without time spans only the events are used.
			if (spans.Count == 0) return (Array.Empty<MinimapOverlay>(), events);
			var shown = MinimapLayerReader.Timeline(spans, layerPaths, prefabs, name => folders.GetValueOrDefault(name));
			// Caches bitmaps by path case-insensitively, including failures stored as null, so
			// each image is loaded at most once.
			var cache = new Dictionary<string, Bitmap?>(StringComparer.OrdinalIgnoreCase);
			var result = new List<MinimapOverlay>();
			foreach (var entry in shown)
			{
				if (!cache.TryGetValue(entry.Path, out var bitmap))
					cache[entry.Path] = bitmap = loader.LoadMinimapLayer(definition, entry.Path) is { } texture ? ToBitmap(texture, true) : null;
				// Entries whose image could not be loaded are left out.
				if (bitmap != null) result.Add(new MinimapOverlay(entry, bitmap));
			}
			return (result, events);
		}
		catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
		{
			// Logged with the map name; the minimap then shows no markers.
			ErrorLog.Write("Karten-Events lesen: " + definition.Name, ex);
			return (Array.Empty<MinimapOverlay>(), Array.Empty<MapEventMark>());
		}
	}

	/// <summary>
	/// Eine Textur als Bitmap für die Darstellung. Der Alphakanal wird auf deckend
	/// gezwungen; Marker-Layer behalten ihre Maske (<paramref name="keepAlpha"/>).
	/// </summary>
	internal static Bitmap ToBitmap(TextureImage texture, bool keepAlpha = false)
	{
		// 96 DPI, BGRA, not premultiplied: the packed pixels are copied as they are.
		var bitmap = new WriteableBitmap(
			new Avalonia.PixelSize(texture.Width, texture.Height),
			new Avalonia.Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Unpremul);
		// OR-ing 0xFF000000 sets the top byte, which is alpha in a little-endian BGRA int:
		// 0x00336699 becomes 0xFF336699; for layers nothing is added.
		var opaque = keepAlpha ? 0u : 0xFF00_0000u;
		using Avalonia.Platform.ILockedFramebuffer frame = bitmap.Lock();
		// One row buffer is reused for the whole image.
		var row = new int[texture.Width];
		for (var y = 0; y < texture.Height; y++)
		{
			for (var x = 0; x < texture.Width; x++)
				row[x] = (int)(texture.Pixels[y * texture.Width + x] | opaque);
			// Copies row by row at the bitmap's RowBytes, which can be wider than Width × 4.
			System.Runtime.InteropServices.Marshal.Copy(row, 0, frame.Address + y * frame.RowBytes, texture.Width);
		}
		// The framebuffer lock ends when the method returns, before the caller uses the bitmap.
		return bitmap;
	}

	/// <summary>
	/// Rebuilds both team lists with the recorder first, then by name ignoring case, and resets the
	/// 3D camera target.
	/// </summary>
	private void buildPlayers(ReplayMovement loaded, IReadOnlyDictionary<string, ReplayVehicleInfo> info)
	{
		// Cleared first so a second load does not duplicate entries.
		AlliedPlayers.Clear();
		EnemyPlayers.Clear();
		// The same recorder team rule LoadAsync uses, found again from the loaded vehicles.
		var ownTeam = loaded.Vehicles.FirstOrDefault(v => v.IsRecorder)?.Team ?? 1;
		foreach (var car in loaded.Vehicles.OrderByDescending(v => v.IsRecorder).ThenBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase))
		{
			// Each item gets selectionChanged as its callback, so toggling a player refilters the
			// list.
			var item = new ReplayPlayerItem(car, info.GetValueOrDefault(car.VehicleTag), car.Team == ownTeam, selectionChanged);
			(car.Team == ownTeam ? AlliedPlayers : EnemyPlayers).Add(item);
		}
		// One call after all items exist sets HiddenEntities for the new lists.
		selectionChanged();
		// Die 3D-Kamera folgt anfangs dem aufzeichnenden Panzer.
		FollowedEntity = loaded.Vehicles.FirstOrDefault(v => v.IsRecorder)?.EntityId;
	}

	/// <summary>Die nicht angezeigten Spieler neu bestimmen und die Ereignisliste nachziehen.</summary>
	private void selectionChanged()
	{
		// Skipped during setShown's bulk update, which calls it once at the end.
		if (updatingSelection) return;
		// Rebuilt from the IsShown flags of both lists.
		HiddenEntities = AlliedPlayers.Concat(EnemyPlayers).Where(p => !p.IsShown).Select(p => p.EntityId).ToHashSet();
		// The list depends on the selection only when OnlySelectedPlayers is on.
		if (OnlySelectedPlayers) refreshEvents();
	}

	/// <summary>Alle Spieler auf einmal an- oder abschalten (Schalter setzen, dann ein Neuaufbau).</summary>
	private void setShown(Func<ReplayPlayerItem, bool> shown)
	{
		// Silences per-item callbacks so a bulk change rebuilds only once.
		updatingSelection = true;
		foreach (var p in AlliedPlayers.Concat(EnemyPlayers)) p.IsShown = shown(p);
		updatingSelection = false;
		selectionChanged();
	}

	/// <summary>Alle Fahrzeuge ohne Filter anzeigen.</summary>
	[RelayCommand] private void ShowAll() => setShown(_ => true);

	/// <summary>Nur den aufzeichnenden Spieler anzeigen.</summary>
	[RelayCommand] private void ShowNone() => setShown(p => p.IsRecorder);

	/// <summary>Alle eigenen Mitspieler anzeigen (der Aufzeichner immer).</summary>
	[RelayCommand] private void ShowAllies() => setShown(p => AlliedPlayers.Contains(p));

	/// <summary>Den Aufzeichner und alle feindlichen Spieler anzeigen.</summary>
	[RelayCommand] private void ShowEnemies() => setShown(p => p.IsRecorder || EnemyPlayers.Contains(p));

	/// <summary>Fokus auf ein einzelnes Fahrzeug (der Aufzeichner bleibt immer sichtbar).</summary>
	[RelayCommand] private void Focus(ReplayPlayerItem player) { if (player != null) setShown(p => p.IsRecorder || p.EntityId == player.EntityId); }

	/// <summary>
	/// Pauses when playing; otherwise starts from 0 when at the end (within 0.01 s), resets the
	/// tick time and starts the clock.
	/// </summary>
	[RelayCommand]
	private void TogglePlay()
	{
		if (IsPlaying) { stop(); return; }
		// Pressing play at the end starts over from the beginning.
		if (CurrentTime >= Duration - 0.01) CurrentTime = 0;
		// Without this the first tick would add the whole time spent paused.
		lastTick = DateTime.UtcNow;
		IsPlaying = true;
		startClock();
	}

	/// <summary>Startet die Laufzeit; unter 3D bestellt jeder Schritt das nächste Bild, im 2D läuft ein Dispatcher-Takt. Eine neue Schleife löst die vorige ab.</summary>
	private void startClock()
	{
		// Each start gets a new number; a running frame loop with an older number ends at its next
		// frame.
		var loop = ++frameLoop;
		// In 3D with a frame hook each frame orders the next; otherwise the 2D timer runs.
		if (Is3D && RequestFrame is { } request)
		{
			// Stops the 2D timer so two clocks never advance the time together.
			timer?.Stop();
			// Checks the loop number before and after tick, since tick can call stop and raise
			// frameLoop.
			void frame()
			{
				if (loop != frameLoop || !IsPlaying) return;
				tick();
				if (loop == frameLoop && IsPlaying) request(frame);
			}
			// Orders the first frame; later frames are ordered from inside frame.
			request(frame);
		}
		else
		{
			// A 33 ms render-priority timer, about 30 ticks a second, created once and reused.
			timer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Render,
				(_, _) => tick());
			timer.Start();
		}
	}

	/// <summary>
	/// Jumps back to the start without changing play or pause.
	/// </summary>
	[RelayCommand]
	private void Restart() => CurrentTime = 0;

	/// <summary>
	/// Moves the clock by real time × speed: 0.033 s at 2× adds 0.066 s; reaching the end stops
	/// playback at Duration.
	/// </summary>
	private void tick()
	{
		var now = DateTime.UtcNow;
		var delta = (now - lastTick).TotalSeconds;
		lastTick = now;
		var next = CurrentTime + delta * SelectedSpeed.Value;
		// Stops exactly at the end instead of passing it.
		if (next >= Duration)
		{
			CurrentTime = Duration;
			stop();
			return;
		}
		CurrentTime = next;
	}

	/// <summary>
	/// Stops both clocks: the timer directly, frame loops through the raised counter.
	/// </summary>
	private void stop()
	{
		timer?.Stop();
		// Eine noch ausstehende Bildbestellung erkennt am neuen Zähler, dass sie enden soll.
		frameLoop++;
		IsPlaying = false;
	}

	/// <summary>
	/// Stops playback and cancels every 3D load that uses the shared token.
	/// </summary>
	public void Dispose()
	{
		stop();
		loading3D.Cancel();
	}

	/// <summary>
	/// Runs on a worker with the shared token; recoverable errors give null, cancellation passes
	/// through.
	/// </summary>
	private Task<MapScenery?> loadSceneryAsync(string game, string mapName) =>
		Task.Run(() =>
		{
			try { return MapSceneryLoader.Load(game, mapName, Graphics, loading3D.Token); }
			catch (Exception ex) when (ex is not OperationCanceledException && ErrorLog.IsRecoverable(ex))
			{
				ErrorLog.Write("Boden und Umgebung laden: " + mapName, ex);
				return null;
			}
		}, loading3D.Token);

	/// <summary>
	/// Die Daten für das Zielfernrohr: die Granaten des eigenen Geschützes und die
	/// Kollisionsmodelle der Gegner (oder, wenn Spieler den Panzer wechseln, aller Panzer).
	/// Zwischenstände gehen gleich an die Ansicht.
	/// </summary>
	private async Task loadScopeAsync(string game, ReplayMovement loaded, IReadOnlyList<string> tags)
	{
		// Without a recorder there is no own gun, so no scope data.
		var own = loaded.Vehicles.FirstOrDefault(v => v.IsRecorder);
		if (own == null || loaded.View == null) return;
		try
		{
			await Task.Run(() =>
			{
				// A separate loader from load3DAsync, since this runs in parallel.
				using var armorLoader = new VehicleArmorLoader(game);
				// Stays null when the gun can't be read; scope data is then published once without
				// armor.
				OwnGunData? gun = null;
				try
				{
					// Needs the recorder's own vehicle data and a resolvable tag; the gun's ammo
					// comes from its item ids.
					if (loaded.OwnVehicle is { } ownLog && armorLoader.ResolveTag(own.VehicleTag) is { } ownTag)
						gun = OwnGunReader.Read(armorLoader, game, ownTag, ownLog.Ammo.Select(a => a.Item));
				}
				catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
				{
					ErrorLog.Write("Granaten für das Zielfernrohr lesen: " + own.VehicleTag, ex);
				}
				// Collision models by tag; only this worker writes to it.
				var armor = new Dictionary<string, ArmorCollision>();

				// Posts a copy, so the UI never sees the dictionary while loading goes on.
				void publish()
				{
					var snapshot = new ReplayScopeData(gun, new Dictionary<string, ArmorCollision>(armor));
					Dispatcher.UIThread.Post(() => ScopeData = snapshot);
				}
				// The first publish shows the gun at once, even before any armor is loaded.
				publish();
				// Without gun data no collision models are loaded.
				if (gun == null) return;
				// With spawns every tag from the 3D list is used, since anyone can change tanks;
				// otherwise only distinct, non-empty enemy tags.
				var enemyTags = loaded.Spawns is { Count: > 0 }
					? tags
					: loaded.Vehicles.Where(v => v.Team != own.Team).Select(v => v.VehicleTag)
						.Where(t => t.Length > 0).Distinct().ToList();
				// Models that fail are logged and skipped, so the scope still works for the
				// others.
				foreach (var tag in enemyTags)
				{
					// Lets Dispose end loading between models.
					loading3D.Token.ThrowIfCancellationRequested();
					try
					{
						// Tags that don't resolve are skipped without a log entry.
						if (armorLoader.ResolveTag(tag) is { } resolved)
						{
							armor[tag] = new ArmorCollision(armorLoader.Load(resolved));
							// Alle paar Modelle ein Zwischenstand.
							if (armor.Count % ScopeBatch == 0) publish();
						}
					}
					catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
					{
						ErrorLog.Write("Kollisionsmodell für das Zielfernrohr laden: " + tag, ex);
					}
				}
				// The final publish covers the last models, e.g. 14 models give posts after 6, 12
				// and here.
				publish();
			}, loading3D.Token);
		}
		catch (OperationCanceledException) { }
	}
}
