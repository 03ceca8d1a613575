using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using WoTFileReader.Localization;

namespace WoTFileReader.App;

/// <summary>
/// Errors must never vanish. Every unhandled exception is written to <see cref="ErrorLog"/> and,
/// when the user is watching, shown in a window that explains the situation and how to report it.
/// </summary>
public static class ErrorReporter
{
    /// <summary>
    /// Read and written only in show and in the window's Closed handler, both on the UI thread, so
    /// no locking.
    /// </summary>
    private static bool showing;
    private static string? lastMessage;
    private static DateTime lastShown;

    /// <summary>
    /// Last-resort net for exceptions that reach the CLR itself. They are written to the log and
    /// shown in a native message box.
    /// </summary>
    public static void InstallProcessHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject need not be an Exception, so it is wrapped to keep a message for the
            // log.
            var ex = e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString());
            ErrorLog.Write("Unbehandelter Fehler (App wird beendet)", ex);
            // The runtime terminates after this handler, so a native box is used instead of an
            // Avalonia window.
            ShowNative(Tr.L("WoT Replay Analyzer muss wegen eines unerwarteten Fehlers beendet werden.\n\n")
                + Tr.L("Ursache: {0}\n\nDetails stehen in:\n{1}", ErrorLog.Describe(ex), ErrorLog.LogPath));
        };

        // Exceptions inside fire-and-forget tasks would otherwise vanish silently.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            ErrorLog.Write("Hintergrundaufgabe", e.Exception);
            // Marks the exception as observed, so the runtime takes no further action on it.
            e.SetObserved();
        };
    }

    /// <summary>Handles exceptions from the Avalonia dispatcher: logs them and keeps the UI running.</summary>
    public static void InstallUiHandler()
    {
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            // Not marked handled, so the dispatcher's default handling applies to exceptions that
            // are not recoverable.
            if (!ErrorLog.IsRecoverable(e.Exception))
                return;
            e.Handled = true;
            Report(Tr.L("Oberfläche"), e.Exception);
        };
    }

    /// <summary>Logs the failure and then shows it to the user. Safe to call from any thread.</summary>
    public static void Report(string context, Exception ex)
    {
        ErrorLog.Write(context, ex);
        // Logging runs synchronously on the calling thread. The dialog is queued, so the log entry
        // exists even when the dialog is suppressed.
        Dispatcher.UIThread.Post(() => show(context, ex));
    }

    /// <summary>Awaits a task and reports any failure instead of losing it.</summary>
    public static async void Forget(this Task task, string context)
    {
        try
        {
            await task;
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
        {
            Report(context, ex);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static void show(string context, Exception ex)
    {
        var message = ErrorLog.Describe(ex);
        // Do not pile up dialogs when the same failure repeats, e.g. every time a file is selected.
        if (showing || (message == lastMessage && DateTime.UtcNow - lastShown < TimeSpan.FromSeconds(30)))
            return;
        // Set before the visibility check, so a failure while the window is hidden still starts
        // the 30 s window.
        lastMessage = message;
        lastShown = DateTime.UtcNow;

        var owner = (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (owner == null || !owner.IsVisible)
            return; // ShowDialog on a hidden window throws and the dialog may never show.

        var ok = new Button { Content = "OK", MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center, IsDefault = true };
        var openLog = new Button { Content = Tr.L("Protokoll öffnen") };
        var discord = new Button { Content = Tr.L("Auf Discord melden") };

        var window = new Window
        {
            Title = Tr.L("Unerwarteter Fehler"),
            Width = 520,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = Tr.L("Bei „{0}“ ist ein Fehler aufgetreten.", context), FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = Tr.L("Die App läuft weiter. Häufige Ursachen: eine beschädigte Datei oder ein WoT-Patch, der ein Dateiformat ")
                                  + Tr.L("geändert hat. Die Details stehen im Fehlerprotokoll – das hilft beim Beheben."),
                                  TextWrapping = TextWrapping.Wrap, Opacity = 0.75, FontSize = 12 },
                    new TextBlock { Text = Tr.L("Beim Melden hilft das Protokoll. Es kann deinen Windows-Benutzernamen enthalten und ist auf Discord für alle sichtbar."),
                                  TextWrapping = TextWrapping.Wrap, Opacity = 0.75, FontSize = 12 },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Margin = new Avalonia.Thickness(0, 6, 0, 0),
                        Children = { openLog, discord, ok },
                    },
                },
            },
        };

        ok.Click += (_, _) => window.Close();
        openLog.Click += (_, _) => OpenLogFolder();
        discord.Click += (_, _) => OpenDiscord();
        window.Closed += (_, _) => showing = false;
        // Set just before showing and cleared on Closed.
        showing = true;
        window.ShowDialog(owner).Forget(Tr.L("Fehlermeldung anzeigen"));
    }

    public static void OpenLogFolder()
    {
        try
        {
            // Created first so opening the folder works before anything has been logged.
            Directory.CreateDirectory(ErrorLog.LogDirectory);
            Process.Start(new ProcessStartInfo(ErrorLog.LogDirectory) { UseShellExecute = true });
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
        {
            ErrorLog.Write("Protokollordner öffnen", ex);
        }
    }

    public static void OpenDiscord() => OpenLink("https://discord.gg/example");

    public static void OpenBuyMeACoffee() => OpenLink("https://buymeacoffee.com/example");

    public static void OpenLink(string url)
    {
        try
        {
            // Shell execute lets the OS open the URL or folder with its default handler instead of
            // running it as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
        {
            ErrorLog.Write("Link öffnen: " + url, ex);
        }
    }

    /// <summary>Native message box for the case where Avalonia itself could not start.</summary>
    public static void ShowNative(string text, bool information = false)
    {
        // 0x40 and 0x10 are the Win32 information and error icon flags. Other systems get the text
        // on stderr.
        if (OperatingSystem.IsWindows())
            MessageBoxW(System.IntPtr.Zero, text, "WoT Replay Analyzer", information ? 0x40u : 0x10u);
        else
            System.Console.Error.WriteLine(text);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(System.IntPtr hWnd, string text, string caption, uint type);
}
