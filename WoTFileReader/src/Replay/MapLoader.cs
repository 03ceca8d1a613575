using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using WoTFileReader.Armor;
using WoTFileReader.GameData;
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

/// Reads `res/packages/scripts.pkg` (an uncompressed ZIP) for the arena definition and the
/// map's textures out of the map packages.
public sealed class MapLoader : IDisposable
{
    // Kept so individual map textures can be read out of the map packages on demand.
    private readonly string packagesDirectory;
    private readonly ZipArchive scripts;
    /// <summary>
    /// Keys ignore case, so "Abc" and "abc" share one entry; a map with no definition is stored as
    /// null.
    /// </summary>
    private readonly Dictionary<string, MapDefinition?> definitions = new(StringComparer.OrdinalIgnoreCase);

    public MapLoader(string gameDirectory)
    {
        packagesDirectory = Path.Combine(gameDirectory, "res", "packages");
        // The scripts archive stays open for the loader's lifetime and is closed only by Dispose.
        scripts = ZipFile.OpenRead(Path.Combine(packagesDirectory, "scripts.pkg"));
    }

    public MapDefinition? Load(string mapName)
    {
        // A cached null also returns here, so a missing definition is looked up in the archive
        // only once.
        if (definitions.TryGetValue(mapName, out var cached)) return cached;
        var entry = scripts.GetEntry($"scripts/arena_defs/{mapName}.xml");
        MapDefinition? map = null;
        if (entry is not null)
        {
            using var stream = entry.Open();
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            // PackedXml.Parse takes the whole entry as a byte array, hence the copy into memory.
            map = Parse(mapName, PackedXml.Parse(memory.ToArray()));
        }
        return definitions[mapName] = map;
    }

    /// `<boundingBox>` gives the square the minimap image covers; each gameplay type adds its
    /// base, spawn and control points and optionally its own minimap and bounding box.
    public static MapDefinition Parse(string mapName, PackedXmlNode root)
    {
        // Without the bounding box nothing can be placed on the minimap, so the whole definition
        // is rejected.
        var bounds = root.Child("boundingBox")
            ?? throw new InvalidDataException(Tr.L("{0}: boundingBox fehlt", mapName));
        var bottomLeft = ParseVector2(bounds.Child("bottomLeft")?.Value) ?? throw new InvalidDataException(Tr.L("{0}: bottomLeft fehlt", mapName));
        var upperRight = ParseVector2(bounds.Child("upperRight")?.Value) ?? throw new InvalidDataException(Tr.L("{0}: upperRight fehlt", mapName));
        // With no minimap named, the path follows the spaces/{map} convention.
        string minimap = root.ChildText("minimap") ?? $"spaces/{mapName}/mmap.dds";
        var gameplays = new Dictionary<string, MapGameplay>(StringComparer.OrdinalIgnoreCase);
        foreach (var type in root.Child("gameplayTypes")?.Children ?? [])
        {
            var positions = new List<MapPoint>();
            addTeamPoints(positions, type.Child("teamBasePositions"), MapPointKind.Base);
            addTeamPoints(positions, type.Child("teamSpawnPoints"), MapPointKind.Spawn);
            // Control points have no team (0) and are numbered 1, 2, ... in document order. Only
            // entries with a readable position take a number.
            int controlNumber = 0;
            foreach (var control in type.Children.Where(c => c.Name == "controlPoint"))
                if (ParseVector2(control.Value) is { } position)
                    positions.Add(new(MapPointKind.ControlPoint, 0, position, ++controlNumber));
            var ownBounds = type.Child("boundingBox");
            // A later gameplay type whose name differs only in case replaces the earlier one.
            gameplays[type.Name] = new(type.Name, positions, type.ChildText("minimap"),
                ParseVector2(ownBounds?.Child("bottomLeft")?.Value), ParseVector2(ownBounds?.Child("upperRight")?.Value));
        }
        var layers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Layers with a blank id or path are skipped. A repeated id keeps the last path.
        foreach (var layer in root.Child("minimapLayers")?.Children.Where(c => c.Name == "layer") ?? [])
            if (layer.ChildText("layerId")?.Trim() is { Length: > 0 } id &&
                layer.ChildText("path")?.Trim() is { Length: > 0 } path)
                layers[id] = path;
        return new(mapName, bottomLeft, upperRight, minimap, gameplays, layers);
    }

