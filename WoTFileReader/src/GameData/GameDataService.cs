using System.Linq;
using WoTFileReader.ReplayData;
using WoTFileReader.Storage;

namespace WoTFileReader.GameData;

/// <summary>
/// Keeps the achievement table and the bonus-mode (event) table in the replay database
/// current with one local WoT installation. Called after every scan (cheap version check,
/// parse only on patch), the listed files are then exported from the game packages.
/// </summary>
public class GameDataService
{
    /// <summary>
    /// Holds the version key of the installation whose tables are stored; Refresh compares it with
    /// the installation's current key to skip a full parse.
    /// </summary>
    private const string VersionKey = "game_data_version";

    /// <summary>
    /// Assets for which neither a package nor a source file existed are remembered here —
    /// otherwise they would drive a package scan on every scan.
    /// The stored value is the game-version key followed by the list, so a patch
    /// invalidates the remembered paths.
    /// </summary>
    public const string MissingAssetsKey = "missing_assets";
    private readonly string iconDirectory;
    private readonly AssetPaths assetPaths;
    private readonly GameDataReader reader = new();

    public GameDataService(string? iconDirectory = null, AssetPaths? assetPaths = null)
    {
        this.iconDirectory = iconDirectory ?? Path.Combine(AppPaths.DataDirectory, "icons", "achievements");
        this.assetPaths = assetPaths ?? AssetPaths.Default;
    }

    /// <summary>Whether a full pass actually had package archives to read.</summary>
    public bool LastCheckOpenedPackages { get; private set; }

