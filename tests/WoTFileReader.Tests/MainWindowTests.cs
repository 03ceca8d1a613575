using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using GameStandIn;
using WoTFileReader.App;
using WoTFileReader.App.ViewModels;
using WoTFileReader.App.Views;
using WoTFileReader.Localization;
using WoTFileReader.Settings;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(WoTFileReader.Tests.HeadlessApp))]
// The tests share one data folder (AppPaths reads WOTFILEREADER_DATA once), so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WoTFileReader.Tests;

/// <summary>The app headless, on a temporary data folder (or the one the test run already set): AppPaths reads
/// WOTFILEREADER_DATA once, so it is set before the app starts.</summary>
public static class HeadlessApp
{
    public static string DataFolder { get; } = Environment.GetEnvironmentVariable("WOTFILEREADER_DATA") is { Length: > 0 } set
        ? Path.GetFullPath(set) : Directory.CreateTempSubdirectory("wotfilereader-app-").FullName;

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("WOTFILEREADER_DATA", DataFolder);
        return AppBuilder.Configure<App.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}

public class MainWindowTests
{
    [AvaloniaFact]
    public async Task WindowImportsTheFoldersOfTheSettingsAndListsEachBattleOnce()
    {
        var game = Path.Combine(HeadlessApp.DataFolder, "game");
        InstallationWriter.Write(game);
        var folder = Path.Combine(HeadlessApp.DataFolder, "replays");
        var files = ReplayWriter.WriteBattles(folder, 3);
        new SettingsStore().Save(new AppSettings { GameDirectory = game, ReplayFolders = [folder] });

        var (window, viewModel) = open();
        await until(() => shown(viewModel).Count == 3);
        Assert.Contains(window.GetLogicalDescendants().OfType<TabControl>(), t => t.Classes.Contains("main"));
        Assert.Equal(files.Order(), shown(viewModel).Order());
        Assert.Same(viewModel.ReplayList.Rows, window.FindControl<BattleList>("Battles")!.FindControl<ListBox>("Rows")!.ItemsSource);

        // Battle 1 is the only one in the medium tank, battles 0 and 2 are the victories.
        viewModel.ReplayList.SearchText = "Medium";
        await until(() => shown(viewModel).SequenceEqual([files[1]]));
        viewModel.ReplayList.SearchText = "";
        viewModel.ReplayList.SelectedOutcomeFilter = ReplayListViewModel.OutcomeFilters[1];
        await until(() => shown(viewModel).Order().SequenceEqual([files[0], files[2]]));
        viewModel.ReplayList.SelectedOutcomeFilter = ReplayListViewModel.OutcomeFilters[0];
        await until(() => shown(viewModel).Count == 3);

        var empty = Directory.CreateDirectory(Path.Combine(HeadlessApp.DataFolder, "empty")).FullName;
        viewModel.PickFolders = () => Task.FromResult<IReadOnlyList<string>>([empty]);
        await viewModel.AddFoldersCommand.ExecuteAsync(null);
        Assert.Equal([folder, empty], viewModel.Folders);
        Assert.Equal(files.Order(), shown(viewModel).Order());
        window.Close();
        viewModel.Dispose();

        // A second start with the same data folder finds every battle already imported.
        (window, viewModel) = open();
        var nothingNew = Tr.L("Keine neuen Replays · {0:N0} bereits importiert{1}", 3, "");
        await until(() => viewModel.StatusText == nothingNew && shown(viewModel).Count == 3);
        window.Close();
        viewModel.Dispose();
    }

    private static (MainWindow, MainWindowViewModel) open()
    {
        var viewModel = new MainWindowViewModel();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        return (window, viewModel);
    }

    /// <summary>The replay files of the rows the battle list shows.</summary>
    private static List<string> shown(MainWindowViewModel viewModel) => viewModel.ReplayList.Rows.Select(r => r.Item.Path).ToList();

    private static async Task until(Func<bool> done)
    {
        for (var i = 0; i < 600 && !done(); i++)
            await Task.Delay(50);
        Assert.True(done());
    }
}
