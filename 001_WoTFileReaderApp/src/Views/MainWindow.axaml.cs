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
}
