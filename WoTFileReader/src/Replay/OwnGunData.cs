/*
 * Resolves the own vehicle's loadable shells and gun accuracy from a list of item ids. shellKeys
 * keeps ids typed as shells, opens the game's scripts.pkg zip, parses each nation's packed
 * shells.xml and maps every id to the name of the node whose id text matches. Read then looks
 * those names up in vehicle specs, first with the default loadout and then each turret and gun. It
 * returns the first specs that resolve every shell, otherwise the default's partial result, or
 * null when none resolve.
 */
using System.Globalization;
using System.IO.Compression;
using WoTFileReader.Armor;
using WoTFileReader.GameData;

namespace WoTFileReader.Replay;

/// <summary>The own vehicle's gun: every loadable shell by item id, and the gun's
/// accuracy.</summary>
public sealed record OwnGunData(IReadOnlyDictionary<int, ShellSpec> Shells, double Accuracy);

public static class OwnGunReader
{
    /// <summary><c>ITEM_TYPES.shell</c>.</summary>
    private const int ShellKind = 10;

    private static readonly string[] Nations = ["ussr", "germany", "usa", "china", "france", "uk",
        "japan", "czech", "sweden", "poland", "italy"];

    public static OwnGunData? Read(VehicleArmorLoader loader,
        string gameDirectory, string vehicleTag, IEnumerable<int> items)
    {
        Dictionary<int, string> keys = shellKeys(gameDirectory, items);
        // Pairs each item id with the spec shell whose key equals its mapped name and drops ids
        // without a match; accuracy comes from the same specs.
        OwnGunData data(VehicleSpecs specs) => new(
            keys.Select(k => (key: k.Key, shell: specs.Shells.FirstOrDefault(s => s.Key == k.Value)))
                .Where(k => k.shell is not null)
                .ToDictionary(k => k.key, k => k.shell!),
            specs.Accuracy);
        if (keys.Count == 0)
            return null;
        OwnGunData result = data(loader.GetSpecs(vehicleTag));
        // Every mapped shell found in the default specs, so no module search is needed.
        if (result.Shells.Count == keys.Count)
            return result;
        // Try each turret and gun, last first, for a loadout that knows every shell.
        foreach (TurretOption turret in loader.GetModules(vehicleTag).Turrets.Reverse())
        foreach (ModuleOption gun in turret.Guns.Reverse())
        {
            OwnGunData candidate = data(loader.GetSpecs(vehicleTag,
                new VehicleLoadout(null, turret.Module.Key, gun.Key)));
            if (candidate.Shells.Count == keys.Count)
                return candidate;
        }
        // Falls back to the default loadout's partial set, or null when it knew none of the
        // shells.
        return result.Shells.Count > 0 ? result : null;
    }

    /// <summary>Shell item ids (nation in bits 4-7, id from bit 8) mapped to their keys in the
    /// nation's packed shells.xml.</summary>
    private static Dictionary<int, string> shellKeys(string gameDirectory, IEnumerable<int> items)
    {
        Dictionary<int, string> keys = [];
        // Low four bits give the item type. For example, 1322 is (5<<8)|(2<<4)|10: type 10, nation
        // 2 ("usa"), identifier "5".
        List<int> shells = items.Where(i => (i & 0xF) == ShellKind).Distinct().ToList();
        if (shells.Count == 0)
            return keys;
        using ZipArchive archive = ZipFile.OpenRead(Path.Combine(gameDirectory, "res", "packages", "scripts.pkg"));
        foreach (IGrouping<int, int> nation in shells.GroupBy(s => s >> 4 & 0xF))
        {
            // Ids whose nation index lies past the table stay unmapped.
            if (nation.Key >= Nations.Length)
                continue;
            ZipArchiveEntry? entry = archive.GetEntry(
                $"scripts/item_defs/vehicles/{Nations[nation.Key]}/components/shells.xml");
            if (entry is null)
                continue;
            using Stream stream = entry.Open();
            using MemoryStream buffer = new();
            stream.CopyTo(buffer);
            PackedXmlNode root = PackedXml.Parse(buffer.ToArray());
            foreach (int id in nation)
            {
                // Invariant culture keeps the compared digits free of locale formatting.
                string identifier = (id >> 8).ToString(CultureInfo.InvariantCulture);
                PackedXmlNode? node = root.Children.FirstOrDefault(
                    c => c.ChildText("id")?.Trim() == identifier);
                if (node is not null)
                    keys[id] = node.Name;
            }
        }
        return keys;
    }
}
