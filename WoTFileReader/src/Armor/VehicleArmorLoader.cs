/*
 * Loads a vehicle's data from the game's res/packages folder: armor plates with their thickness
 * and kind, the textured visual model, technical specs, equipment, crew, names and GUI images.
 * Definitions come as packed XML from scripts.pkg, which stays open for the loader's lifetime.
 * Models, collision files and textures are found through a path index over all .pkg archives; the
 * index is built lazily and shared between loaders through a weak reference. parts() resolves the
 * hull, chassis, turret and gun for a tag and loadout and places them; Load and LoadVisual both
 * build on it. Parsed XML, catalogs and opened archives are cached per instance, and Dispose
 * closes every archive the loader opened.
 */
using System.Globalization;
using System.Numerics;
using System.IO.Compression;
using System.Text.RegularExpressions;
using WoTFileReader.GameData;

using WoTFileReader.Localization;
namespace WoTFileReader.Armor;

/// <summary>Liest die Panzerungsplatten eines Fahrzeugs aus res/packages.</summary>
public sealed class VehicleArmorLoader : IDisposable
{
    /// <summary>
    /// Maps the crew names used in vehicle XML to CrewRole values. GetCrewRoles matches both the
    /// seat's element name and each space-separated word of its value against these keys, with
    /// exact case.
    /// </summary>
    private static readonly Dictionary<string, CrewRole> CrewRoleNames = new(StringComparer.Ordinal)
    {
        ["commander"] = CrewRole.Commander,
        ["gunner"] = CrewRole.Gunner,
        ["driver"] = CrewRole.Driver,
        ["radioman"] = CrewRole.Radioman,
        ["loader"] = CrewRole.Loader,
    };
    /// <summary>Nationen-Verzeichnisse des Spiels, nach Nationskennung geordnet.</summary>
    private static readonly string[] Nations =
    {
        "ussr", "germany", "usa", "china", "france", "uk", "japan", "czech", "sweden", "poland", "italy",
    };

    /// <summary>Geteilte Dateizuordnungen je Paketstand; nur schwach gehalten.</summary>
    private static readonly Dictionary<string, WeakReference<Dictionary<string, (string Package, string Entry)>>> sharedIndexes = new();
    /// <summary>
    /// Lock guarding sharedIndexes, since loaders on different threads may build or reuse the index
    /// at the same time.
    /// </summary>
    private static readonly object indexGate = new();
    /// <summary>
    /// The res/packages folder; every .pkg lookup and the text catalog path are resolved relative
    /// to it.
    /// </summary>
    private readonly string packagesDirectory;
    /// <summary>
    /// scripts.pkg, opened in the constructor and disposed in Dispose; every item_defs lookup reads
    /// from it.
    /// </summary>
    private readonly ZipArchive scripts;
    /// <summary>
    /// Archives opened on demand by readPackageFile and guiImage, keyed by full package path; they
    /// stay open until Dispose.
    /// </summary>
    private readonly Dictionary<string, ZipArchive> openPackages = new();
    /// <summary>
    /// Path-to-package map, filled by buildIndex on first use; the keys compare without regard to
    /// case.
    /// </summary>
    private Dictionary<string, (string Package, string Entry)>? fileIndex;
    private PackedXmlNode? optionalDevices;
    private PackedXmlNode? supplySlotTypes;
    private EquipmentUsageFiles? deviceUsage;
    /// <summary>
    /// Set after the first GetEquipment call so the equipment files are read once, even when they
    /// are missing and the fields stay null.
    /// </summary>
    private bool equipmentRead;

    /// <summary>
    /// Results of parts() keyed by tag and loadout, so Load, GetMounting and LoadVisual for the
    /// same selection reuse one placement.
    /// </summary>
    private readonly Dictionary<(string, VehicleLoadout), VehicleParts> vehicles = new();
    /// <summary>
    /// Parsed vehicle definition files by tag; only successful parses are stored.
    /// </summary>
    private readonly Dictionary<string, PackedXmlNode> vehicleXml = new();
    private const string ArtefactFolder = "gui/maps/icons/artefact/";
    private const string VehicleFolder = "gui/maps/icons/vehicle/";
    private const string SkillFolder = "gui/maps/icons/tankmen/skills/big/";

    /// <summary>
    /// Parsed list.xml and components files by archive path. A missing file is stored as null so it
    /// is not looked up again.
    /// </summary>
    private readonly Dictionary<string, PackedXmlNode> componentXml = new();
    /// <summary>
    /// Text catalogs by name; a missing .mo file is cached as null.
    /// </summary>
    private readonly Dictionary<string, MoCatalog> catalogs = new();
    /// <summary>Maximale Texturgröße in Pixeln.</summary>
    int textureLimit = 1024;
    /// <summary>Fertigkeiten aus tankmen.xml.</summary>
    IReadOnlyList<CrewSkill>? crewSkills;
    /// <summary>
    /// Class and tier per tag, built once by GetVehicleKinds.
    /// </summary>
    Dictionary<string, VehicleKindInfo>? vehicleKinds;
    /// <summary>
    /// mechanics nodes by the trimmed vehicleType text, built once by mechanicsOf.
    /// </summary>
    Dictionary<string, PackedXmlNode>? mechanics;
    /// <summary>
    /// Degrees in a full turn; GetOwnParts compares the turret yaw span against it.
    /// </summary>
    const double FullCircle = 360;
    /// <summary>Ob die hochauflösenden Texturen verwendet werden sollen.</summary>
    private bool useHd;
    /// <summary>Ob bei einem Laden <i>tatsächlich</i> hochauflösende Texturen verwendet wurden.</summary>
    private bool usedHd;

    /// <summary>
    /// Opens scripts.pkg at once, so a missing game folder or package fails here rather than on a
    /// later call.
    /// </summary>
    public VehicleArmorLoader(string gameDirectory)
    {
        // gameDirectory/res/packages; text() climbs one level from here to res/text.
        packagesDirectory = Path.Combine(gameDirectory, "res", "packages");
        scripts = ZipFile.OpenRead(Path.Combine(packagesDirectory, "scripts.pkg"));
    }

    /// <summary>Lädt die Platten eines Fahrzeugs vom Chassis bis zum Geschützlauf; ohne Ausstattung die Grundfahrzeugwerte.</summary>
    public VehicleArmorModel Load(string vehicleTag, VehicleLoadout? loadout = null)
    {
        // Placement comes from the cache, so a repeated Load for the same tag and loadout reuses
        // the hull, turret and gun choice and pivots.
        var parts = this.parts(vehicleTag, loadout);
        var plates = new List<ArmorPlate>();
        foreach (var (part, module, position) in parts.Parts)
        {
            // Each part's collision pieces are moved by that part's position, so every plate ends
            // up in one model space with the hull at the origin.
            addPart(plates, part, module, position);
        }
        // Primary armor lists come from the hull and, if one was chosen, the turret; a vehicle
        // without a turret gets an empty list.
        return new VehicleArmorModel(
            vehicleTag, plates,
            primaryArmor(parts.Hull), parts.Turret != null ? primaryArmor(parts.Turret) : [],
            parts.TurretPivot, parts.GunPivot);
    }

