using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using WoTFileReader.Armor;

namespace WoTFileReader.App.ViewModels;

/// <summary>A rendered comparison row with its A/B values pre-formatted.</summary>
public sealed record CompareRowView(string Label, string A, string B, string Difference,
    bool AWins, bool BWins, bool Indent)
{
    public Thickness LabelMargin => new(Indent ? 12 : 0, 0, 8, 0);

    public static CompareRowView From(CompareRow row)
    {
        string text(double? value) => value is { } v
            ? $"{v.ToString(row.Format, System.Globalization.CultureInfo.CurrentCulture)} {row.Unit}".TrimEnd()
            : "–";
        // Differences below 1e-9 show as empty. Otherwise the sign is explicit, e.g. -2.5 with
        // format "0.0" and unit "mm" gives "-2.5 mm".
        string diff = row.Difference is { } d && Math.Abs(d) >= 1e-9
            ? $"{(d > 0 ? "+" : "-")}{Math.Abs(d).ToString(row.Format, System.Globalization.CultureInfo.CurrentCulture)} {row.Unit}".TrimEnd()
            : "";
        return new CompareRowView(row.Label, text(row.A), text(row.B), diff, row.Winner > 0, row.Winner < 0, row.Indent);
    }
}

/// <summary>A titled group of comparison rows.</summary>
public sealed record CompareGroupView(string Title, IReadOnlyList<CompareRowView> Rows);

/// <summary>One side of the vehicle comparison: a full vehicle picker plus a full equipment
/// configuration (turret, gun, engine, chassis, radio) mirroring the armor tool's stat card.</summary>
public partial class CompareSide : ObservableObject
{
    private readonly VehicleCatalogViewModel catalog;
    private readonly Action changed;

    /// <summary>Creates a side whose <paramref name="changed"/> callback is invoked whenever any of
    /// its settings changed.</summary>
    public CompareSide(string title, VehicleCatalogViewModel catalog, Action changed)
    {
        Title = title;
        this.catalog = catalog;
        this.changed = changed;
        gunSlot = new ModuleSlot(Localization.Tr.L("Kanone"), onModuleChanged);
        turretSlot = new ModuleSlot(Localization.Tr.L("Turm"), onModuleChanged);
        engineSlot = new ModuleSlot(Localization.Tr.L("Motor"), onModuleChanged);
        chassisSlot = new ModuleSlot(Localization.Tr.L("Fahrwerk"), onModuleChanged);
        radioSlot = new ModuleSlot(Localization.Tr.L("Funkgerät"), onModuleChanged);
        ModuleSlots = [gunSlot, turretSlot, engineSlot, chassisSlot, radioSlot];
    }

    public string Title { get; }
    public IReadOnlyList<ModuleSlot> ModuleSlots { get; }

    private readonly ModuleSlot gunSlot;
    private readonly ModuleSlot turretSlot;
    private readonly ModuleSlot engineSlot;
    private readonly ModuleSlot chassisSlot;
    private readonly ModuleSlot radioSlot;

    private VehicleModules? modules;
    private int version;

    [ObservableProperty]
    private IReadOnlyList<ArmorVehicleRow> vehicles = Array.Empty<ArmorVehicleRow>();

    [ObservableProperty]
    private ArmorVehicleRow? selectedVehicle;

    [ObservableProperty]
    private IReadOnlyList<Choice<ShellSpec>> ammoChoices = Array.Empty<Choice<ShellSpec>>();

    [ObservableProperty]
    private Choice<ShellSpec>? selectedAmmo;

    [ObservableProperty]
    private VehicleSpecs? specs;

    public string Name => loaded?.Name ?? "";
    public string Details => loaded?.Details ?? "";

    /// <summary>The vehicle whose equipment currently fills the pickers (list selection only
    /// takes effect when the list itself changes the vehicle).</summary>
    private ArmorVehicleRow? loaded;

    /// <summary>Fills the vehicle list (shared tier grouping) and selects the given vehicle.</summary>
    public void SetVehicles(IReadOnlyList<ArmorVehicleRow> rows, ArmorVehicleRow? fallback)
    {
        Vehicles = rows;
        string? tag = loaded?.Info.Tag;
        SelectedVehicle = rows.FirstOrDefault(r => r.Info.Tag == tag) ?? fallback;
    }

