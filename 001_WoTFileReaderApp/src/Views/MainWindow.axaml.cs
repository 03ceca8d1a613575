using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using WoTFileReader.App.ViewModels;
using WoTFileReader.Localization;

namespace WoTFileReader.App.Views;

/// <summary>The main window: the battle list, statistics, heatmaps, vehicles, comparison, settings and help as tabs.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Battles.BattleOpened += OpenBattle;
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm) vm.OpenBattleRequested += OpenBattle;
        };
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

    private void Discord_Click(object? sender, RoutedEventArgs e) => ErrorReporter.OpenDiscord();

    private void LogFolder_Click(object? sender, RoutedEventArgs e) => ErrorReporter.OpenLogFolder();

    private void Coffee_Click(object? sender, RoutedEventArgs e) => ErrorReporter.OpenBuyMeACoffee();
}
