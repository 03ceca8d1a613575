using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Data.Sqlite;
using WoTFileReader.App.ViewModels;
using WoTFileReader.App.Views;
using WoTFileReader.Armor;
using WoTFileReader.GameData;
using WoTFileReader.Localization;
using WoTFileReader.Settings;
using WoTFileReader.Storage;
using Xunit;

namespace WoTFileReader.Tests;

/// <summary>The comparison tab: its view with the real view model over the stand-in installation.</summary>
public sealed class VehicleCompareTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("wfr-compare-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(folder, true);
    }

    [AvaloniaFact]
    public async Task TwoVehiclesFillTheRowsMarkTheBetterSideAndAModuleChangesItsRow()
    {
        string game = Path.Combine(folder, "game"), dbPath = Path.Combine(folder, "replays.db");
        // The installation, icons and assets all live under the per-test temp folder, so Dispose
        // removes them together.
        GameStandIn.InstallationWriter.Write(game);
        using (var db = new ReplayDatabase(dbPath))
            new GameDataService(Path.Combine(folder, "icons"), new AssetPaths(Path.Combine(folder, "assets"))).Refresh(db, game);
        using var catalog = new VehicleCatalogViewModel();
        await catalog.ReloadAsync(new ReplayQueries(dbPath), game);
        var compare = new VehicleCompareViewModel(catalog);
        var window = new Window { Content = new VehicleCompareView { DataContext = compare } };
        window.Show();
        compare.Activate();

        // The medium left and the heavy right, the other way round from the defaults.
        compare.SideA.SelectedVehicle = compare.SideA.Vehicles.Single(v => v.Info.Tag.EndsWith("Medium"));
        compare.SideB.SelectedVehicle = compare.SideB.Vehicles.Single(v => v.Info.Tag.EndsWith("Heavy"));
        // The two expected ammo keys appearing shows that both new selections have been processed,
        // so Specs are read only afterwards.
        await until(window, () => compare.SideA.SelectedAmmo?.Value.Key == "R99_AP" && compare.SideB.SelectedAmmo?.Value.Key == "G99_AP");
        VehicleSpecs a = compare.SideA.Specs!, b = compare.SideB.Specs!;
        var health = cells(window, Tr.L("Lebenspunkte"));
        // The row cells are label, A, B and difference, so indexes 1 and 2 are the two sides;
        // health uses N0 grouping plus the unit hp.
        Assert.Equal([$"{a.Health:N0} hp", $"{b.Health:N0} hp"], [health[1].Text, health[2].Text]);
        Assert.False(health[1].Classes.Contains("win"));
        // Only the heavy on side B carries the win class for health.
        Assert.True(health[2].Classes.Contains("win"));

        var radio = compare.SideA.ModuleSlots.Single(s => s.Title == Tr.L("Funkgerät"));
        string before = cells(window, Tr.L("Funkreichweite"))[1].Text!;
        // The radio ComboBox is found by its DataContext slot and set to the first choice; the
        // wait below needs that to change A's radio range.
        window.GetVisualDescendants().OfType<ComboBox>().Single(c => c.DataContext == radio).SelectedIndex = 0;
        await until(window, () => compare.SideA.Specs!.RadioRange != a.RadioRange);
        var range = cells(window, Tr.L("Funkreichweite"));
        Assert.NotEqual(before, range[1].Text);
        // After the change, A shows the new range and B the old one, both formatted with no
        // decimals and the unit m.
        Assert.Equal([$"{compare.SideA.Specs!.RadioRange:0} m", $"{b.RadioRange:0} m"], [range[1].Text, range[2].Text]);
        window.Close();
    }

    [AvaloniaFact]
    public void WithoutAGameFolderTheStatusSaysSo()
    {
        // Saving default settings leaves the game folder unset before the main window view model
        // reads them.
        new SettingsStore().Save(new AppSettings());
        using var viewModel = new MainWindowViewModel();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        // The tab is found by its content type and selected through its parent TabControl; running
        // jobs lets the view appear.
        var tab = window.GetLogicalDescendants().OfType<TabItem>().Single(t => t.Content is VehicleCompareView);
        ((TabControl)tab.Parent!).SelectedItem = tab;
        Dispatcher.UIThread.RunJobs();

        string status = Tr.L("Ohne WoT-Installation keine Panzerungsmodelle. Wähle den Spielordner in den Einstellungen.");
        // The text must actually be visible, not just present in the tree.
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == status && t.IsEffectivelyVisible);
        window.Close();
    }

    /// <summary>Label, A, B and difference of the row with this label.</summary>
    static TextBlock[] cells(Window window, string label) => window.GetVisualDescendants().OfType<TextBlock>()
        .Where(t => t.DataContext is CompareRowView row && row.Label == label).ToArray();

    static async Task until(Window window, Func<bool> done)
    {
        // done is polled every 20 ms for at most 500 tries, about ten seconds. The assert reports
        // a timeout, and the final jobs and layout pass let the visual tree catch up before cells
        // are read.
        for (int i = 0; i < 500 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
    }
}
