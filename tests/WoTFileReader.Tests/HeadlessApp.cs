using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(WoTFileReader.Tests.HeadlessApp))]

namespace WoTFileReader.Tests;

/// <summary>The program's App on Avalonia's headless platform, for the view tests.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // The app's logs go to a temporary data folder, not the user's.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WOTFILEREADER_DATA")))
            Environment.SetEnvironmentVariable("WOTFILEREADER_DATA", Directory.CreateTempSubdirectory("wotdata").FullName);
        return AppBuilder.Configure<WoTFileReader.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
