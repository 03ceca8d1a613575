using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WoTFileReader.App.ViewModels;
using WoTFileReader.App.Views;
using WoTFileReader.GameData;
using WoTFileReader.Settings;
using WoTFileReader.Storage;
using Xunit;

namespace WoTFileReader.Tests;

/// <summary>The vehicles tab and the vehicle window over the stand-in installation, as real views with their view models.</summary>
public sealed class VehicleViewTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("vehicles").FullName;
    readonly string game;
    readonly ReplayQueries queries;

    public VehicleViewTests()
    {
        game = Path.Combine(folder, "game");
        GameStandIn.InstallationWriter.Write(game);
        string database = Path.Combine(folder, "replays.db");
        using (var db = new ReplayDatabase(database))
            new GameDataService(Path.Combine(folder, "icons"), new AssetPaths(Path.Combine(folder, "assets"))).Refresh(db, game);
        // The import database is disposed before ReplayQueries opens the file.
        queries = new ReplayQueries(database);
    }

    public void Dispose()
    {
        // Pooled connections could hold the database file open while the folder is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(folder, true);
    }

    /// <summary>The visible texts below <paramref name="root"/>, runs joined.</summary>
    static List<string> texts(Control root)
    {
        Dispatcher.UIThread.RunJobs();
        // Only effectively visible blocks count. Inline runs take precedence over Text so split
        // runs read as one string, and whitespace is collapsed to single spaces and trimmed so
        // comparisons ignore layout spacing.
        return root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible)
            .Select(t => Regex.Replace(t.Inlines?.Text ?? t.Text ?? "", @"\s+", " ").Trim()).ToList();
    }

    [AvaloniaFact]
    public async Task CatalogListsTheStandInVehiclesAndItsFiltersNarrowThem()
    {
        using var catalog = new VehicleCatalogViewModel();
        var view = new VehiclesTabView { DataContext = catalog };
        new Window { Content = view, Width = 1200, Height = 700 }.Show();

        await catalog.ReloadAsync(queries, game);
        Assert.Contains("Stand-in Heavy", texts(view));
        Assert.Contains("Stand-in Medium", texts(view));

        // The VII tier toggle hides the medium, so the medium is not tier VII.
        view.GetVisualDescendants().OfType<ToggleButton>().First(b => b.Content as string == "VII").IsChecked = true;
        Assert.Contains("Stand-in Heavy", texts(view));
        Assert.DoesNotContain("Stand-in Medium", texts(view));

        // Resetting first clears the tier filter so that only the nation filter applies next.
        catalog.ResetFiltersCommand.Execute(null);
        catalog.Nations.First(n => n.Key == "ussr").IsOn = true;
        Assert.DoesNotContain("Stand-in Heavy", texts(view));
        Assert.Contains("Stand-in Medium", texts(view));
        catalog.Classes.First(c => c.Key == "heavyTank").IsOn = true;
        Assert.DoesNotContain("Stand-in Medium", texts(view));

        // Reloading without a game folder clears the tiles and shows the status text in their
        // place.
        await catalog.ReloadAsync(queries, null!);
        Assert.Contains("Ohne WoT-Installation keine Fahrzeuge. Wähle den Spielordner in den Einstellungen.", texts(view));
        Assert.DoesNotContain("Stand-in Heavy", texts(view));
    }

    [AvaloniaFact]
    public async Task VehicleWindowShowsModulesAndSpecsAndFollowsGunEquipmentAndSkills()
    {
        // opened from the main window's vehicles tab before a game folder is known; the folder chosen later reaches it
        new SettingsStore().Save(new AppSettings());
        using var app = new MainWindowViewModel();
        var main = new MainWindow { DataContext = app };
        main.Show();
        await app.Vehicles.ReloadAsync(queries, game);
        app.Vehicles.OpenCommand.Execute(app.Vehicles.Rows.SelectMany(r => r.Tiles).First(t => t.Name == "Stand-in Heavy"));
        // The vehicle window must be the single window owned by the main window.
        var window = Assert.IsType<VehicleWindow>(Assert.Single(main.OwnedWindows));
        var details = Assert.IsType<VehicleDetailsViewModel>(window.DataContext);
        Assert.Contains("Ohne WoT-Installation keine Panzerungsmodelle. Wähle den Spielordner in den Einstellungen.", texts(window));
        // Setting the folder on the main view model must reach the already open window; settled
        // waits for its specs to load.
        app.GameDirectory = game;
        await settled(details);
        // The Technische Daten toggle brings the spec rows into view.
        window.GetVisualDescendants().OfType<ToggleButton>().First(b => b.Content as string == "Technische Daten").IsChecked = true;

        // tier 7 heavy: gun piercing 7·28, shell damage 7·35, engine 7·100, speed 50 − 7·2
        var shown = texts(window);
        Assert.Contains("VII · Stand-in Heavy Gun", shown);
        Assert.Contains("VII · Stand-in Heavy Engine", shown);
        Assert.Contains("Feuerkraft", shown);
        Assert.Contains("Mobilität", shown);
        // Worked values for tier 7: 7·28 = 196, 7·35 = 245, 7·100 = 700 and 50 − 14 = 36.
        Assert.Equal(["Durchschlag", "196 mm"], row(window, "Durchschlag"));
        Assert.Equal(["Schaden", "245 hp"], row(window, "Schaden"));
        Assert.Equal(["Motorleistung", "700 PS"], row(window, "Motorleistung"));
        Assert.Equal(["vorwärts", "36 km/h"], row(window, "vorwärts"));
        // The top gun's reload is kept to show that the gun change alters it.
        var topReload = row(window, "Nachladezeit")[1];

        var gun = window.GetVisualDescendants().OfType<ComboBox>().First(c => (c.DataContext as ModuleSlot)?.Title == "Kanone");
        gun.SelectedItem = ((ModuleSlot)gun.DataContext!).Choices.First(c => c.Label == "VI · Stand-in Heavy ShortGun");
        await settled(details);
        Assert.Equal(["Durchschlag", "140 mm"], row(window, "Durchschlag"));
        Assert.NotEqual(topReload, row(window, "Nachladezeit")[1]);

        // the rammer shortens the reload; its delta shows on the row, good, from the rammer
        var rammer = window.GetVisualDescendants().OfType<Button>().Select(b => b.DataContext).OfType<EquipmentTile>().First(t => t.Name == "Improved Rammer");
        rammer.Choices[0].Command.Execute(null);
        await settled(details);
        // The delta may start with an ASCII hyphen or a minus sign; either counts as a reduction.
        Assert.Matches(@"^-|^−", row(window, "Nachladezeit")[2]);
        Assert.Equal("Improved Rammer", details.SpecGroups[0].Rows.First(r => r.Label == "Nachladezeit").Source);
        Assert.True(details.SpecGroups[0].Rows.First(r => r.Label == "Nachladezeit").DeltaGood);

        details.Equipment.ResetCommand.Execute(null);
        await settled(details);
        // After the equipment reset the reload row has only label and value, with no delta.
        Assert.Equal(2, row(window, "Nachladezeit").Count);
        window.GetVisualDescendants().OfType<ToggleButton>().First(b => (b.DataContext as CrewSkillTile)?.Name == "Brothers in Arms").IsChecked = true;
        await settled(details);
        // The skill alone brings the delta back, and the row now names the skill as its source.
        Assert.Equal(3, row(window, "Nachladezeit").Count);
        Assert.Equal("Brothers in Arms", details.SpecGroups[0].Rows.First(r => r.Label == "Nachladezeit").Source);

        // the usage file's most common loadout for the heavy: rammer and ventilation
        window.GetVisualDescendants().OfType<Button>().First(b => b.Name == "Popular").Command!.Execute(null);
        await settled(details);
        var slots = window.GetVisualDescendants().OfType<Button>().Where(b => b.DataContext is EquipmentSlotView).SelectMany(texts).ToList();
        Assert.Contains("Improved Rammer", slots);
        Assert.Contains("Improved Ventilation", slots);
        // The popular loadout must also bring a 2/3 text into view.
        Assert.Contains("2/3", texts(window));
        main.Close();
    }

    /// <summary>The texts of the first spec row with this label: label, value with unit, and the delta if any.</summary>
    static List<string> row(Control root, string label) =>
        texts(root.GetVisualDescendants().OfType<Grid>().First(g => (g.DataContext as SpecRow)?.Label == label));

    static async Task settled(VehicleDetailsViewModel details)
    {
        // Each round runs dispatcher jobs and waits 10 ms while loading is on or Specs is null,
        // for at most 500 rounds. There is no assert here, so a timeout shows up as a failing
        // check afterwards.
        for (int i = 0; i < 500 && (details.IsLoading || details.Specs is null); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Dispatcher.UIThread.RunJobs();
    }
}
