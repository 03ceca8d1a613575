using System.IO.Compression;
using WoTFileReader.Localization;

namespace WoTFileReader.GameData;

/// <summary>
/// Reads everything the program needs from one World of Tanks installation in a single pass: achievements from
/// the client's message catalogs, icons from its resource packages, and battle and bonus type names from the
/// menu catalogs.
/// </summary>
public partial class GameDataReader
{
    const string ScriptsPackage = "res/packages/scripts.pkg";
    const string RecordsModule = "scripts/common/dossiers2/custom/records.pyc";
    const string Texts = "res/text/lc_messages";
    const string BattleTypePrefix = "loading/battleTypes/";
    const string BonusTypePrefix = "bonusType/";
    const string ConstantsModule = "scripts/common/constants.pyc";

    public static int? TypeCompDescr(string? nation, long id)
    {
        var nationId = Array.IndexOf(Nations, nation);
        // Nation index goes in bits 4 and up, id in bits 8 and up. For example, id 1 in "germany"
        // (index 1) gives 256 + 16 + 1 = 273. An unknown or null nation gives null.
        return nationId < 0 ? null : (int)(id << 8) + (nationId << 4) + 1;
    }

    /// <summary>
    /// Ordered largest first, because Extract returns the first folder that holds the icon.
    /// </summary>
    static readonly string[] IconFolders = [
        "gui/maps/icons/achievement/48x48/",
        "gui/maps/icons/achievement/32x32/",
        "gui/maps/icons/achievement/",
    ];
    /// <summary>
    /// The position of each nation here is its nation index in TypeCompDescr, so reordering or
    /// inserting entries changes every computed id.
    /// </summary>
    static readonly string[] Nations = ["ussr", "germany", "usa", "china", "france", "uk", "japan", "czech",
        "sweden", "poland", "italy"];
    static readonly string[] VehicleClasses =
        ["lightTank", "mediumTank", "heavyTank", "AT-SPG", "SPG"];

    public static string GetVersionKey(string gameDirectory)
    {
        var info = new FileInfo(Path.Combine(gameDirectory, ScriptsPackage));
        // A size of 1000 gives "1000-<ticks>-f4". Any change to size, write time or FormatVersion
        // changes the key.
        return $"{info.Length}-{info.LastWriteTimeUtc.Ticks}-f{FormatVersion}";
    }

    // Bump when the reader, the assets it caches on disk, or the descriptions stored for replay change, so an
    // installation is re-read instead of reusing results an older version produced.
    const int FormatVersion = 4;

    public GameDataSnapshot Read(string gameDirectory, string iconDirectory)
    {
        var ids = readRecordIds(gameDirectory);
        var achievementCatalog = MoCatalog.LoadFile(Path.Combine(gameDirectory, Texts, "achievements.mo"));
        var menuCatalog = MoCatalog.LoadFile(Path.Combine(gameDirectory, Texts, "menu.mo"));
        Directory.CreateDirectory(iconDirectory);
        var achievements = new List<AchievementDefinition>();
        // Entries point into the open archives, so every Extract call must happen inside this
        // using block.
        using (var icons = new IconPackages(gameDirectory))
        {
            foreach (var (id, group, name) in ids)
            {
                var title = achievementCatalog.Get(name);
                // A blank title, or the catalog echoing the key back, means the record has no
                // text, and it is left out.
                if (string.IsNullOrWhiteSpace(title) || title == name)
                {
                    continue;
                }

                var description = achievementCatalog.Get(name + "_descr");
                var icon = icons.Extract(name, iconDirectory);
                achievements.Add(new AchievementDefinition(id, group, name, title, description, icon));
            }

            // The four Mark of Mastery levels are added apart from the record ids, titled from the text before
            // the colon in each level's info entry.
            for (var level = 1; level <= 4; level++)
            {
                var icon = $"markOfMastery{level}";
                var description = achievementCatalog.Get($"markOfMasteryContent/{level}/info");
                // Without a colon, the whole trimmed description becomes the tank name.
                var tankName = description?.Split(':')[0].Trim();
                var title = string.IsNullOrEmpty(tankName) ? icon : $"Mastery Badge: {tankName}";
                achievements.Add(new AchievementDefinition(
                    MasteryId(level), "markOfMastery", icon, title, description,
                    icons.Extract(icon, iconDirectory)));
            }
        }

        var battleTypes = new Dictionary<int, string>();
        var bonusTypeNames = new Dictionary<int, string>();
        var catalogs = new List<MoCatalog> { menuCatalog };
        foreach (var path in Directory.EnumerateFiles(Path.Combine(gameDirectory, Texts), "*menu.extend.mo"))
        {
            catalogs.Add(MoCatalog.LoadFile(path));
        }

        foreach (var (key, text) in catalogs.SelectMany(c => c.Entries))
        {
            // Texts holding "%(" are format templates rather than names, so they are not stored as
            // battle types.
            if (numbered(key, BattleTypePrefix) is { } mode &&
                !string.IsNullOrWhiteSpace(text) && !text.Contains("%("))
            {
                // menu.mo is read first, so an extend catalog with the same number replaces its
                // text.
                battleTypes[mode] = text.Trim();
                continue;
            }

            if (numbered(key, BonusTypePrefix) is { } bonus)
            {
                // Unlike battle types, bonus texts are kept even when blank.
                bonusTypeNames[bonus] = text;
            }
        }

        var bonusTypes = BonusTypeNames.Build(bonusTypeNames, readBonusTypeConstants(gameDirectory));
        var (vehicles, missions) = readItemDefinitions(gameDirectory);

        return new GameDataSnapshot(
            GetVersionKey(gameDirectory), achievements, battleTypes, bonusTypes, vehicles, missions);
    }