    /// <summary>Re-reads the selected vehicle (after turning mods on or off).</summary>
    public void Reload()
    {
        if (loaded is { } vehicle)
            ErrorReporter.Forget(loadAsync(vehicle), Localization.Tr.L("Panzermodell laden"));
    }

    /// <summary>Reads a vehicle's modules from the catalog and fills the equipment pickers plus
    /// the base specifications.</summary>
    private async Task loadAsync(ArmorVehicleRow row)
    {
        // Each load takes a new version number. A read that finishes after a newer vehicle load or
        // loadout read has started is dropped, so the pickers and specs always come from the last
        // request.
        int current = ++version;
        loaded = row;
        // Name and Details follow the loaded field, not a generated property, so they are raised
        // by hand.
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Details));
        // Clearing before the await keeps the previous vehicle's modules out of the pickers while
        // the read runs.
        foreach (var slot in ModuleSlots) slot.Clear();
        var (loadedModules, values) = await catalog.ReadVehicleAsync(row.Info.Tag, null);
        if (current != version) return;
        modules = loadedModules;
        if (loadedModules != null)
        {
            // The turret is set first because the gun choices depend on the selected turret.
            turretSlot.Set(loadedModules.Turrets.Select(t => t.Module));
            gunSlot.Set(gunsOfTurret());
            engineSlot.Set(loadedModules.Engines);
            chassisSlot.Set(loadedModules.Chassis);
            radioSlot.Set(loadedModules.Radios);
        }
        apply(values);
    }

    private IEnumerable<ModuleOption> gunsOfTurret()
        => modules?.Turrets.FirstOrDefault(t => t.Module.Key == turretSlot.Selected?.Value)?.Guns
            ?? Array.Empty<ModuleOption>();

    /// <summary>Swapping a turret changes the gun choices; then specifications are refreshed.</summary>
    private void onModuleChanged(ModuleSlot slot)
    {
        if (slot == turretSlot) gunSlot.Set(gunsOfTurret());
        ErrorReporter.Forget(applyLoadoutAsync(), Localization.Tr.L("Ausstattung laden"));
    }

    private async Task applyLoadoutAsync()
    {
        if (loaded is not { } vehicle) return;
        // This shares the counter with loadAsync. Whichever read started last wins, including over
        // an initial vehicle load still in flight.
        int current = ++version;
        var loadout = new VehicleLoadout(chassisSlot.Selected?.Value, turretSlot.Selected?.Value,
            gunSlot.Selected?.Value, engineSlot.Selected?.Value, radioSlot.Selected?.Value);
        // Only the specs are used; the module lists from the vehicle load stay as they are.
        var values = (await catalog.ReadVehicleAsync(vehicle.Info.Tag, loadout)).Item2;
        if (current == version) apply(values);
    }

    /// <summary>Fills the ammunition choices from the specifications (keeping the selection) and
    /// raises the changed notification.</summary>
    private void apply(VehicleSpecs? values)
    {
        // The shell key is captured before Specs and the choices are replaced. The same shell
        // stays selected when the new specs still offer it; otherwise the first one is selected,
        // or none if there are no shells.
        string? key = SelectedAmmo?.Value.Key;
        Specs = values;
        AmmoChoices = values?.Shells.Select(s => new Choice<ShellSpec>(s, VehicleSpecRows.ShellLabel(s))).ToList()
            ?? new List<Choice<ShellSpec>>();
        SelectedAmmo = AmmoChoices.FirstOrDefault(c => c.Value.Key == key) ?? AmmoChoices.FirstOrDefault();
        // This runs even when the ammo selection stayed the same. A changed selection has already
        // fired it once through OnSelectedAmmoChanged.
        changed();
    }

    partial void OnSelectedVehicleChanged(ArmorVehicleRow? value)
    {
        // Comparing tags rather than rows means SetVehicles can reselect the same vehicle from a
        // rebuilt list without reloading it and losing the chosen modules.
        if (value != null && value.Info.Tag != loaded?.Info.Tag)
            ErrorReporter.Forget(loadAsync(value), Localization.Tr.L("Panzermodell laden"));
    }

    partial void OnSelectedAmmoChanged(Choice<ShellSpec>? value) => changed();
}