    private static void addTeamPoints(List<MapPoint> points, PackedXmlNode? node, MapPointKind kind)
    {
        foreach (var team in node?.Children ?? [])
        {
            // Only children named "team" plus a number count; "team2" gives team 2. A bare "team"
            // fails the parse and is skipped.
            if (!team.Name.StartsWith("team", StringComparison.Ordinal) || !int.TryParse(team.Name[4..], out var number)) continue;
            int index = 0;
            foreach (var position in team.Children.Where(c => c.Name.StartsWith("position", StringComparison.Ordinal)))
                if (ParseVector2(position.Value) is { } value)
                {
                    index++;
                    // "position3" keeps 3 as its index. A bare "position" falls back to its count
                    // among the team's readable positions, so the third such entry gets 3.
                    points.Add(new(kind, number, value, int.TryParse(position.Name["position".Length..], out var suffix) ? suffix : index));
                }
        }
    }

    /// The game's own minimap DDS, preferring the gameplay profile's image over the map's.
    public TextureImage? LoadMinimap(MapDefinition map, string? gameplayId = null)
    {
        // The gameplay image is tried before the map's. Distinct avoids searching twice when both
        // name the same path, and OfType drops the missing ones.
        foreach (string path in new[] { map.Gameplay(gameplayId)?.MinimapPath, map.MinimapPath }.OfType<string>().Distinct())
            foreach (var packagePath in mapPackages(map.Name))
            {
                // Each package is opened and closed per lookup, and the first package holding the
                // path wins.
                using var package = ZipFile.OpenRead(packagePath);
                var entry = package.GetEntry(path);
                if (entry is null) continue;
                using var stream = entry.Open();
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                return DdsTexture.Decode(memory.ToArray(), 2048, false);
            }
        return null;
    }

    /// One of the map's optional minimap layer images, decoded as a background layer preview;
    /// null when no map package holds the path.
    public TextureImage? LoadMinimapLayer(MapDefinition map, string path)
    {
        foreach (var packagePath in mapPackages(map.Name))
        {
            using var package = ZipFile.OpenRead(packagePath);
            var entry = package.GetEntry(path);
            if (entry is null) continue;
            using var stream = entry.Open();
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return DdsTexture.Decode(memory.ToArray(), 2048, true);
        }
        return null;
    }
    /// A map's own package plus its optional "-part" content chunks, in sorted order. A longer
    /// map name with its own distinct package never matches the shorter prefix - its tail fails
    /// both checks below.
    private IEnumerable<string> mapPackages(string mapName) => MapPackages(packagesDirectory, mapName);

    internal static IEnumerable<string> MapPackages(string packagesDirectory, string mapName) =>
        Directory.EnumerateFiles(packagesDirectory, $"{mapName}*.pkg")
            .Where(f => { var rest = Path.GetFileNameWithoutExtension(f)[mapName.Length..]; return rest.Length == 0 || rest.StartsWith("-part", StringComparison.OrdinalIgnoreCase); })
            .Order();

    /// The first two components of a float array or of a space-separated text.
    public static Vector2? ParseVector2(object? value)
    {
        // An array with fewer than two elements falls through and yields null.
        if (value is float[] floats && floats.Length >= 2) return new Vector2(floats[0], floats[1]);
        if (value is string text)
        {
            var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The invariant culture makes "1.5" parse regardless of system locale. Components past
            // the second are ignored.
            if (parts.Length >= 2 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                return new Vector2(x, z);
        }
        return null;
    }

    public void Dispose() => scripts.Dispose();
}
