using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using WoTFileReader.App;
using WoTFileReader.App.ViewModels;
using WoTFileReader.App.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(WoTFileReader.Tests.HeadlessApp))]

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
    public void MainWindowOpensWithItsViewModel()
    {
        using var viewModel = new MainWindowViewModel();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();

        Assert.True(window.IsVisible);
        Assert.Contains(window.GetLogicalDescendants().OfType<TabControl>(), t => t.Classes.Contains("main"));
        Assert.Equal(HeadlessApp.DataFolder, AppPaths.DataDirectory);
        window.Close();
    }
}
