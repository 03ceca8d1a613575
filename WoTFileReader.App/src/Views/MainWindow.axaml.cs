using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using WoTFileReader.App.ViewModels;
using WoTFileReader.Localization;

namespace WoTFileReader.App.Views;

/// <summary>The main window: the battle list, statistics, heatmaps, vehicles, comparison, settings and help as tabs.</summary>
public partial class MainWindow : Window
{
    /// <summary>The open vehicle windows' view models; they follow a change of the game folder.</summary>
    private readonly List<VehicleDetailsViewModel> vehicleWindows = new();

    public MainWindow()
    {
        InitializeComponent();
        Battles.BattleOpened += OpenBattle;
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

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (DataContext is not MainWindowViewModel vm) return;

        vm.PickFolders = pickFoldersAsync;
        vm.PickGameFolder = async () => (await pickFoldersAsync(Tr.L("Spielordner wählen…"), false)).FirstOrDefault();
        ErrorReporter.Forget(startAsync(vm), Tr.L("Programmstart"));
    }

    /// <summary>Reads settings, database and folders; the meter notes how long the window stalled meanwhile.</summary>
    private static async Task startAsync(MainWindowViewModel vm)
    {
        var meter = new UiStallMeter();
        try
        {
            await vm.InitializeAsync();
        }
        finally
        {
            StartupLog.Current.Finish(meter.Stop());
        }
    }

    private Task<IReadOnlyList<string>> pickFoldersAsync() => pickFoldersAsync(Tr.L("Replay-Ordner hinzufügen"), true);

    /// <summary>The folder picker; only folders with a local path are returned.</summary>
    private async Task<IReadOnlyList<string>> pickFoldersAsync(string title, bool multiple)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = multiple
        });
        return folders.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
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
    private void Discord_Click(object? sender, RoutedEventArgs e) => ErrorReporter.OpenDiscord();

    private void LogFolder_Click(object? sender, RoutedEventArgs e) => ErrorReporter.OpenLogFolder();

    private void Coffee_Click(object? sender, RoutedEventArgs e) => ErrorReporter.OpenBuyMeACoffee();
}
