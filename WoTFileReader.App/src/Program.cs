using System;
using System.Threading;
using Avalonia;
using Avalonia.Logging;
using WoTFileReader.Localization;
using WoTFileReader.Settings;
using WoTFileReader.Theming;

namespace WoTFileReader.App;

/// <summary>Avalonia app entry point.</summary>
internal sealed class Program
{
    /// <summary>Adapter name reported by Avalonia; null until one has been picked.</summary>
    public static string? GraphicsAdapter { get; private set; }

    /// <summary>When set, a fresh instance is started after the app has exited.</summary>
    public static bool RestartAfterExit { get; set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // Installed before settings are read, so failures while loading them are logged.
        ErrorReporter.InstallProcessHandlers();
        var settings = new SettingsStore().Load();
        Tr.Use(settings.Language);
        // Language and theme are set before Avalonia starts, so AddToApplication and markup
        // translation see them.
        AppColors.Use(settings.Theme);

        // Per data folder so the portable build runs independently from the installed one.
        var mutex = new Mutex(true, instanceName(), out var first);
        try
        {
            if (!first)
            {
                ErrorReporter.ShowNative(Tr.L("WoT Replay Analyzer läuft bereits. Bitte das offene Fenster verwenden."), true);
                // A second instance exits normally, and its mutex is only disposed, never
                // released, because it was never owned.
                return 0;
            }

            StartupLog.Current.Mark("Main erreicht, Einstellungen gelesen");
            try
            {
                return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            }
            catch (Exception ex)
            {
                // Without Avalonia there is no window to report in, so say it loudly and natively.
                ErrorLog.Write("App starten", ex);
                ErrorReporter.ShowNative(Tr.L("WoT Replay Analyzer konnte nicht gestartet werden.\n\n")
                    + Tr.L("Ursache: {0}\n\nDetails stehen in:\n{1}", ErrorLog.Describe(ex), ErrorLog.LogPath));
                return 1;
            }
            finally
            {
                // Reached only on the path where this process owns the mutex.
                mutex.ReleaseMutex();
                if (RestartAfterExit && Environment.ProcessPath is { } exe)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false });
            }
        }
        finally
        {
            mutex.Dispose();
        }
    }

    /// <summary>
    /// One instance per data folder, so running the portable build next to the installed one – or
    /// two installs given different data directories – does not lock them against each other.
    /// Hashed because data folders may contain characters a mutex name cannot.
    /// </summary>
    private static string instanceName()
    {
        // Lower-cased so paths that differ only in case share one instance. The 16 hex characters
        // are the first 64 bits of the hash.
        var folder = AppPaths.DataDirectory.ToLowerInvariant();
        var hash = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(folder)))[..16];
        return "WoTReplayAnalyzer-" + hash;
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        // Records the first offered adapter and always picks it.
        .With(new Win32PlatformOptions
        {
            GraphicsAdapterSelectionCallback = adapters =>
            {
                // Only the first adapter's description is recorded, or null if none is offered.
                // Index 0 is returned either way.
                GraphicsAdapter = adapters.Count > 0 ? adapters[0].Description : null;
                return 0;
            },
        })
        .LogToTrace(LogEventLevel.Warning);
}