    /// <summary>Ermittelt das Fahrzeug zu einem Kurzkürzel.</summary>
    public string? ResolveTag(string vehicleTag)
    {
        // A tag is nation:vehicle; with no colon, or a colon in first place, there is no nation
        // and no candidate.
        var separator = vehicleTag.IndexOf(':');
        if (separator <= 0)
        {
            return null;
        }
        var candidate = vehicleTag;
        // Tries at most three names, cutting the last underscore suffix each time: "n:A_B_C" tries
        // n:A_B_C, then n:A_B, then n:A.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // A candidate counts as found when scripts.pkg holds its definition file under the
            // nation's folder.
            if (scripts.GetEntry($"scripts/item_defs/vehicles/{candidate[..separator]}/{candidate[(separator + 1)..]}.xml") != null)
            {
                return candidate;
            }
            var cut = candidate.LastIndexOf('_');
            // Stops when no underscore is left after the colon, so cutting never reaches the
            // nation part.
            if (cut <= separator)
            {
                return null;
            }
            candidate = candidate[..cut];
        }
        return null;
    }

    /// <summary>Lager der ausgestatteten Wanne im Modellraum.</summary>
    public VehicleMounting GetMounting(string vehicleTag, VehicleLoadout? loadout = null)
    {
        var parts = this.parts(vehicleTag, loadout);
        // The chassis position is stored as minus hullPosition, so its negation below gives the
        // hull's offset on the chassis; without a chassis this falls back to zero.
        var chassis = parts.Parts.Where(p => p.Part == ArmorPart.Chassis).Select(p => (Vector3?)p.Position).FirstOrDefault();
        var depression = 0.0;
        var elevation = 0.0;
        // Gun angles are optional here. A recoverable error while reading specs leaves elevation
        // and depression at 0, and the mounting is still returned.
        try
        {
            var specs = GetSpecs(vehicleTag, loadout);
            elevation = specs.Elevation.Max;
            depression = specs.Depression.Max;
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
        {
        }
        return new VehicleMounting(parts.TurretPivot, parts.GunPivot, -(chassis ?? Vector3.Zero), elevation, depression);
    }

    /// <summary>Technische Werte, auf Wunsch mit <paramref name="modifiers"/>.</summary>
    public VehicleSpecs GetSpecs(string vehicleTag, VehicleLoadout? loadout = null, SpecModifiers? modifiers = null)
    {
        // The list.xml entry holds the price; it is null when the tag has no colon or is not
        // listed, and ReadPrice gets that null as well.
        var entry = listEntry(vehicleTag);
        var price = VehicleSpecsReader.ReadPrice(entry);
        // Specs are read from the vehicle file, using components looked up by name under the
        // nation's components folder, and text() to resolve display names.
        var specs = VehicleSpecsReader.Read(vehicleRoot(vehicleTag), file => component(vehicleTag, file), text, loadout, modifiers);
        // Mechanics are applied after the base specs, and the price fields are set last, so they
        // always come from the list entry.
        return VehicleSpecsReader.ApplyMechanics(specs, mechanicsOf(vehicleTag), text) with
        {
            BuyPrice = price.Price,
            BuyPriceIsGold = price.Gold,
            NotForSale = !price.InShop,
        };
    }

    /// <summary>Ausstattung, Bestände, Bonus-Ausrüstung und EKP eines Fahrzeugs (verlustlos).</summary>
    public VehicleEquipmentOptions GetEquipment(string vehicleTag)
    {
        // The three assistance files and the two common XML files are read on the first call only
        // and then shared by all vehicles.
        if (!equipmentRead)
        {
            optionalDevices = readEntry(scripts, "scripts/item_defs/vehicles/common/optional_devices.xml") is { } od
                ? PackedXml.Parse(od) : null;
            supplySlotTypes = readEntry(scripts, "scripts/item_defs/vehicles/common/supply_slot_types.xml") is { } sst
                ? PackedXml.Parse(sst) : null;
            deviceUsage = new EquipmentUsageFiles(
                assistanceText("optional_devices_usage.csv"),
                assistanceText("optional_devices_usage_legendary.csv"),
                assistanceText("optional_devices_fallback_usage.xml"));
            equipmentRead = true;
        }
        // Without optional_devices.xml there is nothing to match against, so every vehicle gets
        // the empty option set.
        return optionalDevices == null
            ? VehicleEquipmentOptions.Empty
            : EquipmentReader.Read(optionalDevices, vehicleRoot(vehicleTag), listEntry(vehicleTag),
                supplySlotTypes, text, vehicleTag, deviceUsage);
    }

    /// <summary>Sucht ein GUI-Bild in den gui-Paketen; die Bildliste wird einmal je Lader erstellt.</summary>
    private byte[]? guiImage(params string[] candidates)
    {
        // Die GUI-Pakete enthalten weit mehr als die gebrauchten Bilder; die
        // Artikel-, Fahrzeug- und Fertigkeitsbilder einmalig listen, statt jede Datei zu öffnen.
        if (guiImages == null)
        {
            // The index is built once per loader and compares without regard to case, so image
            // names differ from the archives only in letter case still match.
            guiImages = new(StringComparer.OrdinalIgnoreCase);
            foreach (var package in Directory.EnumerateFiles(packagesDirectory, "gui*.pkg"))
            {
                // Archives used only for listing are closed right away; the one holding a found
                // image is reopened and kept in openPackages.
                using var archive = ZipFile.OpenRead(package);
                foreach (var entry in archive.Entries.Where(e =>
                    e.Name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                    && (e.FullName.StartsWith(ArtefactFolder, StringComparison.OrdinalIgnoreCase)
                        || e.FullName.StartsWith(VehicleFolder, StringComparison.OrdinalIgnoreCase)
                        || e.FullName.StartsWith(SkillFolder, StringComparison.OrdinalIgnoreCase))))
                {
                    // TryAdd keeps the first gui package, in enumeration order, that lists a path.
                    guiImages.TryAdd(entry.FullName, (package, entry.FullName));
                }
            }
        }
        // Candidates are tried in the given order, and the first one present in the index is read;
        // later candidates are ignored even if the read returns null.
        foreach (var candidate in candidates)
        {
            if (guiImages.TryGetValue(candidate, out var location))
            {
                if (!openPackages.TryGetValue(location.Package, out var archive))
                {
                    openPackages[location.Package] = archive = ZipFile.OpenRead(location.Package);
                }
                return readEntry(archive, location.Entry);
            }
        }
        return null;
    }

    /// <summary>
    /// Built lazily by guiImage; holds only PNGs under the artefact, vehicle and big skill icon
    /// folders.
    /// </summary>
    private Dictionary<string, (string Package, string Entry)>? guiImages;

    /// <summary>
    /// Looks up SkillFolder + name + ".png"; a skill without an icon in the gui packages gives
    /// null.
    /// </summary>
    public byte[]? GetSkillIcon(string skill) =>
        guiImage(SkillFolder + skill + ".png");

    /// <summary>Fertigkeiten aus tankmen.xml.</summary>
    public IReadOnlyList<CrewSkill> GetCrewSkills() =>
        crewSkills ??= readEntry(scripts, "scripts/item_defs/tankmen/tankmen.xml") is { } bytes
            ? CrewSkillReader.Read(PackedXml.Parse(bytes), text)
            : [];

    /// <summary>Verbandsmitglieder eines Fahrzeugs, je einmal, in fester Reihenfolge.</summary>
    public IReadOnlyList<CrewRole> GetCrewRoles(string vehicleTag)
    {
        // A set, so a role named by several seats is listed once.
        var found = new HashSet<CrewRole>();
        foreach (var member in vehicleRoot(vehicleTag).Child("crew")?.Children ?? [])
        {
            // Both the words of the seat's value and the seat's own name count, so a seat named
            // gunner whose value also says loader yields two roles.
            foreach (var token in (member.Value?.ToString() ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Append(member.Name))
            {
                if (CrewRoleNames.TryGetValue(token, out var role))
                {
                    found.Add(role);
                }
            }
        }
        // Output order follows Enum.GetValues, not the XML, so the order is the same for every
        // vehicle.
        return Enum.GetValues<CrewRole>().Where(found.Contains).ToList();
    }

    /// <summary>
    /// Looks up ArtefactFolder + icon + ".png".
    /// </summary>
    public byte[]? GetEquipmentIcon(string icon) =>
        guiImage(ArtefactFolder + icon + ".png");

    /// <summary>Bild eines Fahrzeugs aus gui/maps/icons/vehicle.</summary>
    public byte[]? GetVehicleImage(string vehicleTag)
    {
        // Without a nation part there is no image to look up.
        var separator = vehicleTag.IndexOf(':');
        if (separator <= 0)
        {
            return null;
        }
        var nation = vehicleTag[..separator];
        var vehicle = vehicleTag[(separator + 1)..];
        // The size-specific folders are tried with the lower-cased name first, then the
        // nation-vehicle file name under the vehicle folder itself.
        var key = vehicle.ToLowerInvariant();
        return guiImage($"{VehicleFolder}x190x152/{key}.png", $"{VehicleFolder}x380x304/{key}.png",
            $"{VehicleFolder}{nation}-{vehicle}.png");
    }

    /// <summary>Klasse und Stufe je Fahrzeugkürzel, aus den Nations-Verzeichnissen des Spiels.</summary>
    public IReadOnlyDictionary<string, VehicleKindInfo> GetVehicleKinds()
    {
        // Built once; scans each nation's list.xml from the Nations array.
        if (vehicleKinds == null)
        {
            vehicleKinds = new Dictionary<string, VehicleKindInfo>(StringComparer.Ordinal);
            foreach (var nation in Nations)
            {
                var file = "scripts/item_defs/vehicles/" + nation + "/list.xml";
                // Uses the same componentXml cache as listEntry, so the list files are parsed once
                // in total.
                if (!componentXml.TryGetValue(file, out var root))
                {
                    componentXml[file] = root = readEntry(scripts, file) is { } bytes ? PackedXml.Parse(bytes) : null;
                }
                // Only children that have a tags node count as vehicles; a missing list file adds
                // nothing.
                foreach (var vehicle in root?.Children.Where(c => c.Child("tags") != null) ?? [])
                {
                    // Keys use the nation:name form of the other public methods.
                    vehicleKinds[nation + ":" + vehicle.Name] = VehicleKinds.Classify(vehicle);
                }
            }
        }
        return vehicleKinds;
    }

    /// <summary>Mechanik eines Fahrzeugs aus vehicle_mechanics.xml.</summary>
    private PackedXmlNode? mechanicsOf(string vehicleTag)
    {
        // vehicle_mechanics.xml is parsed once into a map; a missing file leaves the map empty,
        // and every lookup then returns null.
        if (mechanics == null)
        {
            mechanics = new Dictionary<string, PackedXmlNode>(StringComparer.Ordinal);
            if (readEntry(scripts, "scripts/item_defs/vehicles/common/vehicle_mechanics.xml") is { } bytes)
            {
                foreach (var entry in PackedXml.Parse(bytes).Children.Where(c => c.Name == "vehicle"))
                {
                    // Only vehicle entries with a non-blank vehicleType and a mechanics node go
                    // in; TryAdd keeps the first entry for a repeated type.
                    var type = entry.ChildText("vehicleType")?.Trim();
                    if (type is { Length: > 0 } && entry.Child("mechanics") is { } mechanic)
                    {
                        mechanics.TryAdd(type, mechanic);
                    }
                }
            }
        }
        // Lookup uses the exact tag string, with ordinal comparison.
        return mechanics.GetValueOrDefault(vehicleTag);
    }

    /// <summary>
    /// Finds the vehicle's node in its nation's list.xml by the part after the colon; gives null
    /// without a colon or when the entry is missing.
    /// </summary>
    private PackedXmlNode? listEntry(string vehicleTag)
    {
        var separator = vehicleTag.IndexOf(':');
        if (separator < 0)
        {
            return null;
        }
        var file = "scripts/item_defs/vehicles/" + vehicleTag[..separator] + "/list.xml";
        if (!componentXml.TryGetValue(file, out var root))
        {
            componentXml[file] = root = readEntry(scripts, file) is { } bytes ? PackedXml.Parse(bytes) : null;
        }
        return root?.Child(vehicleTag[(separator + 1)..]);
    }

    /// <summary>Anzeigename eines Fahrzeugs aus dem Listeneintrag.</summary>
    public string GetVehicleName(string vehicleTag) =>
        text(listEntry(vehicleTag)?.ChildText("userString")?.Trim()) ?? vehicleTag[(vehicleTag.IndexOf(':') + 1)..];

    /// <summary>Modulbezeichnungen und Geschützstufen, wie in der Assembly-Ansicht.</summary>
    public VehicleModules GetModules(string vehicleTag) =>
        VehicleSpecsReader.ReadModules(vehicleRoot(vehicleTag), file => component(vehicleTag, file), text);

    /// <summary>Besatzungssitze in der Reihenfolge des Fahrzeugs, und ob der Turm
    /// laut turretYawLimits einen vollen Kreis überstreicht.</summary>
    public (IReadOnlyList<string> Crew, bool FullTurretRotation) GetOwnParts(string vehicleTag)
    {
        // Throws like vehicleRoot when the definition file is missing.
        var root = vehicleRoot(vehicleTag);
        List<string> crew = [];
        Dictionary<string, int> ordinal = new();
        foreach (var seat in root.Child("crew")?.Children ?? [])
        {
            // Counts each seat name as it appears, so gunner, loader, loader become gunner1,
            // loader1, loader2; commander and driver keep their plain name.
            ordinal[seat.Name] = ordinal.GetValueOrDefault(seat.Name) + 1;
            crew.Add(seat.Name is "commander" or "driver" ? seat.Name : seat.Name + ordinal[seat.Name]);
        }
        // Reads turretYawLimits from the last gun of the last turret; a value that does not parse
        // becomes NaN.
        var yaw = root.Child("turrets0")?.Children.LastOrDefault()?.Child("guns")?.Children.LastOrDefault()
            ?.ChildText("turretYawLimits")?.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(v => double.TryParse(v, CultureInfo.InvariantCulture, out var d) ? d : double.NaN).ToList();
        // A full turn is assumed unless exactly two limits span less than 360: "-90 90" spans 180,
        // so this gives false; "-180 180" spans 360, and a missing or NaN limit gives true.
        return (crew, yaw is not { Count: 2 } || !(yaw[1] - yaw[0] < FullCircle));
    }

    /// <summary>Namen eigener Geschosse (Laden) und Bonus-Ausrüstung (Reparatursatz …)
    /// des eigenen Fahrzeugs, je Nationskürzel im Eintrag.</summary>
    public OwnVehicleNames GetOwnVehicleNames(IEnumerable<int> items)
    {
        // vehicle.xml is read again on each call; it is not cached.
        var commonVehicle = readEntry(scripts, "scripts/item_defs/vehicles/common/vehicle.xml") is { } bytes
            ? PackedXml.Parse(bytes) : null;
        // The list starts with an empty name, so the extras begin at position 1.
        List<string> extras = [""];
        // Extras keep their file order after the empty first entry, so an index from outside maps
        // straight to a name.
        extras.AddRange(commonVehicle?.Child("extras")?.Children.Select(c => c.Name) ?? []);
        Dictionary<int, OwnShellName> shellInfo = new();
        Dictionary<int, string> consumableNames = new();
        var distinct = items.Distinct().ToList();
        // Ids whose low four bits equal 10 are matched against shells. Example 0x123A: bits 4–7
        // give 3, the fourth entry in Nations, and the bits from 8 up give 0x12, that is 18, which
        // is compared with each shell's id.
        foreach (var id in distinct.Where(i => (i & 15) == 10))
        {
            var nation = (id >> 4 & 15) < Nations.Length ? Nations[id >> 4 & 15] : null;
            // A tag of just "nation:" makes component read that nation's components/shells.xml.
            var shell = nation == null ? null : component(nation + ":", "shells")
                ?.Children.FirstOrDefault(c => c.ChildText("id")?.Trim() == (id >> 8).ToString(CultureInfo.InvariantCulture));
            if (shell != null)
            {
                // A caliber that does not parse stays 0.
                double.TryParse(shell.ChildText("caliber"), CultureInfo.InvariantCulture, out var caliber);
                shellInfo[id] = new OwnShellName(VehicleSpecsReader.ParseKind(shell.ChildText("kind")?.Trim()), caliber);
            }
        }
        // Ids whose low four bits equal 11 are consumables, keyed by the decimal text of the bits
        // from 8 up so they can be compared with the id text in the files.
        var consumableItems = distinct.Where(i => (i & 15) == 11)
            .ToDictionary(i => (i >> 8).ToString(CultureInfo.InvariantCulture));
        if (consumableItems.Count > 0)
        {
            // Every equipments*.xml under vehicles/common is scanned; the scan only runs when at
            // least one consumable id was requested.
            foreach (var entryFile in scripts.Entries.Where(e =>
                e.FullName.StartsWith("scripts/item_defs/vehicles/common/equipments", StringComparison.Ordinal)
                && e.FullName.EndsWith(".xml", StringComparison.Ordinal)))
            {
                if (readEntry(scripts, entryFile.FullName) is not { } entry)
                {
                    continue;
                }
                foreach (var option in PackedXml.Parse(entry).Children)
                {
                    // The first file and entry to name an id wins; later matches are skipped.
                    if (consumableItems.TryGetValue(option.ChildText("id")?.Trim() ?? "", out var id)
                        && !consumableNames.ContainsKey(id))
                    {
                        // Falls back to the element name when the userString has no resolvable
                        // text.
                        consumableNames[id] = text(option.ChildText("userString")?.Trim()) ?? option.Name;
                    }
                }
            }
        }
        return new OwnVehicleNames(extras, shellInfo, consumableNames);
    }

    /// <summary>
    /// Returns the parsed vehicle definition from the cache, or reads
    /// scripts/item_defs/vehicles/&lt;nation&gt;/&lt;vehicle&gt;.xml.
    /// </summary>
    private PackedXmlNode vehicleRoot(string vehicleTag)
    {
        if (vehicleXml.TryGetValue(vehicleTag, out var cached))
        {
            return cached;
        }
        var separator = vehicleTag.IndexOf(':');
        if (separator < 0)
        {
            // A tag without a colon is rejected with a localized message.
            throw new ArgumentException(Tr.L("Ungültige Fahrzeugkennung {0}", vehicleTag));
        }
        var file = $"scripts/item_defs/vehicles/{vehicleTag[..separator]}/{vehicleTag[(separator + 1)..]}.xml";
        // A missing file throws FileNotFoundException, so only found files are ever cached.
        return vehicleXml[vehicleTag] = PackedXml.Parse(readEntry(scripts, file) ?? throw new FileNotFoundException(Tr.L("{0} nicht in scripts.pkg", file)));
    }

    /// <summary>Komponente eines Fahrzeugs aus seinem components-Katalog.</summary>
    private PackedXmlNode? component(string vehicleTag, string file)
    {
        // Builds the path from the nation part only, so every vehicle of a nation shares one
        // parsed components file.
        var path = $"scripts/item_defs/vehicles/{vehicleTag[..vehicleTag.IndexOf(':')]}/components/{file}.xml";
        if (!componentXml.TryGetValue(path, out var root))
        {
            componentXml[path] = root = readEntry(scripts, path) is { } bytes ? PackedXml.Parse(bytes) : null;
        }
        return root;
    }

    /// <summary>Löst eine Sprachreferenz <c>#paket:schlüssel</c> auf.</summary>
    private string? text(string? reference)
    {
        // A reference must start with '#' and have its colon at index 2 or later, so the package
        // name has at least one character; "#menu:tank" reads key "tank" from lc_messages/menu.mo.
        // Null or other text gives null.
        var separator = reference?.IndexOf(':') ?? -1;
        if (separator < 2 || reference![0] != '#')
        {
            return null;
        }
        var catalog = reference[1..separator];
        if (!catalogs.TryGetValue(catalog, out var mo))
        {
            // The catalogs sit beside the packages folder, in res/text/lc_messages.
            var path = Path.Combine(packagesDirectory, "..", "text", "lc_messages", catalog + ".mo");
            catalogs[catalog] = mo = File.Exists(path) ? MoCatalog.LoadFile(path) : null;
        }
        // A missing catalog gives null through the null entry cached above, so callers can use
        // their own fallback.
        return mo?.Get(reference[(separator + 1)..]);
    }

    private VehicleParts parts(string vehicleTag, VehicleLoadout? loadout = null)
    {
        // A missing loadout becomes the all-null loadout, so the default selection uses a single
        // cache key.
        loadout ??= new VehicleLoadout(null, null, null, null, null);
        var key = (vehicleTag, loadout);
        if (vehicles.TryGetValue(key, out var cached))
        {
            return cached;
        }
        var root = vehicleRoot(vehicleTag);
        // A definition without a hull node is not treated as a vehicle.
        var hull = root.Child("hull") ?? throw new InvalidDataException(Tr.L("{0} ist kein Fahrzeug", vehicleTag));
        // The hull defines the origin; every other part is placed relative to it.
        List<(ArmorPart Part, PackedXmlNode Module, Vector3 Position)> parts = [(ArmorPart.Hull, hull, Vector3.Zero)];

        // Picks the chassis named in the loadout, or else the last chassis that has a hitTester.
        var chassis = modelModule(root.Child("chassis"), loadout.Chassis);
        if (chassis != null)
        {
            // The chassis is moved by minus hullPosition: a hullPosition of (0, 0.5, 0) puts the
            // chassis at (0, -0.5, 0), so the hull stays at the origin.
            var position = ParseVector(chassis.Child("hullPosition")?.Value) ?? Vector3.Zero;
            parts.Add((ArmorPart.Chassis, chassis, -position));
        }

        var turretPivot = Vector3.Zero;
        var gunPivot = Vector3.Zero;
        // Only the first turret slot, turrets0, is looked at.
        var turret = modelModule(root.Child("turrets0"), loadout.Turret);
        if (turret != null)
        {
            // Den Drehpunkt trägt die Wanne (turretPositions), sonst die Halterung HP_turretJoint.
            var pivot = ParseVector(hull.Child("turretPositions")?.Child("turret")?.Value)
                        ?? hardpoint(hull, "HP_turretJoint") ?? Vector3.Zero;
            // The turret is placed at its pivot, and the turret pivot is reported even when no gun
            // is found.
            turretPivot = pivot;
            parts.Add((ArmorPart.Turret, turret, pivot));

            // Without a gun offset, the gun pivot stays at the turret pivot and no gun part is
            // added.
            gunPivot = pivot;
            var gunModule = modelModule(turret.Child("guns"), loadout.Gun);
            // A gunJoint hardpoint in the turret model wins over gunPosition. Either one is an
            // offset from the turret pivot: pivot (0, 2, 1) plus offset (0, 0.3, 1.5) gives a gun
            // pivot of (0, 2.3, 2.5).
            var gunOffset = hardpoint(turret, "HP_gunJoint") ?? ParseVector(turret.Child("gunPosition")?.Value);
            // The gun only becomes a part when both a gun module and an offset exist.
            if (gunModule != null && gunOffset.HasValue)
            {
                gunPivot = pivot + gunOffset.Value;
                parts.Add((ArmorPart.Gun, gunModule, gunPivot));
            }
        }

        // The result is cached before it is returned, so later calls skip the XML and hardpoint
        // reads.
        return vehicles[key] = new VehicleParts(hull, turret, parts, turretPivot, gunPivot);
    }

    /// <summary>
    /// Prefers the last child whose name equals key and that has a hitTester; when none matches,
    /// including a null key, takes the last child with a hitTester.
    /// </summary>
    private static PackedXmlNode? modelModule(PackedXmlNode? parent, string? key) =>
        parent?.Children.LastOrDefault(c => c.Name == key && c.Child("hitTester") != null)
        ?? parent?.Children.LastOrDefault(c => c.Child("hitTester") != null);

    /// <summary>Anstrich-Ordner eines Fahrzeugs.</summary>
    public VisualOptions GetVisualOptions(string vehicleTag)
    {
        // Uses the default placement; a hull without an undamaged model gives empty options.
        var hullModel = parts(vehicleTag).Hull.Child("models")?.ChildText("undamaged");
        if (hullModel == null)
        {
            return new VisualOptions([], [], false);
        }
        fileIndex ??= buildIndex();
        var styles = stylesOf(hullModel);
        // Der Standard-Ordner bleibt vom Listenfilter ausgenommen (nie als
        // benutzerdefinierter Anstrich zählen).
        var standard = standardStyle(hullModel, styles);
        if (standard != null)
        {
            // The standard folder is taken out of the style list and used for the LOD probe below
            // instead.
            styles.Remove(standard);
        }
        // Checks LOD 0 to 5 for a hull visual file, in the standard folder when there is one, else
        // outside _skins.
        var lods = Enumerable.Range(0, 6)
            .Where(l => fileIndex.ContainsKey(VisualPath(hullModel, l, standard, ".visual_processed")))
            .ToList();
        var vehicleDir = vehicleDirectory(hullModel);
        // HD counts as available when any file under the vehicle folder, _skins included, ends in
        // _hd.dds.
        var hd = vehicleDir != null && fileIndex.Keys.Any(k =>
            k.StartsWith(vehicleDir + "/", StringComparison.OrdinalIgnoreCase) && k.EndsWith("_hd.dds", StringComparison.OrdinalIgnoreCase));
        return new VisualOptions(lods, styles, hd);
    }

    /// <summary>Die echten Ordner unter <c>_skins</c> des Fahrzeugs, soweit für seinen
    /// Rumpf ein Erscheinungsbild vorliegt.</summary>
    private List<string> stylesOf(string hullModel)
    {
        // Style folders are the first path segment after <vehicle>/_skins/ in the package index.
        fileIndex ??= buildIndex();
        var directory = vehicleDirectory(hullModel);
        if (directory == null)
        {
            return [];
        }
        // The folder comes from the hull model path, cut before /normal/; without that marker
        // there are no styles.
        var prefix = directory + "/_skins/";
        return fileIndex.Keys
            .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(k => k[prefix.Length..].Split('/')[0])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(style => fileIndex.ContainsKey(VisualPath(hullModel, 0, style, ".visual_processed")))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Ordner des Standard-Erscheinungsbildes, wenn das Fahrzeug kein Modell außerhalb von <c>_skins</c> hat.</summary>
    private string? standardStyle(string hullModel, IReadOnlyList<string> styles)
    {
        fileIndex ??= buildIndex();
        // A LOD0 hull visual outside _skins means the vehicle needs no standard folder.
        if (fileIndex.ContainsKey(VisualPath(hullModel, 0, null, ".visual_processed"))
            || vehicleDirectory(hullModel) is not { } directory)
        {
            return null;
        }
        // Prefers the style named after the vehicle folder plus "_3Dst"; for a folder ".../B" that
        // is "B_3Dst", else the first style in sorted order.
        var folder = directory[(directory.LastIndexOf('/') + 1)..];
        return styles.FirstOrDefault(s => s.Equals(folder + "_3Dst", StringComparison.OrdinalIgnoreCase))
               ?? styles.FirstOrDefault();
    }

    /// <summary>Lädt das sichtbare Modell eines Fahrzeugs samt Anstrich.</summary>
    public VehicleVisualModel LoadVisual(string vehicleTag, int lod, string? style, bool hd = false, VehicleLoadout? loadout = null, int maxTextureSize = 1024)
    {
        // These three fields pass the call's settings to texture(), so they must be set before any
        // part is added; usedHd is cleared so it only reports this call.
        textureLimit = maxTextureSize;
        useHd = hd;
        usedHd = false;
        List<VisualMesh> meshes = [];
        List<TextureImage?> textures = [];
        Dictionary<string, int> textureIndex = new(StringComparer.OrdinalIgnoreCase);
        var parts = this.parts(vehicleTag, loadout);
        var hullModel = parts.Hull.Child("models")?.ChildText("undamaged");
        // The standard folder is found from the hull and used as a fallback for every part.
        var standard = hullModel == null ? null : standardStyle(hullModel, stylesOf(hullModel));
        foreach (var (part, module, position) in parts.Parts)
        {
            var model = module.Child("models")?.ChildText("undamaged");
            if (model == null)
            {
                continue;
            }
            fileIndex ??= buildIndex();
            // Fallback order per part: requested style at the requested LOD then LOD0, the
            // standard folder at both, and the plain path at both.
            var candidates = new[] { (Lod: lod, Style: style), (Lod: 0, Style: style), (Lod: lod, Style: standard), (Lod: 0, Style: standard), (Lod: lod, Style: (string?)null), (Lod: 0, Style: (string?)null) };
            // (-1, null) marks that no candidate has a visual file, and the part is skipped.
            var chosen = candidates.FirstOrDefault(c => fileIndex.ContainsKey(VisualPath(model, c.Lod, c.Style, ".visual_processed")), (Lod: -1, Style: (string?)null));
            if (chosen.Lod < 0)
            {
                continue;
            }
            var visualBytes = readPackageFile(VisualPath(model, chosen.Lod, chosen.Style, ".visual_processed"));
            var primitiveBytes = readPackageFile(VisualPath(model, chosen.Lod, chosen.Style, ".primitives_processed"));
            // Both the visual and the primitives file are needed; when either read fails the part
            // is left out.
            if (visualBytes == null || primitiveBytes == null)
            {
                continue;
            }
            addVisualPart(meshes, textures, textureIndex, part, position, PackedXml.Parse(visualBytes),
                new PrimitivesReader(primitiveBytes));
        }
        return new VehicleVisualModel(vehicleTag, meshes, textures, lod, style, usedHd);
    }

    /// <summary>Setzt die Netze eines Bauteils zusammen.</summary>
    private void addVisualPart(List<VisualMesh> meshes, List<TextureImage?> textures, Dictionary<string, int> textureIndex,
        ArmorPart part, Vector3 position, PackedXmlNode visual, PrimitivesReader primitives)
    {
        // Collects world matrices of every named node first, so renderSets can refer to them by
        // identifier.
        var nodes = new Dictionary<string, Matrix4x4>();
        collectNodes(visual, Matrix4x4.Identity, nodes);
        // Die Matrix der Geometrie übernimmt die ihres Knotens im Skelett, die Position
        // des Bauteils verschiebt alles.
        foreach (var render in visual.Children.Where(c => c.Name == "renderSet"))
        {
            // A renderSet naming an unknown or missing node is drawn with the identity matrix.
            var transform = render.ChildText("node") is { } node && nodes.TryGetValue(node, out var found)
                ? found : Matrix4x4.Identity;
            // Multiplying on the right applies the node matrix first and then moves the result by
            // the part position, the same offset the armor plates get.
            transform *= Matrix4x4.CreateTranslation(position);
            foreach (var geometry in render.Children.Where(c => c.Name == "geometry"))
            {
                var vertexSource = geometry.ChildText("vertices");
                var indexSource = geometry.ChildText("primitive");
                if (vertexSource == null || indexSource == null)
                {
                    continue;
                }
                var (positions, uvs) = primitives.ReadVertices(vertexSource);
                var (indices, groups) = primitives.ReadIndices(indexSource);
                foreach (var group in geometry.Children.Where(c => c.Name == "primitiveGroup"))
                {
                    // The group value is an index into the group table of the primitives file; a
                    // missing or out-of-range value skips the group.
                    var index = (int)(ParseNumber(group.Value) ?? -1);
                    if (index < 0 || index >= groups.Length)
                    {
                        continue;
                    }
                    var range = groups[index];
                    // Only the diffuseMap texture is used; a group without one gets texture index
                    // -1.
                    var material = group.Child("material")?.Children
                        .FirstOrDefault(p => p.Name == "property" && p.Value?.ToString() == "diffuseMap")
                        ?.ChildText("Texture");
                    // Dreiecksliste: je Dreieck drei Eckpunkte.
                    var triangles = new Vector3[range.Primitives * 3];
                    // Arrays sized for the full group, in case every index is valid.
                    var textureUvs = new Vector2[range.Primitives * 3];
                    var count = 0;
                    for (var i = 0; i < range.Primitives * 3; i++)
                    {
                        // Copying stops at the first index outside the index buffer or pointing
                        // past the vertex list.
                        var slot = range.StartIndex + i;
                        if (slot >= indices.Length || indices[slot] >= positions.Length)
                        {
                            break;
                        }
                        var source = indices[slot];
                        triangles[i] = Vector3.Transform(positions[source], transform);
                        textureUvs[i] = uvs[source];
                        count++;
                    }
                    // Keeps only whole triangles: with 4 primitives (12 slots) and a stop after 10
                    // valid slots, 10 becomes 9, three triangles.
                    count -= count % 3;
                    if (count != 0)
                    {
                        // A group with no whole triangle adds no mesh.
                        meshes.Add(new VisualMesh(part, triangles[..count], textureUvs[..count], texture(material, textures, textureIndex)));
                    }
                }
            }
        }
    }

    /// <summary>Index einer Textur in der Liste; lädt sie beim ersten Gebrauch.</summary>
    private int texture(string? path, List<TextureImage?> textures, Dictionary<string, int> index)
    {
        // textureLimit and useHd were set by LoadVisual for this call.
        var limit = textureLimit;
        // The pattern only binds the _hd name; it matches for any .dds path.
        if (useHd && path != null && path.EndsWith(".dds", StringComparison.OrdinalIgnoreCase)
            && (path[..^4] + "_hd.dds") is { } hd)
        {
            fileIndex ??= buildIndex();
            if (fileIndex.ContainsKey(hd))
            {
                path = hd;
                // An HD texture may be decoded larger: a limit of 512 becomes 1024, 1024 becomes
                // 2048, and 4096 stays 4096, since Max keeps the larger value.
                limit = Math.Max(limit, Math.Min(2048, 2 * limit));
                usedHd = true;
            }
        }
        // A part without a texture path is marked -1 and nothing is loaded.
        if (path == null)
        {
            return -1;
        }
        // Each path is decoded once per LoadVisual call; later meshes reuse its index.
        if (!index.TryGetValue(path, out var existing))
        {
            TextureImage? image = null;
            try
            {
                var bytes = readPackageFile(path);
                image = bytes == null ? null : DdsTexture.Decode(bytes, limit);
            }
            catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException)
            {
                // Ungültige Textur nur einzeln aussperren.
            }
            // A missing or undecodable texture is stored as null, so its index stays valid and the
            // path is not tried again in this call.
            textures.Add(image);
            index[path] = existing = textures.Count - 1;
        }
        return existing;
    }

    /// <summary>
    /// Walks the node tree depth first; child matrices are multiplied onto the parent's, so each
    /// stored matrix maps from node space to model space.
    /// </summary>
    private static void collectNodes(PackedXmlNode parent, Matrix4x4 parentTransform, Dictionary<string, Matrix4x4> result)
    {
        foreach (var node in parent.Children.Where(c => c.Name == "node"))
        {
            var transform = ParseTransform(node.Child("transform")?.Value) * parentTransform;
            var identifier = node.ChildText("identifier");
            if (identifier != null)
            {
                // TryAdd keeps the first node found for a repeated identifier.
                result.TryAdd(identifier, transform);
            }
            collectNodes(node, transform, result);
        }
    }

    /// <summary>Verzeichnis eines Fahrzeugs aus seinem Modellpfad.</summary>
    private static string? vehicleDirectory(string modelPath)
    {
        // The folder is everything before "/normal/": "vehicles/a/b/normal/lod0/hull.model" gives
        // "vehicles/a/b".
        var marker = modelPath.IndexOf("/normal/", StringComparison.OrdinalIgnoreCase);
        return marker < 0 ? null : modelPath[..marker];
    }

    /// <summary>Pfad einer Modelldatei: LOD und Anstrichordner.</summary>
    public static string VisualPath(string modelPath, int lod, string? style, string extension)
    {
        // Backslashes become slashes first, then every /lodN/ segment gets the requested LOD.
        var path = Regex.Replace(modelPath.Replace('\\', '/'), @"/lod\d+/", $"/lod{lod}/");
        // "vehicles/a/b/normal/lod0/hull.model" with LOD 2 and style S becomes
        // "vehicles/a/b/_skins/S/normal/lod2/hull" with the new extension; a path without /normal/
        // keeps no style.
        if (style != null && vehicleDirectory(path) is { } directory)
        {
            // Der echte Anstrich liegt unter <fahrzeug>/_skins/<anstrich>/.
            path = directory + "/_skins/" + style + path[directory.Length..];
        }
        // The extension given replaces the model's own, so one model path leads to its visual and
        // primitives files.
        return Path.ChangeExtension(path, extension);
    }

    private void addPart(List<ArmorPlate> plates, ArmorPart part, PackedXmlNode module, Vector3 position)
    {
        // The collision model path from hitTester leads to the .havok file; a module without one,
        // or a missing file, adds no plates.
        var collision = module.Child("hitTester")?.ChildText("collisionModelClient");
        if (collision == null || readPackageFile(Path.ChangeExtension(collision, ".havok")) is not { } havokBytes)
        {
            return;
        }
        var armor = module.Child("armor");
        foreach (var piece in HavokArmorReader.Read(havokBytes))
        {
            // Each collision piece is matched by name to an entry under the module's armor node.
            var armorEntry = armor?.Child(piece.Name);
            var thickness = ParseNumber(armorEntry?.Value) ?? 0;
            // Ketten, Platten ohne Schadenswirkung (vehicleDamageFactor 0) und
            // Teile ohne Panzerungswert werden eigens gekennzeichnet.
            var kind = piece.Name.EndsWith("Track", StringComparison.Ordinal)
                ? PlateKind.Track
                : armorEntry == null || thickness <= 0
                    ? PlateKind.Module
                    : ParseNumber(armorEntry.Child("vehicleDamageFactor")?.Value) == 0 ? PlateKind.Spaced : PlateKind.Armor;
            // Parts at the origin keep their triangle array; others get a moved copy.
            var triangles = position == Vector3.Zero
                ? piece.Triangles : piece.Triangles.Select(v => v + position).ToArray();
            plates.Add(new ArmorPlate(part, piece.Name, thickness, kind, triangles));
        }
    }

    /// <summary>Stärken der in primaryArmor genannten Platten.</summary>
    private static List<double> primaryArmor(PackedXmlNode module) =>
        (module.ChildText("primaryArmor") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(name => ParseNumber(module.Child("armor")?.Child(name)?.Value) ?? 0).ToList();

    /// <summary>Lage einer Halterung im Modellraum der Datei.</summary>
    private Vector3? hardpoint(PackedXmlNode module, string name)
    {
        // Reads the module's undamaged visual file to find a named node; no model or no file gives
        // null.
        var model = module.Child("models")?.ChildText("undamaged");
        if (model == null || readPackageFile(Path.ChangeExtension(model, ".visual_processed")) is not { } bytes)
        {
            return null;
        }
        try
        {
            // The result is in the visual file's own model space, with the parent matrices
            // applied.
            return findNode(PackedXml.Parse(bytes), name, Matrix4x4.Identity);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Depth-first search; the first node with this identifier wins, and its accumulated
    /// translation is returned.
    /// </summary>
    private static Vector3? findNode(PackedXmlNode parent, string name, Matrix4x4 parentTransform)
    {
        foreach (var node in parent.Children.Where(c => c.Name == "node"))
        {
            var transform = ParseTransform(node.Child("transform")?.Value) * parentTransform;
            if (node.ChildText("identifier") == name)
            {
                return transform.Translation;
            }
            if (findNode(node, name, transform) is { } nested)
            {
                return nested;
            }
        }
        return null;
    }

    /// <summary>Versteht die Matrix als zwölf Zahlen aus Code oder als Text mit ihnen.</summary>
    public static Matrix4x4 ParseTransform(object? value)
    {
        // Twelve numbers form rows of three: the first nine are the 3×3 part, the last three the
        // translation in the fourth row; any other count gives the identity.
        var numbers = value as float[] ?? (value is string text ? parseFloats(text) : null);
        return numbers is { Length: 12 }
            ? new Matrix4x4(numbers[0], numbers[1], numbers[2], 0, numbers[3], numbers[4], numbers[5], 0,
                numbers[6], numbers[7], numbers[8], 0, numbers[9], numbers[10], numbers[11], 1)
            : Matrix4x4.Identity;
    }

    /// <summary>Versteht einen Raumvektor als drei Zahlen aus Code oder als Text.</summary>
    public static Vector3? ParseVector(object? value)
    {
        // Takes the first three numbers; fewer than three, or text with a bad number, gives null.
        var numbers = value as float[] ?? (value is string text ? parseFloats(text) : null);
        return numbers is { Length: >= 3 } ? new Vector3(numbers[0], numbers[1], numbers[2]) : null;
    }

    /// <summary>Liest eine Zahl aus einem verpackten Wert, auch wenn ihr Typ abweicht.</summary>
    public static double? ParseNumber(object? value)
    {
        // Whole and floating types widen to double, bool becomes 1 or 0, and text is parsed with
        // the invariant culture after trimming.
        switch (value)
        {
            case long l: return l;
            case int i: return i;
            case float f: return f;
            case double d: return d;
            case bool b: return b ? 1 : 0;
            case string text when double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d): return d;
            default: return null;
        }
    }

    private static float[]? parseFloats(string text)
    {
        // Any token that does not parse rejects the whole text with null; empty text gives an
        // empty array.
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var values = new float[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
            {
                return null;
            }
        }
        return values;
    }

    /// <summary>Liest einen Dateieintrag aus der richtigen Paketdatei.</summary>
    private byte[]? readPackageFile(string path)
    {
        // Index keys use forward slashes, so paths from XML with backslashes still match.
        path = path.Replace('\\', '/');
        fileIndex ??= buildIndex();
        // Paths not in the index, for example outside the indexed extensions, give null.
        if (!fileIndex.TryGetValue(path, out var location))
        {
            return null;
        }
        // Archives stay open after the first read, for the rest of the loader's life.
        if (!openPackages.TryGetValue(location.Package, out var archive))
        {
            openPackages[location.Package] = archive = ZipFile.OpenRead(location.Package);
        }
        return readEntry(archive, location.Entry);
    }

    /// <summary>
    /// Exposes the index without its type; reading it builds the index when needed.
    /// </summary>
    internal object FileIndex => fileIndex ??= buildIndex();

    /// <summary>
    /// Key for one package state: each .pkg name, size and write time, sorted by name, then the
    /// folder in lower case; any changed package gives a new key.
    /// </summary>
    private string packagesKey() =>
        string.Join("|", new DirectoryInfo(packagesDirectory).EnumerateFiles("*.pkg")
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .Select(f => $"{f.Name}:{f.Length}:{f.LastWriteTimeUtc.Ticks}")) + "|" + packagesDirectory.ToLowerInvariant();

    private Dictionary<string, (string Package, string Entry)> buildIndex()
    {
        var key = packagesKey();
        lock (indexGate)
        {
            // Another loader's index for the same package state is reused while something still
            // holds it.
            if (sharedIndexes.TryGetValue(key, out var reference) && reference.TryGetTarget(out var shared))
            {
                return shared;
            }
            // Ein älterer Stand ist überholt; ihn freigeben.
            foreach (var stale in sharedIndexes.Keys.Where(k => k.EndsWith("|" + packagesDirectory.ToLowerInvariant(), StringComparison.Ordinal)).ToList())
            {
                sharedIndexes.Remove(stale);
            }
            var index = readIndex();
            // Held only weakly, so the index can be collected once no loader uses it.
            sharedIndexes[key] = new WeakReference<Dictionary<string, (string, string)>>(index);
            return index;
        }
    }

    private Dictionary<string, (string Package, string Entry)> readIndex()
    {
        Dictionary<string, (string Package, string Entry)> index = new(StringComparer.OrdinalIgnoreCase);
        // Sorted by full path, so each group below is read in name order.
        var packages = Directory.EnumerateFiles(packagesDirectory, "*.pkg")
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        // Pakete mit vehicles- und shared_content-Präfix zuerst; bei gleichen Pfaden
        // behält der erste Eintrag den Vorrang.
        foreach (var package in packages.Where(p => hasPackagePrefix(p, "vehicles")).Concat(packages.Where(p => hasPackagePrefix(p, "shared_content")))
                     .Concat(packages.Where(p => !hasPackagePrefix(p, "vehicles") && !hasPackagePrefix(p, "shared_content"))))
        {
            ZipArchive archive;
            try { archive = ZipFile.OpenRead(package); }
            catch (InvalidDataException) { continue; }
            using (archive)
            {
                var isBasePackage = hasPackagePrefix(package, "vehicles") || hasPackagePrefix(package, "shared_content");
                foreach (var entry in archive.Entries)
                {
                    // The base packages give all their files; other packages only give files under
                    // vehicles/. In both cases only havok, visual, primitives and dds files are
                    // indexed.
                    if ((isBasePackage || entry.FullName.StartsWith("vehicles/", StringComparison.OrdinalIgnoreCase))
                        && (entry.FullName.EndsWith(".havok", StringComparison.OrdinalIgnoreCase)
                            || entry.FullName.EndsWith(".visual_processed", StringComparison.OrdinalIgnoreCase)
                            || entry.FullName.EndsWith(".primitives_processed", StringComparison.OrdinalIgnoreCase)
                            || entry.FullName.EndsWith(".dds", StringComparison.OrdinalIgnoreCase)))
                    {
                        index.TryAdd(entry.FullName, (package, entry.FullName));
                    }
                }
            }
        }
        return index;
    }

    private static byte[]? readEntry(ZipArchive archive, string path)
    {
        // Paths in a zip must match the entry name exactly here.
        var entry = archive.GetEntry(path);
        if (entry == null)
        {
            return null;
        }
        using var stream = entry.Open();
        // Capacity set from the entry's uncompressed length, so the buffer is allocated once.
        using var buffer = new MemoryStream((int)entry.Length);
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>Text einer Datei aus scripts/item_defs/optional_devices_assistance.</summary>
    private string? assistanceText(string file) =>
        readEntry(scripts, "scripts/item_defs/optional_devices_assistance/" + file) is { } bytes
            ? System.Text.Encoding.UTF8.GetString(bytes) : null;

    /// <summary>Erkennt die Präfixe der Stammpakete vehicles und shared_content auch
    /// bei Varianten wie vehicles_bundle.</summary>
    internal static bool hasPackagePrefix(string path, string prefix) =>
        Path.GetFileName(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    public void Dispose()
    {
        // Closes scripts.pkg and every archive opened by readPackageFile and guiImage; the shared
        // index is not touched.
        scripts.Dispose();
        foreach (var archive in openPackages.Values)
        {
            archive.Dispose();
        }
    }

    /// <summary>
    /// One placement result: the hull and chosen turret nodes, the part list starting with the hull
    /// at the origin, and the two pivots in hull space.
    /// </summary>
    private sealed record VehicleParts(
        PackedXmlNode Hull,
        PackedXmlNode? Turret,
        List<(ArmorPart Part, PackedXmlNode Module, Vector3 Position)> Parts,
        Vector3 TurretPivot,
        Vector3 GunPivot);
}
