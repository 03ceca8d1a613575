/*
 * Drives the vehicle details view: showing a vehicle row starts one background read, under a lock,
 * of its armor model, visual options, module lists, specs, equipment offer and crew skills, and
 * the results are applied only if no newer request has started meanwhile. Changing a module,
 * equipment or skill recomputes the specs, and a turret, gun or chassis change also reloads the
 * armor model. The visible model is loaded separately with its own version counter. Turret yaw and
 * gun pitch are clamped to limits taken from the current specs, hull pitch is derived from both,
 * and distance-based penetration follows the selected ammunition. Disposing bumps both counters so
 * pending loads drop their results, and releases the loader on a worker thread.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WoTFileReader.Armor;
using WoTFileReader.Localization;

namespace WoTFileReader.App.ViewModels;

public partial class VehicleDetailsViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Created on demand by withLoader for the current game folder and replaced when the folder
    /// changes; only used while holding gate.
    /// </summary>
    private VehicleArmorLoader? loader;
    /// <summary>
    /// Folder the current loader was created for; compared with the requested folder to decide
    /// whether a new loader is needed.
    /// </summary>
    private string? loaderDirectory;
    /// <summary>
    /// Null means no installation is chosen; loads then stop early and Status explains this.
    /// </summary>
    private string? gameDirectory;
    /// <summary>
    /// Incremented when loadAsync or applyLoadoutAsync starts and by Dispose; a finished background
    /// task applies its result only if the value it took still matches, so only the latest request
    /// wins. The two methods share this counter, so a loadout change also discards a vehicle load
    /// still running.
    /// </summary>
    private int loadVersion;
    /// <summary>
    /// Same scheme for loadVisualAsync alone, so visible-model requests do not cancel spec or armor
    /// loads and vice versa.
    /// </summary>
    private int visualVersion;
    /// <summary>
    /// Serializes every use of loader, including its replacement and disposal.
    /// </summary>
    private readonly object gate = new();
    private bool disposed;
    /// <summary>
    /// Remembers that a turret, gun or chassis change asked for a model reload, so the reload stays
    /// pending if that run is superseded by an equipment or skill change. Cleared after a
    /// successful reload and when a new vehicle is shown.
    /// </summary>
    private bool modelStale;
    /// <summary>
    /// Set while setOptions rebuilds the LOD, style and texture lists, so their change handlers do
    /// not start one visible-model load per reassigned selection.
    /// </summary>
    private bool applyingOptions;
    /// <summary>
    /// Row last passed to loadAsync; loadout and visual loads read its tag.
    /// </summary>
    private ArmorVehicleRow? current;

    [ObservableProperty] private VehicleArmorModel? model;
    [ObservableProperty] private VehicleVisualModel? visualModel;
    [ObservableProperty] public partial string Title { get; set; } = Tr.L("Fahrzeugdetails");
    [ObservableProperty] public partial string Subtitle { get; set; } = "";
    [ObservableProperty] public partial string Status { get; set; }
    [ObservableProperty] public partial bool IsLoading { get; set; }

    private readonly ModuleSlot gunSlot;
    private readonly ModuleSlot turretSlot;
    private readonly ModuleSlot engineSlot;
    private readonly ModuleSlot chassisSlot;
    private readonly ModuleSlot radioSlot;
    /// <summary>
    /// Module lists of the current vehicle, kept so gunsOfTurret can pick the guns for a newly
    /// chosen turret; null when reading specs failed.
    /// </summary>
    private VehicleModules? modules;

    /// <summary>Ausrüstungsplätze in Anzeigereihenfolge.</summary>
    public IReadOnlyList<ModuleSlot> ModuleSlots { get; }

    public EquipmentViewModel Equipment { get; } = new();
    public CrewSkillsViewModel Skills { get; } = new();

    public VehicleDetailsViewModel()
    {
        // onModuleChanged compares the slot it receives against these fields to tell which kind of
        // module changed.
        gunSlot = new ModuleSlot(Tr.L("Kanone"), onModuleChanged);
        turretSlot = new ModuleSlot(Tr.L("Turm"), onModuleChanged);
        engineSlot = new ModuleSlot(Tr.L("Motor"), onModuleChanged);
        chassisSlot = new ModuleSlot(Tr.L("Fahrwerk"), onModuleChanged);
        radioSlot = new ModuleSlot(Tr.L("Funkgerät"), onModuleChanged);
        ModuleSlots = [gunSlot, turretSlot, engineSlot, chassisSlot, radioSlot];
        // Ausrüstung und Besatzung ändern nur die Werte, nicht das Modell.
        Equipment.Changed += () => ErrorReporter.Forget(applyLoadoutAsync(false), Tr.L("Ausstattung laden"));
        // Passing false still reloads the model if an earlier turret, gun or chassis request is
        // pending, because applyLoadoutAsync merges it with modelStale.
        Skills.Changed += () => ErrorReporter.Forget(applyLoadoutAsync(false), Tr.L("Ausstattung laden"));
        // These assignments run their change handlers: the view mode handler and updateDistance
        // find no vehicle yet, and the texture handler does nothing because the first view mode is
        // not Visual.
        SelectedViewMode = ViewModes[0];
        SelectedShell = Shells[0];
        SelectedTexture = TextureChoices[0];
    }

    [ObservableProperty] public partial VehicleSpecs? Specs { get; set; }
    [ObservableProperty] public partial IReadOnlyList<SpecGroup> SpecGroups { get; set; } = [];
    [ObservableProperty] public partial IReadOnlyList<Choice<ShellSpec>> AmmoChoices { get; set; } = [];
    [ObservableProperty] public partial Choice<ShellSpec>? SelectedAmmo { get; set; }
    [ObservableProperty] public partial bool ShowSpecs { get; set; }

    /// <summary>
    /// Specs without equipment and skills; updateSpecRows shows deltas only when this is a
    /// different object from Specs.
    /// </summary>
    private VehicleSpecs? baseSpecs;
    /// <summary>
    /// Specs with a single equipment item or a single skill applied, named after it, used for
    /// per-item contribution rows; empty when nothing is fitted or chosen.
    /// </summary>
    private IReadOnlyList<(string Name, VehicleSpecs Specs)> soloSpecs = [];

    /// <summary>
    /// Choosing ammunition copies its kind, penetration and caliber into the manual inputs so the
    /// penetration view follows the shell; a null selection leaves the inputs unchanged.
    /// Shells.First throws if the shell kind has no entry in Shells.
    /// </summary>
    partial void OnSelectedAmmoChanged(Choice<ShellSpec>? value)
    {
        if (value?.Value is { } shell)
        {
            SelectedShell = Shells.First(s => s.Value == shell.Kind);
            PenetrationInput = (decimal)shell.Penetration;
            CaliberInput = (decimal)shell.Caliber;
        }
        updateDistance();
        updateSpecRows();
    }

    [NotifyPropertyChangedFor(nameof(PoseText))]
    [ObservableProperty] public partial double TurretYaw { get; set; }

    /// <summary>
    /// An out-of-range value is written back clamped, which re-enters this handler with the limited
    /// value; only that pass re-clamps the gun pitch, whose range depends on yaw, and updates the
    /// hull pitch. With limits -30 to 30, setting 45 stores 30 and the nested call does the rest.
    /// </summary>
    partial void OnTurretYawChanged(double value)
    {
        var limited = limitYaw(value);
        if (limited != value)
        {
            TurretYaw = limited;
            return;
        }
        GunPitch = limitPitch(GunPitch);
        updateHullPitch();
    }

    [NotifyPropertyChangedFor(nameof(PoseText))]
    [ObservableProperty] public partial double GunPitch { get; set; }

    /// <summary>
    /// Same write-back scheme as the yaw handler: a clamped value re-enters here once, and hull
    /// pitch is derived only from an in-range pitch.
    /// </summary>
    partial void OnGunPitchChanged(double value)
    {
        var limited = limitPitch(value);
        if (limited != value)
        {
            GunPitch = limited;
            return;
        }
        updateHullPitch();
    }

    [NotifyPropertyChangedFor(nameof(PoseText))]
    [ObservableProperty] public partial double HullPitch { get; set; }
    [ObservableProperty] public partial double HullPitchCenterZ { get; set; }
    [ObservableProperty] public partial double YawMin { get; set; }
    [ObservableProperty] public partial double YawMax { get; set; }
    [ObservableProperty] public partial double PitchMin { get; set; }
    [ObservableProperty] public partial double PitchMax { get; set; }
    [ObservableProperty] public partial bool CanTraverse { get; set; }
    [ObservableProperty] public partial bool CanElevate { get; set; }
    [ObservableProperty] public partial string AimNote { get; set; } = "";

    /// <summary>
    /// Hull pitch is shown only above 0.05 degrees in magnitude. The formats print a sign on
    /// non-zero values and plain 0 otherwise, so yaw 12.4 shows as +12 and pitch -3.24 as -3.2.
    /// </summary>
    public string PoseText => Math.Abs(HullPitch) > 0.05
        ? Tr.L("Turm {0:+0;-0;0}° · Kanone {1:+0.#;-0.#;0}° · Wanne {2:+0.#;-0.#;0}°", TurretYaw, GunPitch, HullPitch)
        : Tr.L("Turm {0:+0;-0;0}° · Kanone {1:+0.#;-0.#;0}°", TurretYaw, GunPitch);

    /// <summary>
    /// Takes the Hull part of AimPose.Split for the current gun pitch and turret yaw; without specs
    /// the hull pitch is 0.
    /// </summary>
    private void updateHullPitch() =>
        HullPitch = Specs is { } specs ? AimPose.Split(specs, GunPitch, TurretYaw).Hull : 0;

    /// <summary>
    /// A span of 359 degrees or more counts as full traverse and wraps the angle into -180 up to
    /// 180: 190 becomes -170 and -190 becomes 170, and the added 360 keeps the C# remainder
    /// non-negative for negative input. Narrower spans are clamped, and a turretless vehicle with 0
    /// to 0 always gets 0.
    /// </summary>
    private double limitYaw(double value)
    {
        if (YawMax - YawMin >= 359)
            return ((value + 180) % 360 + 360) % 360 - 180;
        return Math.Clamp(value, YawMin, YawMax);
    }

    /// <summary>
    /// The allowed pitch depends on turret yaw, so AimPose.Range is evaluated on each call; without
    /// specs any value passes.
    /// </summary>
    private double limitPitch(double value)
    {
        if (Specs is not { } specs)
            return value;
        var (min, max) = AimPose.Range(specs, TurretYaw);
        return Math.Clamp(value, min, max);
    }

    /// <summary>
    /// Yaw is reset first so the pitch clamp then uses the range at yaw 0.
    /// </summary>
    [RelayCommand]
    private void ResetPose()
    {
        TurretYaw = 0;
        GunPitch = 0;
    }

    public static IReadOnlyList<Choice<ArmorViewMode>> ViewModes { get; } =
    [
        new(ArmorViewMode.Thickness, Tr.L("Panzerungsstärke")),
        new(ArmorViewMode.Penetration, Tr.L("Durchdringung")),
        new(ArmorViewMode.Visual, Tr.L("Sichtbares Modell"))
    ];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPenetrationMode), nameof(IsVisualMode))]
    public partial Choice<ArmorViewMode> SelectedViewMode { get; set; }

    /// <summary>
    /// The visible model is loaded on the first switch to Visual and kept while it exists; new
    /// vehicles and reloaded armor models clear it.
    /// </summary>
    partial void OnSelectedViewModeChanged(Choice<ArmorViewMode> value)
    {
        if (value.Value == ArmorViewMode.Visual && VisualModel is null)
            ErrorReporter.Forget(loadVisualAsync(), Tr.L("Sichtbares Modell laden"));
        updateStatus();
    }

    public bool IsPenetrationMode => SelectedViewMode.Value == ArmorViewMode.Penetration;
    public bool IsVisualMode => SelectedViewMode.Value == ArmorViewMode.Visual;

    public static IReadOnlyList<Choice<ShellKind>> Shells { get; } =
    [
        new(ShellKind.AP, Tr.L("Panzergranate (AP)")),
        new(ShellKind.APCR, Tr.L("Hartkern (APCR)")),
        new(ShellKind.HEAT, Tr.L("Hohlladung (HEAT)")),
        new(ShellKind.HE, Tr.L("Sprenggranate (HE)"))
    ];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Shell))] public partial Choice<ShellKind> SelectedShell { get; set; }

    partial void OnSelectedShellChanged(Choice<ShellKind> value) => updateDistance();

    public ShellKind Shell => SelectedShell.Value;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PenetrationValue))]
    public partial decimal? PenetrationInput { get; set; }

    /// <summary>
    /// Upper bound for the distance slider in meters, regardless of shell range.
    /// </summary>
    private const double SliderLimit = 1000;

    /// <summary>Die gewählte Munition, sofern sie zur eingestellten Granatenart passt.</summary>
    private ShellSpec? distanceShell =>
        SelectedAmmo?.Value is { } spec && spec.Kind == Shell ? spec : null;

    /// <summary>
    /// Uses the range of the selected ammo when it matches the chosen kind and has a positive
    /// range, otherwise 720, capped at SliderLimit: a 1500 m range gives 1000, no matching ammo
    /// gives 720.
    /// </summary>
    public double DistanceMax =>
        Math.Min(SliderLimit, distanceShell is { MaxDistance: > 0 } shell ? shell.MaxDistance : 720);

    /// <summary>
    /// Without matching ammo that has a positive penetration, the typed value is used unchanged.
    /// Otherwise the 500 m value is the typed value scaled by the shell's ratio, so an edited input
    /// keeps the shell's falloff: a shell with 200 mm, 180 mm at 500 m and an input of 220 passes
    /// 198.
    /// </summary>
    public double PenetrationValue
    {
        get
        {
            var basis = (double)(PenetrationInput ?? 0);
            if (distanceShell is not { Penetration: > 0 } shell)
                return basis;
            // A shell without a positive maximum distance gets no upper distance limit in the
            // falloff calculation.
            var top = shell.MaxDistance > 0 ? shell.MaxDistance : double.MaxValue;
            return Armor.Penetration.AtDistance(basis, basis * shell.Penetration500 / shell.Penetration, Distance, top);
        }
    }

    /// <summary>Die Durchschlagskraft beim eingestellten Abstand; jenseits der Reichweite
    /// der Granate nur der Hinweis darauf.</summary>
    public string DistanceText =>
        Distance.ToString("0", CultureInfo.CurrentCulture) is var meters &&
        distanceShell is { MaxDistance: > 0 } shell && Distance >= shell.MaxDistance
            ? Tr.L("{0} m: außer Reichweite", meters)
            : meters + " m: " + PenetrationValue.ToString("0", CultureInfo.CurrentCulture) + " mm";

    /// <summary>
    /// Changing the distance only refreshes the derived values; updateDistance pulls it back within
    /// DistanceMax.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PenetrationValue), nameof(DistanceText))]
    public partial double Distance { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CaliberValue))]
    public partial decimal? CaliberInput { get; set; }

    public double CaliberValue => (double)(CaliberInput ?? 0);

    /// <summary>
    /// The attribute on PenetrationInput already raises PenetrationValue; DistanceText depends on
    /// it too and is raised here.
    /// </summary>
    partial void OnPenetrationInputChanged(decimal? value) => OnPropertyChanged(nameof(DistanceText));

    /// <summary>
    /// DistanceMax is announced first so the slider has its new maximum before Distance is lowered
    /// to it. The last two notifications cover shell or ammo changes where Distance keeps its value
    /// and so raises nothing itself.
    /// </summary>
    private void updateDistance()
    {
        OnPropertyChanged(nameof(DistanceMax));
        Distance = Math.Min(Distance, DistanceMax);
        OnPropertyChanged(nameof(PenetrationValue));
        OnPropertyChanged(nameof(DistanceText));
    }

    [ObservableProperty] public partial IReadOnlyList<Choice<int>> LodChoices { get; set; } = [];
    [ObservableProperty] public partial Choice<int>? SelectedLod { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStyles))]
    public partial IReadOnlyList<Choice<string?>> StyleChoices { get; set; } = [];
    [ObservableProperty] public partial Choice<string?>? SelectedStyle { get; set; }
    [ObservableProperty] public partial bool HasHdTextures { get; set; }
    public static IReadOnlyList<Choice<bool>> TextureChoices { get; } =
    [
        new(false, Tr.L("SD-Texturen")),
        new(true, Tr.L("HD-Texturen"))
    ];
    [ObservableProperty] public partial Choice<bool> SelectedTexture { get; set; }

    /// <summary>
    /// Outside Visual mode nothing is loaded, and the next loadVisualAsync reads the choice; the
    /// style and texture handlers below follow the same rule.
    /// </summary>
    partial void OnSelectedLodChanged(Choice<int>? value)
    {
        if (!applyingOptions && IsVisualMode)
            ErrorReporter.Forget(loadVisualAsync(), Tr.L("Sichtbares Modell laden"));
    }

    partial void OnSelectedStyleChanged(Choice<string?>? value)
    {
        if (!applyingOptions && IsVisualMode)
            ErrorReporter.Forget(loadVisualAsync(), Tr.L("Sichtbares Modell laden"));
    }

    partial void OnSelectedTextureChanged(Choice<bool> value)
    {
        if (!applyingOptions && IsVisualMode)
            ErrorReporter.Forget(loadVisualAsync(), Tr.L("Sichtbares Modell laden"));
    }

    /// <summary>
    /// The list always starts with the Standard entry, so only more than one entry means the
    /// vehicle offers styles.
    /// </summary>
    public bool HasStyles => StyleChoices.Count > 1;

    /// <summary>
    /// Tag of the vehicle whose load was last started; Show skips rows with this tag, so
    /// reselecting the shown vehicle keeps its loadout.
    /// </summary>
    private string? loadedTag;

    /// <summary>
    /// Only stores the folder and updates the status; unlike SetGameDirectory it starts no reload.
    /// </summary>
    public void UseGameDirectory(string? game)
    {
        gameDirectory = game;
        if (game is null)
            Status = Tr.L("Ohne WoT-Installation keine Panzerungsmodelle. Wähle den Spielordner in den Einstellungen.");
    }

    /// <summary>
    /// Reloads the current vehicle even when the folder is unchanged; withLoader replaces the
    /// loader only if the folder differs.
    /// </summary>
    public void SetGameDirectory(string? game)
    {
        UseGameDirectory(game);
        if (current is not null)
            ErrorReporter.Forget(loadAsync(current), Tr.L("Panzermodell laden"));
    }

    public void Show(ArmorVehicleRow row)
    {
        if (row.Info.Tag != loadedTag)
            ErrorReporter.Forget(loadAsync(row), Tr.L("Panzermodell laden"));
    }

    /// <summary>Der Lader gehört zu einem Spielordner; wechselt der Ordner, wird er neu
    /// angelegt. Alle Zugriffe laufen unter einer Sperre.</summary>
    private T withLoader<T>(string game, Func<VehicleArmorLoader, T> action)
    {
        // The action runs inside the lock, so requests use the loader one after another, and the
        // loader is not disposed while an action runs. Throws ObjectDisposedException once the
        // view model is disposed.
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (loader is null || loaderDirectory != game)
            {
                // The previous loader is disposed before one for the new folder is created.
                loader?.Dispose();
                loader = new VehicleArmorLoader(game);
                loaderDirectory = game;
            }
            return action(loader);
        }
    }

    /// <summary>
    /// Clears everything tied to the previous vehicle synchronously, so old values do not stay next
    /// to the new title, then does all reads in one background call. After the await the version is
    /// checked, so a newer load or loadout change drops this result and leaves IsLoading to the
    /// newer request.
    /// </summary>
    private async Task loadAsync(ArmorVehicleRow row)
    {
        if (disposed)
            return;
        // Taken before the await; a later call to this method or to applyLoadoutAsync increments
        // it again and invalidates this run.
        var version = ++loadVersion;
        current = row;
        modelStale = false;
        Equipment.SetOptions(VehicleEquipmentOptions.Empty, new Dictionary<string, Bitmap>(), null);
        baseSpecs = null;
        soloSpecs = [];
        loadedTag = row.Info.Tag;
        Title = row.Name;
        Subtitle = row.Details;
        VisualModel = null;
        foreach (var slot in ModuleSlots)
            slot.Clear();
        // With null, applySpecs empties the ammo choices and spec rows and restores the default
        // pose limits.
        applySpecs(null);
        ResetPose();
        if (gameDirectory is null)
        {
            Model = null;
            Status = Tr.L("Ohne WoT-Installation keine Panzerungsmodelle. Wähle den Spielordner in den Einstellungen.");
            return;
        }
        IsLoading = true;
        Status = Tr.L("Lade Modell…");
        try
        {
            // Folder and tag are copied into locals so the background task does not read fields
            // that a later call may change.
            var game = gameDirectory;
            var tag = row.Info.Tag;
            // readSpecs, readEquipment and readSkills catch their own recoverable errors and
            // return empty results, so among these reads only Load and GetVisualOptions can make
            // the whole load fail. The null loadout asks for the vehicle's base configuration.
            var (model, options, modules, specs, equipment, (icons, fallback, skills)) = await Task.Run(() => withLoader(game, l =>
            {
                var (moduleSet, specSet) = readSpecs(l, tag, null);
                var (opts, equipmentIcons, fallbackName) = readEquipment(l, tag);
                return (l.Load(tag, null), l.GetVisualOptions(tag), moduleSet, specSet, opts, (equipmentIcons, fallbackName, readSkills(l, tag)));
            }));
            if (version != loadVersion)
                return;
            this.modules = modules;
            // Without module lists the slots stay cleared, and later loadouts consist of null
            // selections.
            if (modules is not null)
            {
                // The turret slot is filled before the gun slot because gunsOfTurret reads the
                // turret slot's selection.
                turretSlot.Set(modules.Turrets.Select(t => t.Module));
                gunSlot.Set(gunsOfTurret());
                engineSlot.Set(modules.Engines);
                chassisSlot.Set(modules.Chassis);
                radioSlot.Set(modules.Radios);
            }
            Equipment.SetOptions(equipment, icons, fallback);
            Skills.SetSkills(skills.Skills, skills.Roles, skills.Icons);
            baseSpecs = specs;
            // The first load uses no equipment or skills, so baseSpecs and Specs are the same
            // object and no deltas are shown.
            soloSpecs = [];
            applySpecs(specs);
            Model = model;
            // setOptions suppresses the LOD, style and texture handlers, so the visible model is
            // loaded at most once, below.
            setOptions(options);
            updateStatus();
            // loadVisualAsync catches its own recoverable errors, so they do not reach the catch
            // below.
            if (IsVisualMode)
                await loadVisualAsync();
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
        {
            // After Dispose no state is touched and nothing is logged.
            if (disposed)
                return;
            ErrorLog.Write("Panzermodell laden: " + current?.Info.Tag, ex);
            if (version == loadVersion)
            {
                Model = null;
                Status = Tr.L("Modell konnte nicht geladen werden: {0}", describeGameFileError(ex));
            }
        }
        finally
        {
            // Only the newest request clears IsLoading, so an older one finishing late does not
            // hide the indicator of a newer one still running.
            if (version == loadVersion)
                IsLoading = false;
        }
    }

    /// <summary>Fahrzeugwerte und Modulliste; bei Lesefehlern bleiben beide leer.</summary>
    internal static (VehicleModules? Modules, VehicleSpecs? Specs) readSpecs(VehicleArmorLoader loader, string tag, VehicleLoadout? loadout)
    {
        try
        {
            // Both reads share one try, so a failure in GetSpecs also discards modules that were
            // read successfully.
            return (loader.GetModules(tag), loader.GetSpecs(tag, loadout, null));
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
        {
            ErrorLog.Write("Fahrzeugwerte lesen: " + tag, ex);
            return (null, null);
        }
    }

    /// <summary>Ausrüstungsangebot mit Bildern und dem Namen des Fahrzeugs, von dem das
    /// Angebot übernommen wurde. Bei Lesefehlern bleibt die Auswahl leer.</summary>
    private static (VehicleEquipmentOptions Options, IReadOnlyDictionary<string, Bitmap> Icons, string? Fallback) readEquipment(
        VehicleArmorLoader loader, string tag)
    {
        try
        {
            var options = loader.GetEquipment(tag);
            var icons = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
            // Icons are read once per distinct name through the shared cache; icons that cannot be
            // read are left out of the dictionary.
            foreach (var icon in options.Items.Select(i => i.Icon).Distinct())
                if (equipmentIcon(loader, icon) is { } bitmap)
                    icons[icon] = bitmap;
            // FallbackFrom names the vehicle whose offer was taken over; its display name is
            // looked up here while the loader is locked.
            var fallback = options.FallbackFrom;
            return (options, icons, fallback is not null ? loader.GetVehicleName(fallback) : null);
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
        {
            ErrorLog.Write("Ausrüstung lesen: " + tag, ex);
            return (VehicleEquipmentOptions.Empty, new Dictionary<string, Bitmap>(), null);
        }
    }

    /// <summary>Werte mit Ausrüstung und Fertigkeiten, Grundwerte und die Werte jedes
    /// einzelnen Teils.</summary>
    private static (VehicleSpecs? Actual, VehicleSpecs? Base, List<(string Name, VehicleSpecs Specs)> Solo) readWithEquipment(
        VehicleArmorLoader loader, string tag, VehicleLoadout? loadout,
        IReadOnlyList<FittedEquipment> fitted, bool situational,
        IReadOnlyList<CrewSkill> skills, bool skillsSituational)
    {
        // The condition reads as basic is null or (nothing fitted and no skills). Without
        // equipment and skills the base specs serve as actual and base values, the same object, so
        // no deltas appear; if the base read failed, all three stay empty.
        var basic = readSpecs(loader, tag, loadout).Specs;
        if (basic is null || fitted.Count == 0 && skills.Count == 0)
            return (basic, basic, []);
        try
        {
            // Builds modifiers from the given items and skills while keeping the situational flags
            // of the whole loadout, so solo values are computed under the same conditions as the
            // full set.
            SpecModifiers modifiersOf(IReadOnlyList<FittedEquipment> f, IReadOnlyList<CrewSkill> s) =>
                SpecModifiers.Of(f, situational) with { Skills = s, SkillsSituational = skillsSituational };
            var actual = loader.GetSpecs(tag, loadout, modifiersOf(fitted, skills));
            // One GetSpecs call per fitted item and per chosen skill, plus one for the full set:
            // two items and three skills make six calls. A failure in any of them falls back to
            // base values without solo rows.
            var solo = fitted.Select(f => (f.Item.Name, loader.GetSpecs(tag, loadout, modifiersOf([f], [])))).Concat(
                skills.Select(s => (s.Name, loader.GetSpecs(tag, loadout, modifiersOf([], [s]))))).ToList();
            return (actual, basic, solo);
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
        {
            ErrorLog.Write("Fahrzeugwerte mit Ausrüstung: " + tag, ex);
            return (basic, basic, []);
        }
    }

    /// <summary>Die Kanonen, die zum gewählten Turm passen.</summary>
    private IEnumerable<ModuleOption> gunsOfTurret() =>
        modules?.Turrets.FirstOrDefault(t => t.Module.Key == turretSlot.Selected?.Value)?.Guns ?? [];

    /// <summary>
    /// Slots without a selection contribute null.
    /// </summary>
    private VehicleLoadout currentLoadout() => new(
        chassisSlot.Selected?.Value,
        turretSlot.Selected?.Value,
        gunSlot.Selected?.Value,
        engineSlot.Selected?.Value,
        radioSlot.Selected?.Value);

    /// <summary>
    /// A turret change first refills the gun slot with that turret's guns. Engine and radio changes
    /// only recompute values; turret, gun and chassis changes also reload the armor model.
    /// </summary>
    private void onModuleChanged(ModuleSlot slot)
    {
        if (ReferenceEquals(slot, turretSlot))
            gunSlot.Set(gunsOfTurret());
        ErrorReporter.Forget(applyLoadoutAsync(!ReferenceEquals(slot, engineSlot) && !ReferenceEquals(slot, radioSlot)),
            Tr.L("Ausstattung laden"));
    }

    /// <summary>Neu berechnet und angezeigt wird nur, was abschließend angekommen ist.</summary>
    private async Task applyLoadoutAsync(bool reloadModel)
    {
        // Does nothing before a vehicle was shown or without a game folder.
        if (disposed || current is not { } row || gameDirectory is null)
            return;
        // A reload request survives a superseding run: a turret change followed at once by an
        // equipment change still reloads the model in the second run, because the first run's
        // result is dropped.
        modelStale |= reloadModel; reloadModel = modelStale;
        var version = ++loadVersion;
        var tag = row.Info.Tag;
        var game = gameDirectory;
        var loadout = currentLoadout();
        // All selections are captured before the background task starts, so later edits do not mix
        // into this run.
        var fitted = Equipment.Fitted;
        var situational = Equipment.Situational;
        var skills = Skills.Chosen;
        var skillsSituational = Skills.Situational;
        IsLoading = true;
        try
        {
            // Values and, if requested, the armor model for the captured loadout are read in one
            // locked call.
            var (values, model) = await Task.Run(() => withLoader(game, l =>
                (readWithEquipment(l, tag, loadout, fitted, situational, skills, skillsSituational),
                    reloadModel ? l.Load(tag, loadout) : null)));
            if (version != loadVersion)
                return;
            var (actual, base_, solo) = values;
            baseSpecs = base_;
            soloSpecs = solo;
            // applySpecs re-clamps the pose to the new limits and keeps the selected ammo by key
            // where the new values still contain it.
            applySpecs(actual);
            if (reloadModel)
            {
                modelStale = false;
                // The visible model depends on the loadout, so it is cleared and loaded again when
                // Visual mode is active.
                VisualModel = null;
                Model = model;
                updateStatus();
                if (IsVisualMode)
                    await loadVisualAsync();
            }
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
        {
            if (disposed)
                return;
            ErrorLog.Write("Ausstattung laden: " + tag, ex);
            if (version == loadVersion)
                Status = Tr.L("Ausstattung konnte nicht geladen werden: {0}", describeGameFileError(ex));
        }
        finally
        {
            if (version == loadVersion)
                IsLoading = false;
        }
    }

    /// <summary>
    /// All limits are set from the new values before yaw and pitch are re-clamped, so the current
    /// pose is kept where possible and pulled into the new range otherwise.
    /// </summary>
    private void applySpecs(VehicleSpecs? values)
    {
        Specs = values;
        // When HullAimsYaw is set, yaw is fixed at 0 and the pitch range is taken at yaw 0; with a
        // turret AimPose.Extremes supplies the pitch limits, while limitPitch still applies the
        // yaw-dependent range.
        var turretless = values?.HullAimsYaw == true;
        // Missing turret limits default to a -180 to 180 circle, which limitYaw treats as free
        // wrapping.
        YawMin = turretless ? 0 : values?.TurretYawMin ?? -180;
        YawMax = turretless ? 0 : values?.TurretYawMax ?? 180;
        (PitchMin, PitchMax) = values is null ? (0, 0) :
            turretless ? AimPose.Range(values, 0) : AimPose.Extremes(values);
        HullPitchCenterZ = values?.HullPitchCenterZ ?? 0;
        CanTraverse = !turretless;
        // A pitch span narrower than 0.1 degrees counts as fixed elevation.
        CanElevate = PitchMax - PitchMin > 0.1;
        // Sums maximum elevation and depression; below 0.1 the gun does not move in its mount, and
        // the note then mentions the hydropneumatic suspension for height.
        var weaponsMove = values is not null && values.Elevation.Max + values.Depression.Max >= 0.1;
        AimNote = !turretless ? "" : !weaponsMove
            ? Tr.L("Kanone fest in der Wanne: Seitlich richtet die Wanne, Höhe über die Hydropneumatik.")
            : Tr.L("Kanone fest in der Wanne: Seitlich richtet die Wanne.");
        TurretYaw = limitYaw(TurretYaw);
        GunPitch = limitPitch(GunPitch);
        updateHullPitch();
        // The key is read before AmmoChoices is rebuilt so the same shell stays selected across
        // loadout changes; if it is gone the first shell is taken, or none.
        var key = SelectedAmmo?.Value.Key;
        AmmoChoices = values?.Shells.Select(s => new Choice<ShellSpec>(s, VehicleSpecRows.ShellLabel(s))).ToList() ?? [];
        // If this assignment raises no change, OnSelectedAmmoChanged does not run, and
        // updateSpecRows below still rebuilds the rows.
        SelectedAmmo = AmmoChoices.FirstOrDefault(c => c.Value.Key == key) ?? AmmoChoices.FirstOrDefault();
        updateSpecRows();
    }

    /// <summary>Die Werteansicht für die gewählte Granate; weichen die Werte von den
    /// Grundwerten ab, mit den Unterschieden und den Beiträgen der einzelnen Teile.</summary>
    private void updateSpecRows()
    {
        if (Specs is not { } values)
        {
            SpecGroups = [];
            return;
        }
        var shell = SelectedAmmo?.Value;
        var rows = VehicleSpecRows.Build(values, shell);
        // Deltas are shown only when base values exist and are a different object from the current
        // ones; each solo entry is built for the same shell so its rows line up with the main
        // rows.
        SpecGroups = baseSpecs is { } basic && !ReferenceEquals(basic, values)
            ? VehicleSpecRows.WithDeltas(rows, VehicleSpecRows.Build(basic, shell),
                soloSpecs.Select(s => (s.Name, VehicleSpecRows.Build(s.Specs, shell))).ToList())
            : rows;
    }

    /// <summary>
    /// The LOD is kept by value when the new list contains it, otherwise the first LOD is taken;
    /// the style is always reset to Standard, and HD textures are switched off when the vehicle has
    /// none.
    /// </summary>
    private void setOptions(VisualOptions options)
    {
        applyingOptions = true;
        var lod = SelectedLod?.Value ?? 0;
        LodChoices = options.Lods.Select(l => new Choice<int>(l,
            l == 0 ? Tr.L("Detailstufe 0 (höchste)") : Tr.L("Detailstufe {0}", l))).ToList();
        SelectedLod = LodChoices.FirstOrDefault(c => c.Value == lod) ?? LodChoices.FirstOrDefault();
        // Null stands for the default style and is always the first entry.
        var styles = new List<Choice<string?>> { new(null, Tr.L("Standard")) };
        styles.AddRange(options.Styles.Select(s => new Choice<string?>(s, StyleLabel(s))));
        StyleChoices = styles;
        SelectedStyle = StyleChoices[0];
        HasHdTextures = options.HasHdTextures;
        if (!HasHdTextures)
            SelectedTexture = TextureChoices[0];
        applyingOptions = false;
    }

    /// <summary>Fehlermeldung für defekte oder vom Patch veränderte Modell- und Texturdateien.</summary>
    internal static string describeGameFileError(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or InvalidDataException
            ? ErrorLog.Describe(ex)
            : Tr.L("unerwarteter Aufbau der Spieldateien, vermutlich durch einen WoT-Patch ({0}). ", ErrorLog.Describe(ex))
              + Tr.L("Details in logs/fehler.log");

    /// <summary>
    /// Text after the marker _3DSt_ gets a 3D style prefix; underscores become spaces either way.
    /// For example Foo_3DSt_Red_Star becomes the prefix followed by Red Star, and Foo_Bar becomes
    /// Foo Bar.
    /// </summary>
    public static string StyleLabel(string style)
    {
        var marker = style.IndexOf("_3DSt_", StringComparison.OrdinalIgnoreCase);
        return marker < 0 ? style.Replace('_', ' ') : Tr.L("3D-Stil ") + style[(marker + 6)..].Replace('_', ' ');
    }

    /// <summary>
    /// Needs a shown vehicle, a game folder and an LOD; otherwise only the status is refreshed. The
    /// result is applied only if no newer visual request started and the same vehicle is still
    /// current, since armor loads do not change visualVersion.
    /// </summary>
    private async Task loadVisualAsync()
    {
        if (disposed)
            return;
        if (current is not { } row || gameDirectory is null || SelectedLod is null)
        {
            updateStatus();
            return;
        }
        var version = ++visualVersion;
        var tag = row.Info.Tag;
        var lod = SelectedLod.Value;
        var style = SelectedStyle?.Value;
        var game = gameDirectory;
        // HD is requested only when the vehicle offers HD textures and they are selected.
        var hd = HasHdTextures && SelectedTexture.Value;
        var loadout = currentLoadout();
        IsLoading = true;
        Status = Tr.L("Lade sichtbares Modell…");
        try
        {
            var visual = await Task.Run(() => withLoader(game, l => l.LoadVisual(tag, lod, style, hd, loadout, 1024)));
            if (version == visualVersion && current?.Info.Tag == tag)
                VisualModel = visual;
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
        {
            if (disposed)
                return;
            ErrorLog.Write("Sichtbares Modell laden: " + tag, ex);
            if (version == visualVersion)
            {
                VisualModel = null;
                Status = Tr.L("Sichtbares Modell konnte nicht geladen werden: {0}", describeGameFileError(ex));
                // Returns here so updateStatus below does not replace the error text with the
                // loading text.
                IsLoading = false;
                return;
            }
        }
        // A superseded request leaves IsLoading and the status to the newer one.
        if (version == visualVersion)
        {
            IsLoading = false;
            updateStatus();
        }
    }

    /// <summary>
    /// In Visual mode loaded textures are counted against all texture slots; without a visible
    /// model an existing message is kept when there is no armor model, a missing model is reported
    /// when no LOD is offered, otherwise the loading text is shown. Outside Visual mode only Armor
    /// plates are counted, and without an armor model Status is left unchanged.
    /// </summary>
    private void updateStatus()
    {
        if (IsVisualMode)
        {
            Status = VisualModel is { } visual
                ? Tr.L("{0:N0} Dreiecke · {1} von {2} Texturen", visual.TriangleCount, visual.Textures.Count(t => t is not null), visual.Textures.Count)
                  + (visual.HdTextures ? Tr.L(" (HD)") : "")
                  + (visual.Meshes.Count == 0 ? Tr.L(" · kein sichtbares Modell gefunden") : "")
                : Model is null ? Status
                : LodChoices.Count == 0 ? Tr.L("Für dieses Fahrzeug wurde kein sichtbares Modell in der Installation gefunden.")
                : Tr.L("Lade sichtbares Modell…");
            return;
        }
        if (Model is { } armor)
            Status = armor.Plates.Count == 0
                ? Tr.L("Für dieses Fahrzeug gibt es kein Panzerungsmodell im Spiel.")
                : Tr.L("{0} Panzerplatten · {1:N0} Dreiecke", armor.Plates.Count(p => p.Kind == PlateKind.Armor), armor.TriangleCount)
                  + (armor.Plates.Any(p => p.Part == ArmorPart.Gun) ? "" : Tr.L(" · Kanone fehlt"));
    }

    /// <summary>
    /// Shared by all instances for the process lifetime with case-insensitive keys; skill icons use
    /// a skill: prefix so they do not clash with equipment icon names.
    /// </summary>
    private static readonly Dictionary<string, Avalonia.Media.Imaging.Bitmap> equipmentIcons = new(StringComparer.OrdinalIgnoreCase);

    private static Avalonia.Media.Imaging.Bitmap? equipmentIcon(VehicleArmorLoader loader, string icon) =>
        cachedIcon(icon, () => loader.GetEquipmentIcon(icon));

    /// <summary>
    /// The lock covers the read too, so two callers do not read the same key at once; a read that
    /// throws leaves no entry and is tried again next time.
    /// </summary>
    private static Avalonia.Media.Imaging.Bitmap? cachedIcon(string key, Func<byte[]?> read)
    {
        lock (equipmentIcons)
        {
            if (!equipmentIcons.TryGetValue(key, out var bitmap))
            {
                using var stream = read() is { } bytes ? new MemoryStream(bytes) : null;
                // A missing byte array is stored as null, so that icon is not read again.
                equipmentIcons[key] = bitmap = stream is null ? null : new Avalonia.Media.Imaging.Bitmap(stream);
            }
            return bitmap;
        }
    }

    /// <summary>Fertigkeiten, Besatzungsrollen und die Bilder der Fertigkeiten. Bei
    /// Lesefehlern bleibt die Auswahl leer; die Bilder werden zwischengespeichert.</summary>
    private static (IReadOnlyList<CrewSkill> Skills, IReadOnlyList<CrewRole> Roles, IReadOnlyDictionary<string, Bitmap> Icons) readSkills(
        VehicleArmorLoader loader, string tag)
    {
        try
        {
            // Skills are read without the tag; only the crew roles depend on the vehicle.
            var skills = loader.GetCrewSkills();
            var icons = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
            foreach (var skill in skills)
                if (cachedIcon("skill:" + skill.Key, () => loader.GetSkillIcon(skill.Key)) is { } icon)
                    icons[skill.Key] = icon;
            return (skills, loader.GetCrewRoles(tag), icons);
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
        {
            ErrorLog.Write("Fertigkeiten lesen: " + tag, ex);
            return ([], [], new Dictionary<string, Bitmap>());
        }
    }

    /// <summary>
    /// Marks the view model disposed and bumps both counters so pending loads drop their results.
    /// The loader is disposed on a worker thread, where the lock waits for a running load to finish
    /// without blocking the caller.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        loadVersion++;
        visualVersion++;
        ErrorReporter.Forget(Task.Run(() =>
        {
            lock (gate)
            {
                loader?.Dispose();
                loader = null;
            }
        }), Tr.L("Fahrzeugfenster schließen"));
    }
}
