/*
 * Copies vehicle, map and efficiency icon PNGs out of the game's gui*.pkg zip archives to the
 * target paths that AssetPaths gives. Each Ensure method passes extract a target path and an
 * ordered list of archive entry names. extract returns 1 only when it writes a file, so the sums
 * count newly written icons. The archives are opened on the first extract that needs them, and
 * their entries under gui/maps/icons/ are indexed once, so later lookups are only dictionary
 * checks. A miss is recorded in Missing, and keys passed in as knownMissing are skipped before any
 * archive is opened.
 */
namespace WoTFileReader.GameData;

using System.IO.Compression;

/// <summary>
/// Holt Panzer-, Karten- und Wirkungssymbole aus den Spielarchiven nach und prüft,
/// welche Pakete welche Namen tragen (einmal auflisten, dann nur noch prüfen).
/// </summary>
public sealed class GameAssets(string gameDirectory, AssetPaths paths, IEnumerable<string>? knownMissing = null) : IDisposable {
    private readonly AssetPaths paths = paths;
    private readonly string gameDirectory = gameDirectory;
    /// <summary>
    /// Only filled from the constructor, so misses found during this run are not skipped by
    /// extract; a repeated miss searches the index again.
    /// </summary>
    private readonly HashSet<string> knownMissing = new(knownMissing ?? [], StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set before the directory scan, so a second call to open returns at once even if the first
    /// scan threw.
    /// </summary>
    private bool opened;

    /// <summary>Namen der Wirkungssymbole.</summary>
    public static readonly string[] EfficiencyIcons = [
        "detection", "damage", "help", "module", "fire", "destruction",
        "armor", "stun", "ram", "capture", "defence", "immobilized"];

    private readonly List<ZipArchive> archives = [];
    /// <summary>
    /// When several packages hold the same name, TryAdd keeps the entry from the archive enumerated
    /// first.
    /// </summary>
    private readonly Dictionary<string, ZipArchiveEntry> entries = new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> Missing { get; } = new(knownMissing ?? [], StringComparer.OrdinalIgnoreCase);
    public bool Opened => opened;

    private void open() {
        if (opened) return;
        opened = true;
        foreach (string path in Directory.EnumerateFiles(Path.Combine(gameDirectory, "res", "packages"), "gui*.pkg")) {
            // Archives stay open because the indexed entries read from them; Dispose closes them.
            var archive = ZipFile.OpenRead(path);
            archives.Add(archive);
            foreach (var entry in archive.Entries)
                if (entry.FullName.StartsWith("gui/maps/icons/", StringComparison.Ordinal))
                    entries.TryAdd(entry.FullName, entry);
        }
    }

    /// <summary>Holt die beiden Panzer-Symbole.</summary>
    public int EnsureVehicle(string vehicleTag) => EnsureVehicleAs(vehicleTag, vehicleTag);

    /// <summary>
    /// Holt für einen Panzer die Bilder eines anderen Panzers.
    /// </summary>
    public int EnsureVehicleAs(string sourceTag, string targetTag) {
        // The source tag must look like "nation:name" with a non-empty nation; otherwise nothing
        // is extracted and 0 is returned.
        int colon = sourceTag.IndexOf(':');
        if (colon <= 0) return 0;
        string nation = sourceTag[..colon], name = sourceTag[(colon + 1)..];
        // Entry names come from sourceTag and target paths from targetTag, so the result is 0, 1
        // or 2. For example, "ussr:T-34" tries x380x304/t-34.png, then 420x307/t-34.png, then
        // ussr-T-34.png for the large image.
        return extract(paths.VehicleLarge(targetTag), $"gui/maps/icons/vehicle/x380x304/{name.ToLowerInvariant()}.png", $"gui/maps/icons/vehicle/420x307/{name.ToLowerInvariant()}.png", $"gui/maps/icons/vehicle/{nation}-{name}.png")
             + extract(paths.VehicleSmall(targetTag), $"gui/maps/icons/vehicle/small/{nation}-{name}.png", $"gui/maps/icons/vehicle/contour/{nation}-{name}.png");
    }

    /// <summary>
    /// The stats image is a fallback for both sizes, so the small and large targets can receive the
    /// same picture; returns 0 to 2.
    /// </summary>
    public int EnsureMap(string mapName) =>
        extract(paths.MapSmall(mapName), $"gui/maps/icons/map/stats/{mapName}.png", $"gui/maps/icons/map/small/{mapName}.png", $"gui/maps/icons/map/{mapName}.png")
      + extract(paths.MapLarge(mapName), $"gui/maps/icons/map/battleLoading/{mapName}.png", $"gui/maps/icons/map/stats/{mapName}.png");

    /// <summary>
    /// Returns the number of the twelve efficiency icons written in this call.
    /// </summary>
    public int EnsureEfficiencyIcons() {
        int extracted = 0;
        foreach (string name in EfficiencyIcons)
            extracted += extract(paths.Efficiency(name), $"gui/maps/icons/library/efficiency/48x48/{name}.png");
        return extracted;
    }

    private int extract(string target, params string[] candidates) {
        // The key combines the target with only the preferred candidate; it is the format stored
        // in Missing and matched against knownMissing.
        string key = target + "|" + candidates[0];
        // An existing target counts as done without opening archives, so the return value never
        // counts files that were already present.
        if (File.Exists(target) || knownMissing.Contains(key)) return 0;
        open();
        foreach (string candidate in candidates) {
            if (entries.TryGetValue(candidate, out var entry)) {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
                return 1;
            }
        }
        // Added only after every candidate failed.
        Missing.Add(key);
        return 0;
    }

    public void Dispose() { foreach (var archive in archives) archive.Dispose(); }
}
