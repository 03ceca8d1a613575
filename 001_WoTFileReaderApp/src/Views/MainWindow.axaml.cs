using Avalonia.Controls;
using WoTFileReader.App.ViewModels;

namespace WoTFileReader.App.Views;

/// <summary>The main window: the battle list, statistics, heatmaps, vehicles, comparison, settings and help as tabs.</summary>
public partial class MainWindow : Window
{
    /// <summary>The open vehicle windows' view models; they follow a change of the game folder.</summary>
    private readonly List<VehicleDetailsViewModel> vehicleWindows = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm) vm.OpenBattleRequested += OpenBattle;
        };
        // The comparison reads its vehicle lists only once its tab is first shown.
        CompareTab.PropertyChanged += (_, e) =>
        {
            if (e.Property == TabItem.IsSelectedProperty) showCompare();
        };
        DataContextChanged += (_, _) => showCompare();
        DataContextChanged += (_, _) => attachVehicles();
    }

    private MainWindowViewModel? attached;

    private void attachVehicles()
    {
        if (DataContext is not MainWindowViewModel vm || ReferenceEquals(vm, attached)) return;
        attached = vm;
        vm.Vehicles.VehicleOpened += row => openVehicle(vm, row);
        vm.VehicleWindowsGameChanged += dir =>
        {
            foreach (var details in vehicleWindows) details.SetGameDirectory(dir);
        };
    }

    private void openVehicle(MainWindowViewModel vm, ArmorVehicleRow row)
    {
        var details = vm.CreateVehicleDetails(row);
        var window = new VehicleWindow { DataContext = details };
        vehicleWindows.Add(details);
        window.Closed += (_, _) => vehicleWindows.Remove(details);
        window.Show(this);
    }

    /// <summary>Opens a battle's details window; its replay is released when the window closes.</summary>
    public void OpenBattle(ReplayRow row)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var details = vm.CreateBattleDetails(row);
        var window = new BattleWindow { DataContext = details };
        window.Closed += (_, _) => details.Replay?.Dispose();
        window.Show(this);
    }

    private void showCompare()
    {
        if (CompareTab.IsSelected && !compareShown && DataContext is MainWindowViewModel vm)
        {
            compareShown = true;
            vm.Compare.Activate();
        }
    }

    private bool compareShown;
}
