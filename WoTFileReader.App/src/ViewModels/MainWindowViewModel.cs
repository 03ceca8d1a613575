using System.Collections.ObjectModel;
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WoTFileReader.GameData;
using WoTFileReader.Localization;
using WoTFileReader.Replay;
using WoTFileReader.ReplayData;
using WoTFileReader.Repos;
using WoTFileReader.Settings;
using WoTFileReader.Storage;
using WoTFileReader.Statistics;
using WoTFileReader.Theming;
using WoTFileReader.Watching;

namespace WoTFileReader.App.ViewModels;

/// <summary>
/// ViewModel of the main window: the import pipeline and the list of battles.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>How long <see cref="Dispose" /> waits for a running import to finish.</summary>
    internal static readonly TimeSpan ImportShutdownWait = TimeSpan.FromSeconds(5);

    private string gameDataNote;
    private CancellationTokenSource importCancellation;
    private bool rescanQueued;
    private bool assetsChecked;
    private bool disposed;
    private bool loadingSettings; //  true while the stored settings are applied at start
    private VehicleCompareViewModel compare;

    public ReplayListViewModel ReplayList { get; } = new();
    [ObservableProperty]
    private StatisticsViewModel statistics;
    public VehicleCatalogViewModel Vehicles { get; } = new();
    public HeatmapViewModel Heatmaps { get; } = new();

    public MainWindowViewModel()
    {
        // The watcher raises its events off the UI thread. Posting keeps Folders and the bound
        // properties on the UI thread.
        watcher.FilesChanged += files => Dispatcher.UIThread.Post(() =>
            ErrorReporter.Forget(importFilesAsync(files), Tr.L("Neue Replays importieren")));
        watcher.RescanNeeded += () => Dispatcher.UIThread.Post(rescanFolders);

        // A placeholder with no charts, so Statistics is never null before InitializeAsync
        // replaces it with the stored charts.
        Statistics = new StatisticsViewModel(Array.Empty<ChartDefinition>(), charts =>
        {
            settings.Charts = charts.ToList();
            saveSettings();
        }) { OpenBattle = openBattle };
    }

    /// <summary>Raised when the statistics ask to open a battle of the list.</summary>
    public event Action<ReplayRow> OpenBattleRequested;

    private void openBattle(long replayId)
    {
        var row = ReplayList.RowOf(replayId);
        if (row != null) OpenBattleRequested?.Invoke(row);
    }

    /// <summary>Der Vergleich zweier Fahrzeuge.</summary>
    public VehicleCompareViewModel Compare => compare ??= new VehicleCompareViewModel(Vehicles);

    /// <summary>The replay folders, in the order they were added.</summary>
    public ObservableCollection<string> Folders { get; } = new();

    /// <summary>The World of Tanks installation, or null while none was found.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GameDirectoryText), nameof(ShowGameDirectoryHint), nameof(HasGameDirectory))]
    private string gameDirectory;

    /// <summary>Set by the window from its folder picker.</summary>
    public Func<Task<IReadOnlyList<string>>> PickFolders { get; set; }

    /// <summary>Set by the window from its folder picker; returns a chosen directory.</summary>
    public Func<Task<string>> PickGameFolder { get; set; }

    public bool HasGameDirectory => GameDirectory != null;

    public string GameDirectoryText => GameDirectory ?? Tr.L("nicht gefunden");

    public bool HasNoFolders => Folders.Count == 0;

    /// <summary>
    /// Opens the database, loads the settings, finds the game and reads the folders. Called once
    /// by the window at start.
    /// </summary>
    public async Task InitializeAsync()
    {
        AppPaths.EnsureDataDirectory();
        // The check and any repair run on the thread pool so the window stays responsive at start.
        repairNote = await Task.Run(() => openOrRepairDatabase());
        if (repairNote != null) StatusText = repairNote;
        StartupLog.Current.Mark(repairNote == null ? "Datenbank geöffnet" : "Datenbank geöffnet und repariert");

        settings = settingsStore.Load();
        ReplayViewModel.StartSpeed = settings.ReplaySpeed;
        ReplayViewModel.SpeedChosen = speed =>
        {
            settings.ReplaySpeed = speed;
            saveSettings();
        };
        // A stored free camera is not restored; the replay starts in follow mode instead.
        ReplayViewModel.StartView = settings.ReplayView == CameraViewMode.Free ? CameraViewMode.Player : settings.ReplayView;
        ReplayViewModel.ViewChosen = view =>
        {
            settings.ReplayView = view;
            saveSettings();
        };
        ReplayViewModel.StartMinimapSize = settings.ReplayMinimapSize;
        ReplayViewModel.MinimapSizeChosen = size =>
        {
            settings.ReplayMinimapSize = size;
            saveSettings();
        };
        ReplayViewModel.StartOverlay = settings.ReplayOverlay ?? new ReplayOverlaySettings();
        ReplayViewModel.OverlayChosen = overlay =>
        {
            settings.ReplayOverlay = overlay;
            saveSettings();
        };

        Statistics = new StatisticsViewModel(settings.Charts, charts =>
        {
            settings.Charts = charts.ToList();
            saveSettings();
        }) { OpenBattle = openBattle };

        // While this is set, the change handlers do not save the settings back or restart the app
        // for values that were only loaded.
        loadingSettings = true;
        foreach (var folder in settings.ReplayFolders)
            Folders.Add(folder);
        WatchFolders = settings.WatchFolders;
        IsGameDirectoryHintDismissed = settings.GameDirectoryHintDismissed;
        SelectedGraphics = GraphicsChoices.First(c => c.Value == settings.Graphics3D);
        SelectedTheme = ThemeChoices.First(c => c.Value == settings.Theme);
        loadingSettings = false;
        // HasNoFolders is computed, so it is notified once after the folders are added.
        OnPropertyChanged(nameof(HasNoFolders));

        await locateGameAsync();
        StartupLog.Current.Mark("Spielordner gesucht: " + (GameDirectory ?? "nicht gefunden"));
        // The game's replay folder is only taken when the user has listed no folders, so a chosen
        // list is never extended.
        if (Folders.Count == 0 && GameDirectory != null && addGameReplayFolder())
            foldersChanged();

        await reloadViewsAsync();
        updateWatcher();
        StartupLog.Current.Mark("Ordnerüberwachung bereit: " + string.Join("; ", Folders));

        if (Folders.Count > 0)
        {
            await importFoldersAsync();
            StartupLog.Current.Mark("Import fertig");
        }

        // WhenAny waits for the statistics load but never rethrows its exception; that exception
        // is reported through ErrorReporter instead. If the list reload failed first,
        // statisticsLoad is still a completed task.
        await Task.WhenAny(statisticsLoad);
    }

    /// <summary>
    /// Opens the main database once; if it is corrupt, it is repaired. Returns the note for the
    /// status line, or null when the database opened without trouble.
    /// </summary>
    private string openOrRepairDatabase()
    {
        try
        {
            // Opening and closing once only detects corruption. Errors that are not corruption go
            // to the caller.
            new ReplayDatabase(AppPaths.DatabasePath).Dispose();
            return null;
        }
        catch (Exception ex) when (DatabaseRecovery.IsCorruption(ex))
        {
            try
            {
                var result = DatabaseRecovery.Repair(AppPaths.DatabasePath);
                // Reopening after the repair checks the result. A still-corrupt file or a locked
                // file ends in the message below instead of a crash.
                new ReplayDatabase(AppPaths.DatabasePath).Dispose();
                return result.Message;
            }
            catch (Exception repairError) when (repairError is IOException or UnauthorizedAccessException
                                                || DatabaseRecovery.IsCorruption(repairError))
            {
                return Tr.L("Die Datenbank ist beschädigt und konnte nicht repariert werden ({0}). ", repairError.Message)
                       + Tr.L("Bitte alle Programme schließen, die sie geöffnet haben, und die App neu starten.");
            }
        }
    }

    /// <summary>Adds replay folders chosen by the user and imports them.</summary>
    [RelayCommand]
    private async Task AddFolders()
    {
        if (PickFolders == null) return;

        var added = false;
        // Checking against Folders as it grows also drops duplicates within one pick.
        foreach (var folder in await PickFolders())
            if (!Folders.Contains(folder, ReplayFiles.PathComparer))
            {
                Folders.Add(folder);
                added = true;
            }

        if (!added) return;

        foldersChanged();
        if (GameDirectory == null) await locateGameAsync(); //  needed to translate vehicle ids
        await importFoldersAsync();
    }

    /// <summary>The selected folder, if any.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveFolderCommand))]
    private string selectedFolder;

    [RelayCommand(CanExecute = nameof(CanRemoveFolder))]
    private void RemoveFolder()
    {
        if (SelectedFolder == null) return;

        Folders.Remove(SelectedFolder);
        foldersChanged();
    }

    private bool CanRemoveFolder() => SelectedFolder != null;

    /// <summary>Point the app at a different World of Tanks installation.</summary>
    [RelayCommand]
    private async Task ChooseGameDirectory()
    {
        if (PickGameFolder == null || await PickGameFolder() is not { } chosen) return;

        // When no installation is found, the settings and GameDirectory stay unchanged.
        var found = GameInstallLocator.Resolve(chosen);
        if (found == null)
        {
            StatusText = Tr.L("In „{0}“ wurde keine World-of-Tanks-Installation gefunden (res/packages/scripts.pkg fehlt).", chosen);
            return;
        }

        settings.GameDirectory = found;
        GameDirectory = found;
        saveSettings();

        //  with an empty folder list, take the game's own replay folder
        if (Folders.Count == 0 && addGameReplayFolder())
            foldersChanged();

        if (Folders.Count > 0)
            await importFoldersAsync();
        else
            StatusText = Tr.L("WoT-Installation: {0}. Füge jetzt einen Replay-Ordner hinzu.", found);
    }

    /// <summary>
    /// Any value other than Medium or Low is labelled as High.
    /// </summary>
    private static string graphicsLabel(GraphicsQuality quality) => quality switch
    {
        GraphicsQuality.Medium => Tr.L("Mittel"),
        GraphicsQuality.Low => Tr.L("Niedrig"),
        _ => Tr.L("Hoch")
    };

    /// <summary>Ends the app and has it started again.</summary>
    private static void restart()
    {
        // Set before Shutdown so the restart request is in place when the app exits.
        Program.RestartAfterExit = true;
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    public bool IsGerman => Tr.Language == "de";

    public bool IsEnglish => Tr.Language == "en";

    /// <summary>Language choice; the app restarts to use it.</summary>
    [RelayCommand]
    private void SetLanguage(string language)
    {
        // Picking the current language does nothing; otherwise the choice is saved before the
        // restart.
        if (language == Tr.Language) return;

        settings.Language = language;
        saveSettings();
        restart();
    }
    public IReadOnlyList<Choice<GraphicsQuality?>> GraphicsChoices { get; } = new[]
    {
        new Choice<GraphicsQuality?>(null, Tr.L("Automatisch ({0})", graphicsLabel(GraphicsProfile.Suggest(Program.GraphicsAdapter)))),
        new Choice<GraphicsQuality?>(GraphicsQuality.High, graphicsLabel(GraphicsQuality.High)),
        new Choice<GraphicsQuality?>(GraphicsQuality.Medium, graphicsLabel(GraphicsQuality.Medium)),
        new Choice<GraphicsQuality?>(GraphicsQuality.Low, graphicsLabel(GraphicsQuality.Low))
    };
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowGameDirectoryHint))]
    private bool isGameDirectoryHintDismissed;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowGameDirectoryHint))]
    private bool gameDirectorySearched;
    public IReadOnlyList<Choice<AppTheme>> ThemeChoices { get; } = new[]
    {
        new Choice<AppTheme>(AppTheme.Dark, Tr.L("Dunkel")),
        new Choice<AppTheme>(AppTheme.Light, Tr.L("Hell")),
        new Choice<AppTheme>(AppTheme.Astolfo, "Astolfo"),
        new Choice<AppTheme>(AppTheme.Miku, "Miku")
    };

    /// <summary>True when the reminder banner is shown.</summary>
    public bool ShowGameDirectoryHint => GameDirectorySearched && GameDirectory == null && !IsGameDirectoryHintDismissed;

    /// <summary>Dismiss the reminder for good.</summary>
    [RelayCommand]
    private void DismissGameDirectoryHint()
    {
        IsGameDirectoryHintDismissed = true;
        settings.GameDirectoryHintDismissed = true;
        saveSettings();
    }

    /// <summary>
    /// Finds the World of Tanks installation – configured value first, then the replay folders,
    /// then the usual installation locations. Silent by design (the game is optional).
    /// </summary>
    private async Task locateGameAsync()
    {
        var configured = settings.GameDirectory;
        var folders = Folders.ToList();
        // The folders and the configured path are copied first, because the search runs off the UI
        // thread and must not read the collection.
        GameDirectory = await Task.Run(() => GameInstallLocator.Find(configured, folders, null));
        GameDirectorySearched = true;
    }

    /// <summary>Adds the game's own replay folder, if it exists and is not listed yet.</summary>
    private bool addGameReplayFolder()
    {
        // GameDirectory must be non-null here; both callers set or check it first.
        var replays = Path.Combine(GameDirectory, "replays");
        if (!Directory.Exists(replays)
            || Folders.Contains(replays, ReplayFiles.PathComparer))
            return false;

        Folders.Add(replays);
        return true;
    }

    [RelayCommand(CanExecute = nameof(CanImport))]
    private Task Import() => importFoldersAsync(true);

    private bool CanImport() => !IsImporting;

    [RelayCommand(CanExecute = nameof(IsImporting))]
    private void CancelImport() => importCancellation?.Cancel();

    /// <summary>True while an import is running.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelImportCommand))]
    private bool isImporting;

    /// <summary>True until the total replay count is known – then the bar is real.</summary>
    [ObservableProperty] private bool isProgressIndeterminate;

    /// <summary>Replays read so far.</summary>
    [ObservableProperty] private double progressValue;

    /// <summary>The status line under the replay bar.</summary>
    [ObservableProperty]
    private string statusText = Tr.L("Bereit");

    /// <summary>Watches the folders after a reading.</summary>
    [ObservableProperty]
    private bool watchFolders;

    [ObservableProperty]
    private double progressMaximum = 1;

    [ObservableProperty]
    private Choice<GraphicsQuality?> selectedGraphics;

    [ObservableProperty]
    private Choice<AppTheme> selectedTheme;

    private string repairNote;
    private bool repairedJustNow;
    private bool importChangedExtras;

    private readonly SettingsStore settingsStore = new();
    private readonly ExtractReplayData importer = new();
    private readonly GameDataService gameData = new();
    private readonly ReplayFolderWatcher watcher = new();
    private readonly ReplayQueries queries = new(AppPaths.DatabasePath);
    private readonly SemaphoreSlim importLock = new(1, 1);
    private readonly CancellationTokenSource shutdown = new();
    private Task runningImport = Task.CompletedTask;
    private Task statisticsLoad = Task.CompletedTask;

    private AppSettings settings = new();

    public BattleDetailsViewModel CreateBattleDetails(ReplayRow row)
    {
        var details = new BattleDetailsViewModel
        {
            Replay = new ReplayViewModel(row.Item.Path, GameDirectory, queries,
                                         GraphicsProfile.For(settings.Graphics3D ?? GraphicsProfile.Suggest(Program.GraphicsAdapter)))
        };
        ErrorReporter.Forget(details.LoadAsync(row, queries), Tr.L("Gefecht laden"));
        ErrorReporter.Forget(details.Replay.LoadAsync(), Tr.L("2D-Replay laden"));
        return details;
    }

    private void foldersChanged()
    {
        OnPropertyChanged(nameof(HasNoFolders)); //  computed, not observable
        saveSettings();
        updateWatcher();
    }

    /// <summary>
    /// Reads all replays in the folders. Can be repeated: already read replays are skipped, only
    /// the unread ones cost anything. They are read on the thread pool, so the window stays
    /// usable; only one import can run at a time.
    /// </summary>
    private Task importFoldersAsync(bool retryFailed = false)
    {
        // The folder list and the game path are copied on the UI thread; the worker only sees
        // these copies.
        var folders = Folders.ToList();
        if (folders.Count == 0)
        {
            StatusText = Tr.L("Füge zuerst einen Replay-Ordner hinzu.");
            return Task.CompletedTask;
        }

        // Missing folders only add a note to the status; the import still gets every folder.
        var missing = folders.Count(f => !Directory.Exists(f));
        var game = GameDirectory;

        return runImportAsync(
            Tr.L("Lese Replays…"),
            async (db, progress, ct) =>
            {
                var search = gameData.Refresh(db, game);
                // A note is kept only when the game data was re-read or is unavailable, so routine
                // checks add nothing to the status.
                gameDataNote = search.Refreshed || !search.Available ? search.Message : null;
                StartupLog.Current.Mark(search.Refreshed ? "Spieldaten neu gelesen" : "Spieldaten geprüft");

                var summary = await importer.ImportAsync(folders, recursive: true, storeRaw: false,
                                                         db, progress, ct, retryFailed);
                StartupLog.Current.Mark($"Replay-Ordner abgeglichen: {summary.Found} gefunden, {summary.Skipped} übersprungen, {summary.Ok} neu, {summary.Incomplete} ohne Ergebnis, {summary.Failed} scheiterten beim Lesen, {summary.KnownFailed} bekannt fehlerhaft, {summary.Removed} ohne Datei entfernt");

                var extracted = 0;
                // The pictures are checked at least once per session, and after that only when
                // replays or game data changed.
                if (summary.Changed || search.Refreshed || !assetsChecked)
                {
                    extracted = gameData.EnsureAssets(db, game, null);
                    assetsChecked = true;
                    StartupLog.Current.Mark($"Bilder geprüft: {extracted} neu entpackt");
                }
                //  new game data or pictures also need the views reloaded
                importChangedExtras = search.Refreshed || extracted > 0;

                return summary;
            },
            missing > 0 ? Tr.L(" · {0} Ordner nicht gefunden", missing) : "");
    }

    /// <summary>
    /// Reads the folders again when the watcher asks for it; at most one such rescan is queued.
    /// </summary>
    private void rescanFolders()
    {
        // At most one rescan is queued. The flag is reset on the UI thread by the continuation,
        // which also runs when the import fails or is cancelled, so it never stays stuck.
        if (rescanQueued || shutdown.IsCancellationRequested || Folders.Count == 0) return;

        rescanQueued = true;
        ErrorReporter.Forget(importFoldersAsync()
            .ContinueWith(_ => rescanQueued = false, TaskScheduler.FromCurrentSynchronizationContext()),
            Tr.L("Replay-Ordner abgleichen"));
    }

    /// <summary>
    /// Imports a batch of new replay files reported by the watcher; new files need no re-reading
    /// of the whole folder.
    /// </summary>
    private Task importFilesAsync(IReadOnlyList<FileInfo> files)
    {
        var game = GameDirectory;
        return runImportAsync(
            Tr.L("Neue Replays erkannt ({0})…", files.Count),
            async (db, progress, ct) =>
            {
                var summary = await importer.ImportFilesAsync(files, storeRaw: false, db, progress, ct);
                // Because of &&, pictures are only extracted when the import changed something,
                // and only for these files.
                importChangedExtras = summary.Changed
                                    && gameData.EnsureAssets(db, game, files.Select(f => f.FullName).ToList()) > 0;
                return summary;
            },
            "");
    }

    private async Task runImportAsync(string startText,
        Func<ReplayDatabase, IProgress<ImportProgress>, CancellationToken, Task<ImportSummary>> import, string suffix)
    {
        //  a second entry point waits its turn for the import to finish. The
        //  wait is cancellable, so that dispose can abandon the queue.
        try
        {
            await importLock.WaitAsync(shutdown.Token);
        }
        catch (OperationCanceledException)
        {
            // The semaphore was not acquired, so it must not be released; nothing else runs after
            // shutdown.
            return;
        }

        // Linked to the shutdown source, so Dispose cancels a running import as well; CancelImport
        // only cancels this one run.
        importCancellation = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);
        IsImporting = true;
        IsProgressIndeterminate = true;
        ProgressValue = 0;
        StatusText = startText;

        // Created on the UI thread, so its callback runs there and may set bound properties even
        // though the worker reports from the thread pool.
        var progress = new Progress<ImportProgress>(p =>
        {
            IsProgressIndeterminate = false;
            // A total of 0 gives a maximum of 1, so the bar shows 0 of 1 instead of an empty
            // range.
            ProgressMaximum = Math.Max(p.Total, 1);
            ProgressValue = p.Processed;
            StatusText = Tr.L("Lese Replays… {0:N0} / {1:N0} (übersprungen: {2:N0})", p.Processed, p.Total, p.Skipped);
        });

        var nothingChanged = false;
        var reimport = false;
        // The worker sets this field and it is read after the await, so it is cleared for each
        // run.
        importChangedExtras = false;
        try
        {
            var token = importCancellation.Token;
            // A token cancelled before the worker starts ends the run as cancelled; the catch
            // below handles that.
            var worker = Task.Run(async () =>
            {
                //  the worker uses a connection of its own
                using var db = new ReplayDatabase(AppPaths.DatabasePath);
                return await import(db, progress, token);
            }, token);
            // Kept so Dispose can wait for this worker.
            runningImport = worker;

            var summary = await worker;
            repairedJustNow = false; //  the database handled an import again, it is not broken

            nothingChanged = !summary.Changed && !importChangedExtras;

            var problems = summary.Failed + summary.KnownFailed;
            var removedNote = summary.Removed > 0 ? Tr.L(" · {0:N0} ohne Datei entfernt", summary.Removed) : "";
            // With nothing new, the count of already imported replays excludes the problem ones.
            // For example, 120 found with 2 failed and 3 known failed shows "115 bereits
            // importiert · 5 fehlerhaft".
            StatusText = (summary.Ok + summary.Incomplete + summary.NewlyFailed == 0
                             ? Tr.L("Keine neuen Replays · {0:N0} bereits importiert{1}", summary.Found - problems,
                                    (problems > 0 ? Tr.L(" · {0:N0} fehlerhaft", problems) : "") + removedNote + suffix)
                             : Tr.L("{0:N0} Replays importiert in {1:0.0} s", summary.Ok + summary.Incomplete, summary.Elapsed.TotalSeconds)
                               + Tr.L(" · {0:N0} ohne Ergebnis · {1:N0} fehlerhaft{2}", summary.Incomplete, problems,
                                      removedNote + suffix))
                         + (gameDataNote != null ? " · " + gameDataNote : "")
                         + (repairNote != null ? " · " + repairNote : "");
            // The repair note is shown with one import result, then dropped.
            repairNote = null;
        }
        catch (OperationCanceledException)
        {
            StatusText = Tr.L("Import abgebrochen. Bereits gelesene Replays wurden gespeichert.");
        }
        catch (Exception ex) when (DatabaseRecovery.IsCorruption(ex))
        {
            // A repair that succeeds asks for a full re-import. That import starts only after the
            // lock is released below.
            reimport = await repairDuringRunAsync();
        }
        catch (Exception ex)
        {
            StatusText = Tr.L("Import fehlgeschlagen: {0}", ex.Message);
        }
        finally
        {
            IsImporting = false;
            IsProgressIndeterminate = false;
            // Nulling the field makes a later CancelImport a no-op through the null-conditional
            // call.
            importCancellation.Dispose();
            importCancellation = null;
            // Released in finally so a failed or cancelled import never blocks the queue.
            importLock.Release();
        }

        if (shutdown.IsCancellationRequested) return; //  window closed – avoid further database work

        // Runs only after the finally block has released importLock: importFoldersAsync waits on
        // the same one-slot semaphore, which is not reentrant, so calling it while still holding
        // the lock would wait forever.
        if (reimport) await importFoldersAsync(); else if (!nothingChanged) await reloadViewsAsync();
    }

    private async Task reloadViewsAsync()
    {
        try
        {
            await ReplayList.ReloadAsync(queries);
            StartupLog.Current.Mark($"Replay-Liste geladen: {ReplayList.TotalCount} Einträge");
            statisticsLoad = reloadStatisticsAsync();
            ErrorReporter.Forget(statisticsLoad, Tr.L("Statistik laden"));
            ErrorReporter.Forget(Vehicles.ReloadAsync(queries, GameDirectory), Tr.L("Fahrzeugliste laden"));
        }
        catch (Exception ex) when (DatabaseRecovery.IsCorruption(ex))
        {
            StatusText = Tr.L("Die Datenbank ist beschädigt. Bitte die App neu starten – sie wird dann automatisch repariert.");
        }
    }

    private async Task reloadStatisticsAsync()
    {
        await Statistics.ReloadAsync(queries);
        StartupLog.Current.Mark($"Statistik geladen: {Statistics.Facts.Count} Gefechte");
        // The heatmaps are built from Statistics.Facts, so they load after the statistics.
        await Heatmaps.ReloadAsync(queries, Statistics.Facts, GameDirectory);
        StartupLog.Current.Mark("Heatmaps geladen");
    }

    /// <summary>
    /// An import hit broken data – repair and read the replays again.
    /// </summary>
    private async Task<bool> repairDuringRunAsync()
    {
        //  A second failure in a row, right after a repair, is not
        //  repaired again – then it ends here.
        if (repairedJustNow)
        {
            repairedJustNow = false;
            StatusText = Tr.L("Die Datenbank ist erneut beschädigt. Bitte die App neu starten.");
            return false;
        }
        try
        {
            // The repair and the reopen run off the UI thread. Reopening confirms the repaired
            // file can be used; if it is still corrupt, the catch below handles it.
            var result = await Task.Run(() =>
            {
                var repaired = DatabaseRecovery.Repair(AppPaths.DatabasePath);
                using var db = new ReplayDatabase(AppPaths.DatabasePath);
                return repaired;
            });

            repairNote = result.Message;
            StatusText = result.Message + Tr.L(" Lese Replays neu ein…");
            repairedJustNow = true;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   || DatabaseRecovery.IsCorruption(ex))
        {
            StatusText = Tr.L("Die Datenbank ist beschädigt. Bitte die App neu starten – sie wird dann automatisch repariert.");
            return false;
        }
    }

    private void updateWatcher()
    {
        // Subfolders are watched as well.
        if (WatchFolders) watcher.Watch(Folders, recursive: true);
        else watcher.Stop();
    }

    private void saveSettings()
    {
        try
        {
            // The folder list and the watch flag are copied from the live state on every save, so
            // callers only change the other fields.
            settings.ReplayFolders = Folders.ToList();
            settings.WatchFolders = WatchFolders;
            settingsStore.Save(settings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = Tr.L("Einstellungen konnten nicht gespeichert werden: {0}", ex.Message);
        }
    }

    partial void OnGameDirectoryChanged(string value)
    {
        // This also runs when the search at start sets the directory, so the vehicles and heatmaps
        // follow every change.
        Vehicles.SetGameDirectory(value, queries);
        VehicleWindowsGameChanged?.Invoke(value);
        Heatmaps.SetGameDirectory(value);
    }

    partial void OnWatchFoldersChanged(bool value)
    {
        if (loadingSettings) return;

        saveSettings();
        updateWatcher();
    }

    partial void OnSelectedGraphicsChanged(Choice<GraphicsQuality?> value)
    {
        // Applied even while loading, so the heatmaps use the stored quality; no choice means the
        // suggested profile.
        Heatmaps.Graphics = GraphicsProfile.For(value?.Value ?? GraphicsProfile.Suggest(Program.GraphicsAdapter));
        if (loadingSettings || value == null) return;

        settings.Graphics3D = value.Value;
        saveSettings();
    }

    partial void OnSelectedThemeChanged(Choice<AppTheme> value)
    {
        // Picking the theme already in use does not restart the app. Any other theme is saved
        // first, then applied by a restart.
        if (loadingSettings || value == null || value.Value == settings.Theme) return;

        settings.Theme = value.Value;
        saveSettings();
        restart();
    }

    public event Action<string> VehicleWindowsGameChanged;

    public VehicleDetailsViewModel CreateVehicleDetails(ArmorVehicleRow row)
    {
        var details = new VehicleDetailsViewModel();
        details.UseGameDirectory(GameDirectory);
        details.Show(row);
        return details;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;

        shutdown.Cancel(); //  wake both queues, and stop queueing for more imports
        watcher.Dispose();
        //  give a running import a moment to finish before the connection pools are cleared
        if (!runningImport.IsCompleted) Task.WhenAny(runningImport, Task.Delay(ImportShutdownWait)).Wait();
        Vehicles.Dispose();
        // Clearing the pools only after the import has ended or timed out closes pooled
        // connections that the import no longer needs.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
    }
}
