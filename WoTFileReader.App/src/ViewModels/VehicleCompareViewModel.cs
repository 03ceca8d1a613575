/*
 * Keeps two comparison sides fed with the catalog's vehicle list and rebuilds the side-by-side
 * groups through the rebuild callback that each side receives. Catalog updates are ignored until
 * Activate runs; after that, each update passes both sides the full list with the first and second
 * vehicles as defaults, and a game change also reloads both sides.
 */
using System.Linq;
using System.Collections.Generic;

namespace WoTFileReader.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using WoTFileReader.Storage;
using WoTFileReader.Statistics;
using WoTFileReader.Armor;
using WoTFileReader.Localization;

/// <summary>Fahrzeug – Vergleich: zweimal Panzerung, Geschütz und Munition side by side.</summary>
public partial class VehicleCompareViewModel : ViewModelBase
{
    private readonly VehicleCatalogViewModel catalog;
    private bool activated;

    public VehicleCompareViewModel(VehicleCatalogViewModel catalog)
    {
        this.catalog = catalog;
        SideA = new(Tr.L("Erstes Fahrzeug"), catalog, rebuild);
        SideB = new(Tr.L("Zweites Fahrzeug"), catalog, rebuild);
        catalog.VehiclesChanged += onVehiclesChanged;
    }

    public CompareSide SideA { get; }
    public CompareSide SideB { get; }

    public void Activate()
    {
        activated = true;
        // Runs the catalog handler once so vehicles loaded before activation still reach both
        // sides; false skips the reload.
        onVehiclesChanged(false);
    }

    private void onVehiclesChanged(bool gameChanged)
    {
        if (!activated) return;
        var vehicles = catalog.AllVehicles;
        if (!catalog.HasGame)
            Status = Tr.L("Ohne WoT-Installation keine Panzerungsmodelle. Wähle den Spielordner in den Einstellungen.");
        // ElementAtOrDefault yields null for a short list, so with a single vehicle side B gets
        // null as its default.
        SideA.SetVehicles(vehicles, vehicles.ElementAtOrDefault(0));
        SideB.SetVehicles(vehicles, vehicles.ElementAtOrDefault(1));
        if (gameChanged)
        {
            SideA.Reload();
            SideB.Reload();
        }
    }

    private void rebuild()
    {
        NameA = SideA.Name;
        NameB = SideB.Name;
        // Both sides need specs, otherwise the table empties and Status keeps any earlier message,
        // such as the missing-installation hint.
        if (SideA.Specs is not { } a || SideB.Specs is not { } b)
        {
            Groups = [];
            HasRows = false;
            return;
        }
        Status = "";
        Groups = VehicleComparison.Build(a, SideA.SelectedAmmo?.Value, b, SideB.SelectedAmmo?.Value)
            .Select(g => new CompareGroupView(g.Title, g.Rows.Select(CompareRowView.From).ToList()))
            .ToList();
        HasRows = Groups.Count > 0;
    }

    [ObservableProperty] private bool hasRows;
    [ObservableProperty] private IReadOnlyList<CompareGroupView> groups = [];
    [ObservableProperty] private string nameA = "";
    [ObservableProperty] private string nameB = "";
    [ObservableProperty] private string status = "";
}