    /// <summary>
    /// Exports the efficiency icons and the listed vehicle and map images from the
    /// installation in <paramref name="gameDirectory"/>. A directory that is not an
    /// installation produces nothing and leaves the remembered missing list untouched.
    /// </summary>
    public int EnsureAssets(ReplayDatabase db, string? gameDirectory, IReadOnlyCollection<string>? paths = null)
    {
        // A missing or non-installation directory returns before the database is touched, so the
        // remembered missing list keeps its previous game version.
        if (!GameInstallLocator.IsInstallation(gameDirectory)) return 0;
        var (vehicles, maps) = db.GetAssetKeys(paths);
        try
        {
            var gameVersion = GameDataReader.GetVersionKey(gameDirectory!);
            // The stored value's first line is the game-version key and the rest are asset paths.
            // With no stored value, the array is empty and nothing counts as missing.
            var remembered = db.GetMeta(MissingAssetsKey)?.Split('\n') ?? [];
            // A different version key means a patch happened, so every asset is searched again
            // instead of trusting paths from the old client.
            var missing = remembered.Length > 0 && remembered[0] == gameVersion
                ? remembered.Skip(1) : [];

            // Disposing releases whatever package archives were opened during this pass.
            using var assets = new GameAssets(gameDirectory!, assetPaths, missing);
            int written = assets.EnsureEfficiencyIcons();
            foreach (var vehicle in vehicles)
            {
                written += assets.EnsureVehicle(vehicle);
                // A mode variant of a vehicle has no image of its own in the game
                // archive; the base vehicle's image is stored under the variant's name.
                if (!File.Exists(assetPaths.VehicleLarge(vehicle)))
                    written += assets.EnsureVehicleAs(VehicleNames.BaseTag(vehicle), vehicle);
            }
            foreach (var map in maps) written += assets.EnsureMap(map);
            // Only a pass that really opened packages knows what is missing. Otherwise the stored
            // list stays as it was.
            if (assets.Opened)
            {
                var entries = string.Join('\n', assets.Missing.Order(StringComparer.OrdinalIgnoreCase).Prepend(gameVersion));
                // Writing only on change avoids a database write on every scan when nothing new
                // turned up.
                if (entries != string.Join('\n', remembered))
                    db.SetMeta(MissingAssetsKey, entries);
            }
            // On the exception path this keeps its value from the previous call.
            LastCheckOpenedPackages = assets.Opened;
            return written;
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
        {
            // A broken game package must not stop the rest of the analysis — the vehicle
            // images are optional, the missing assets stay listed for the next try.
            ErrorLog.Write("Bilder aus der WoT-Installation entpacken", ex);
            return 0;
        }
    }

    /// <returns>What happened, for the status line in the main window.</returns>
    public GameDataStatus Refresh(ReplayDatabase db, string? gameDirectory)
    {
        // The first flag reports whether a table from an earlier read is still stored and usable.
        if (gameDirectory is null || !GameInstallLocator.IsInstallation(gameDirectory))
            return new(db.GetMeta(VersionKey) is not null, false,
                Localization.Tr.L("WoT-Installation nicht gefunden, Achievements und Modi ohne Namen"));
        // The cheap check: an equal version key means no patch since the last read, so nothing is
        // parsed.
        if (db.GetMeta(VersionKey) == GameDataReader.GetVersionKey(gameDirectory))
            return new(true, false, Localization.Tr.L("Spieldaten aktuell"));

        try
        {
            var snapshot = reader.Read(gameDirectory, iconDirectory);
            db.ReplaceGameData(snapshot);
            return new(true, true,
                Localization.Tr.L("Spieldaten aus {0} gelesen: {1} Achievements, {2} Modi",
                    gameDirectory, snapshot.Achievements.Count, snapshot.BonusTypes.Count));
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
        {
            // A patch changed the file format: the old table stays in the database and
            // unknown ids keep falling back to their raw names — analysis is not blocked.
            ErrorLog.Write("Spieldaten lesen aus " + gameDirectory, ex);
            // IO and access errors are shown as they are. Any other recoverable error is reported
            // as a likely format change.
            string summary = ex is IOException or UnauthorizedAccessException
                ? ErrorLog.Describe(ex) : Localization.Tr.L("vermutlich hat ein WoT-Patch das Dateiformat geändert – Details in logs/fehler.log");
            return new GameDataStatus(db.GetMeta(VersionKey) is not null, false,
                Localization.Tr.L("Spieldaten konnten nicht gelesen werden: {0}", summary));
        }
    }
}

/// <summary>
/// Finds a local World of Tanks installation: from the configured path, then by looking
/// for its directory structure in the replay folders and their parents, then at the
/// install records of the game center, the Windows uninstall entries, Steam libraries
/// and the usual folders on fixed drives.
/// </summary>
public static partial class GameInstallLocator
{
    /// Present in every client installation.
    private const string ScriptsPackage = "res/packages/scripts.pkg";

    /// <summary>A directory whose <c>res/packages/scripts.pkg</c> exists is usable.</summary>
    public static bool IsInstallation(string? directory) =>
        !string.IsNullOrWhiteSpace(directory) && File.Exists(Path.Combine(directory, ScriptsPackage));

    /// <summary>
    /// Where the installation that made a replay belongs, found from the recorded
    /// replay folder: the folder itself or one of its parents, otherwise the newest
    /// installation below it. IO and access failures read as not found.
    /// </summary>
    public static string? Resolve(string directory)
    {
        // Checks the directory itself and every parent up to the root before looking downward.
        for (var folder = new DirectoryInfo(directory); folder is not null; folder = folder.Parent)
            if (IsInstallation(folder.FullName)) return folder.FullName;
        // The lazy enumeration is consumed inside newest, still within this try, so errors during
        // the listing also end in null.
        try { return newest(Directory.EnumerateDirectories(directory)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Where the assets are read from: the configured path, then an installation
    /// containing one of the replay folders, otherwise the newest automatically found
    /// one, <c>null</c> when none is there.
    /// </summary>
    public static string? Find(string? configured, IEnumerable<string> replayFolders, IEnumerable<string>? automatic = null)
    {
        // A valid configured path wins even if an automatically found installation is newer.
        if (IsInstallation(configured)) return Path.GetFullPath(configured!);
        foreach (var replayFolder in replayFolders)
            for (var folder = new DirectoryInfo(replayFolder); folder is not null; folder = folder.Parent)
                if (IsInstallation(folder.FullName)) return folder.FullName;
        // Tests can pass their own candidates here instead of the machine's.
        return newest(automatic ?? AutomaticCandidates());
    }

    /// <summary>Offered by <see cref="Find"/>'s caller, split out so each source is testable on its own.</summary>
    public static IEnumerable<string> AutomaticCandidates()
    {
        // The game center's app records below the common application data folder.
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var gameCenter = Path.Combine(
            common, "Wargaming.net", "GameCenter", "apps");
        // The order of sources does not decide the result: newest ranks all candidates by write
        // time and drops duplicates.
        foreach (var installation in FromGameCenter(gameCenter)) yield return installation;
        foreach (var installation in fromUninstallEntries()) yield return installation;
        // Steam libraries, including those at custom locations named in libraryfolders.vdf.
        foreach (var library in SteamLibraries())
            yield return Path.Combine(library, "steamapps", "common", "World of Tanks");
        // The usual install folders on fixed drives, in a "Games" folder or the drive root.
        if (OperatingSystem.IsWindows()) foreach (var drive in DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed))
            foreach (var root in new[] { "Games", "" })
            {
                // Regional folders first, then the plain folder.
                foreach (var region in new[] { "EU", "NA", "ASIA", "RU" })
                    yield return Path.Combine(drive.RootDirectory.FullName, root, $"World_of_Tanks_{region}");
                // With the empty root this is the drive root itself, e.g. C:\World_of_Tanks.
                yield return Path.Combine(drive.RootDirectory.FullName, root, "World_of_Tanks");
            }
    }

    /// <summary>
    /// The game center's app records: the files in the <c>wot*</c> folders below
    /// <paramref name="appsDirectory"/>, each holding an install directory as its text.
    /// Unreadable records are skipped, not fatal.
    /// </summary>
    public static IEnumerable<string> FromGameCenter(string appsDirectory)
    {
        // Checking first avoids an exception when the game center is not installed.
        if (!Directory.Exists(appsDirectory)) return [];
        // ToList runs the query inside the try. A lazy result would throw after the catch had
        // already been left.
        try
        {
            // Installation records are a path; anything bigger is another file,
            // reading it would be for nothing.
            return Directory.EnumerateDirectories(appsDirectory, "wot*")
                .SelectMany(Directory.EnumerateFiles)
                .Select(file => new FileInfo(file))
                .Where(file => file.Length < 4096)
                .Select(file => File.ReadAllText(file.FullName).Trim())
                .Where(path => path.Length > 0 && path.IndexOfAny(Path.GetInvalidPathChars()) < 0)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// Library folders named by Steam's <c>libraryfolders.vdf</c>: every
    /// <c>"path"</c> entry, with the doubled backslashes of the VDF format undone.
    /// A missing or unreadable file contributes nothing.
    /// </summary>
    public static IEnumerable<string> FromSteamLibraryFile(string libraryFoldersVdf)
    {
        // A missing file gives an empty list without reaching the catch.
        if (!File.Exists(libraryFoldersVdf)) return [];
        try
        {
            // Example: the VDF text D:\\SteamLibrary becomes D:\SteamLibrary.
            return SteamPathPattern().Matches(File.ReadAllText(libraryFoldersVdf))
                .Select(m => m.Groups[1].Value.Replace(@"\\", @"\")).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// Captures the quoted value after "path" and whitespace. A value with an embedded quote ends
    /// at that quote.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("\"path\"\\s+\"([^\"]+)\"")]
    private static partial System.Text.RegularExpressions.Regex SteamPathPattern();

    /// <summary>
    /// Every Steam library folder of this machine: the existing Steam directories
    /// themselves, each followed by the libraries its VDF names.
    /// </summary>
    private static IEnumerable<string> SteamLibraries()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var steamRoots = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"),
            Path.Combine(home, ".steam", "steam"),
            Path.Combine(home, ".local", "share", "Steam"),
            Path.Combine(home, "Library", "Application Support", "Steam"),
        };
        // Each root comes before the libraries its VDF lists. A root listed again in its own VDF
        // is removed by Distinct in newest.
        return steamRoots
            .Where(root => root.Length > 0 && Directory.Exists(root))
            .SelectMany(root => FromSteamLibraryFile(Path.Combine(root, "steamapps", "libraryfolders.vdf"))
                .Prepend(root));
    }

    /// <summary>
    /// Install locations of the Windows uninstall records whose display name contains
    /// "World of Tanks". Nothing on non-Windows, and a registry hiccup must never cost
    /// the search its result.
    /// </summary>
    private static IEnumerable<string> fromUninstallEntries()
    {
        // Registry access exists only on Windows, so other systems return before touching it.
        if (!OperatingSystem.IsWindows()) return [];
        var found = new List<string>();
        try
        {
            // Both hives are read, current user first. Each opened key is disposed at the end of
            // its block.
            foreach (var hive in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
            using (var uninstall = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                if (uninstall is null) continue;
                foreach (var name in uninstall.GetSubKeyNames())
                using (var entry = uninstall.OpenSubKey(name))
                {
                    // The entry can be null when a key disappears between listing and opening.
                    if (entry?.GetValue("DisplayName") is not string display ||
                        !display.Contains("World of Tanks", StringComparison.OrdinalIgnoreCase)) continue;
                    // An empty InstallLocation names no folder and is skipped.
                    if (entry.GetValue("InstallLocation") is string location && location.Length > 0)
                        found.Add(location);
                }
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or
            UnauthorizedAccessException or IOException) { }
        // Locations collected before a registry error are still returned.
        return found;
    }

    /// <summary>
    /// Newest by <c>scripts.pkg</c>: more than one recognized installation can exist
    /// (different regions, several client versions), so the most recently updated one
    /// comes first.
    /// </summary>
    private static string? newest(IEnumerable<string> candidates) =>
        candidates.Where(IsInstallation).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(dir => File.GetLastWriteTimeUtc(Path.Combine(dir, ScriptsPackage)))
            .FirstOrDefault();
}