    /// <summary>
    /// "bonusType/12" gives 12. "bonusType/12/x" and any other prefix give null.
    /// </summary>
    static int? numbered(string key, string prefix) =>
        key.StartsWith(prefix, StringComparison.Ordinal) && int.TryParse(key.AsSpan(prefix.Length), out var value)
            ? value
            : null;

    /// <summary>
    /// Reads the bonus-type constants (ARENA_BONUS_TYPE) from the client's <c>constants.py</c>; null when the
    /// module is missing or the package cannot be read.
    /// </summary>
    static Dictionary<string, long>? readBonusTypeConstants(string gameDirectory)
    {
        // Only InvalidDataException becomes null. Other I/O errors still reach the caller.
        try
        {
            using var archive = ZipFile.OpenRead(Path.Combine(gameDirectory, ScriptsPackage));
            var entry = archive.GetEntry(ConstantsModule);
            if (entry is null)
            {
                return null;
            }

            using var stream = entry.Open();
            using var data = new MemoryStream();
            stream.CopyTo(data);
            return Py27Bytecode.ReadClassConstants(Py27Marshal.LoadPyc(data.ToArray()), "ARENA_BONUS_TYPE");
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// A Mark of Mastery level's id is its negated level.
    /// </summary>
    public static int MasteryId(int level) => -level;

    static List<(int Id, string Group, string Name)> readRecordIds(string gameDirectory)
    {
        // A missing records module fails the whole Read, whereas missing bonus constants only give
        // null.
        using var archive = ZipFile.OpenRead(Path.Combine(gameDirectory, ScriptsPackage));
        var entry = archive.GetEntry(RecordsModule)
            ?? throw new InvalidDataException(Tr.L("{0} nicht in scripts.pkg gefunden", RecordsModule));
        using var stream = entry.Open();
        using var data = new MemoryStream();
        stream.CopyTo(data);

        var code = Py27Marshal.LoadPyc(data.ToArray());
        var result = new List<(int, string, string)>();
        foreach (var (key, value) in Py27Bytecode.ReadDictLiteral(code, "RECORD_DB_IDS"))
        {
            // Keys that are not (group, name) pairs, or values that are not integers, are skipped.
            if (key is object[] { Length: 2 } pair && value is long id)
            {
                result.Add(((int)id, Py27Marshal.AsString(pair[0]), Py27Marshal.AsString(pair[1])));
            }
        }

        return result;
    }

    /// <summary>
    /// The vehicles of every nation's list.xml (tag, tier, class, names, TypeCompDescr) and the missions, with
    /// their "#catalog:key" names resolved from the message catalogs.
    /// </summary>
    static (IReadOnlyList<VehicleDefinition> vehicles, IReadOnlyList<MissionDefinition> missions) readItemDefinitions(string gameDirectory)
    {
        var catalogs = new Dictionary<string, MoCatalog?>(StringComparer.Ordinal);
        MoCatalog? catalog(string name)
        {
            if (!catalogs.TryGetValue(name, out var mo))
            {
                var path = Path.Combine(gameDirectory, Texts, name + ".mo");
                catalogs[name] = mo = File.Exists(path) ? MoCatalog.LoadFile(path) : null;
            }
            return mo;
        }
        // "#germany_vehicles:G04_PzVI_Tiger_I" is looked up in germany_vehicles.mo; text without a catalog
        // reference is returned as it is.
        string? text(string? reference)
        {
            var separator = reference?.IndexOf(':') ?? -1;
            return separator < 2 || reference![0] != '#'
                ? reference
                : catalog(reference[1..separator])?.Get(reference[(separator + 1)..]);
        }

        using var archive = ZipFile.OpenRead(Path.Combine(gameDirectory, ScriptsPackage));
        var vehicles = new List<VehicleDefinition>();
        foreach (var nation in Nations)
        {
            var entry = archive.GetEntry($"scripts/item_defs/vehicles/{nation}/list.xml");
            if (entry is null)
            {
                continue;
            }

            using var stream = entry.Open();
            using var data = new MemoryStream();
            stream.CopyTo(data);
            foreach (var item in PackedXml.Parse(data.ToArray()).Children)
            {
                // Entries without an id or a class word among their tags are no vehicles.
                var vehicleClass = item.ChildText("tags")?.Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault(VehicleClasses.Contains);
                if (item.Child("id")?.Value is not { } id || vehicleClass is null)
                {
                    continue;
                }

                var name = text(item.ChildText("userString")?.Trim()) ?? item.Name;
                var tier = item.Child("level")?.Value is { } level ? Convert.ToInt32(level, System.Globalization.CultureInfo.InvariantCulture) : 0;
                vehicles.Add(new VehicleDefinition(nation + ":" + item.Name, nation, tier, vehicleClass, name,
                    text(item.ChildText("shortUserString")?.Trim()) ?? name,
                    TypeCompDescr(nation, Convert.ToInt64(id, System.Globalization.CultureInfo.InvariantCulture))));
            }
        }

        return (vehicles, MissionReader.Read(archive, text, catalog("personal_missions_details")));
    }

    /// <summary>The achievement icons found in the installation's gui packages, kept open until disposed.</summary>
    sealed class IconPackages : IDisposable
    {
        readonly List<ZipArchive> archives = new();
        readonly Dictionary<string, ZipArchiveEntry> entries = new(StringComparer.Ordinal);

        public IconPackages(string gameDirectory)
        {
            foreach (var path in Directory.EnumerateFiles(Path.Combine(gameDirectory, "res", "packages"), "gui*.pkg"))
            {
                var archive = ZipFile.OpenRead(path);
                archives.Add(archive);
                foreach (var entry in archive.Entries)
                {
                    if (entry.FullName.StartsWith("gui/maps/icons/achievement/", StringComparison.Ordinal))
                    {
                        // When several gui packages hold the same path, the first package
                        // enumerated keeps it.
                        entries.TryAdd(entry.FullName, entry);
                    }
                }
            }
        }

        /// <summary>Writes the largest icon found for <paramref name="name"/> and returns its path, or null.</summary>
        public string? Extract(string name, string targetDirectory)
        {
            foreach (var folder in IconFolders)
            {
                if (entries.TryGetValue(folder + name + ".png", out var entry))
                {
                    var target = Path.Combine(targetDirectory, name + ".png");
                    // The icon is named after the achievement alone, whichever folder it came
                    // from, and overwrites any earlier copy.
                    entry.ExtractToFile(target, true);
                    return target;
                }
            }

            return null;
        }

        public void Dispose()
        {
            foreach (var archive in archives)
            {
                archive.Dispose();
            }
        }
    }
}
