/*
 * Turns the map's prefabs into drawable batches, toggleable scenario parts and terrain patches.
 * readPrefabs resolves the prefabs enabled for the gameplay bit together with the .prefab files
 * beside scenario roots, drops transition parts, and loads each distinct model once through
 * readVisualModel. readVisualModel walks the visual's nodes, render sets and primitive groups into
 * flattened triangles with flat normals. scenarioParts then groups batch indices by part, and
 * terrainZones reads each prefab zone's heightmap patch once and decides when it shows.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using WoTFileReader.Armor;
using WoTFileReader.GameData;

namespace WoTFileReader.Replay;

public static partial class MapObjectLoader
{
    /// <summary>Terrain patches of the prefab zones, each shown always, while its
    /// part is active, or while its part is off.</summary>
    private static IReadOnlyList<MapTerrainZone> terrainZones(MapContentFiles files, string mapName,
        IReadOnlyList<MapPrefabZone> zones)
    {
        var result = new List<MapTerrainZone>();
        var cache = new Dictionary<string, MapTerrainPatch?>(StringComparer.OrdinalIgnoreCase);
        // Each zone's switch is chosen in order: no part name means always shown, with inactive
        // zones skipped; a root zone shows with its part only when part and zone are both active,
        // else without it; a loose zone or one of an inactive part shows with its part; an active
        // zone of an active part shows with it and is graded; anything else is skipped.
        foreach (var zone in zones)
        {
            MapTerrainSwitch when;
            string? button = zone.PartName;
            var graded = false;
            if (zone.PartName == null)
            {
                if (!zone.Active)
                    continue;
                when = MapTerrainSwitch.Always;
            }
            else if (zone.Root)
            {
                when = zone is { PartActive: true, Active: true } ? MapTerrainSwitch.WithPart : MapTerrainSwitch.WithoutPart;
                // For a root zone the button is the part name stripped by ScenarioPrefix, so
                // several root files sharing a stem share one button.
                button = ScenarioPrefix(zone.PartName);
            }
            else if (zone.Loose || !zone.PartActive)
                when = MapTerrainSwitch.WithPart;
            else if (zone.Active)
            {
                when = MapTerrainSwitch.WithPart;
                graded = true;
            }
            else
                continue;
            // Patches are cached by zone name without regard to case, so a zone listed several
            // times is read once; a failed read is cached as null and then adds nothing.
            if (!cache.TryGetValue(zone.Zone, out var patch))
                cache[zone.Zone] = patch = readPatch(files, mapName, zone.Zone);
            if (patch != null)
                result.Add(new MapTerrainZone(patch, when, button, zone.Loose ? null : zone.Position, graded));
        }

        return result;
    }

    /// <summary>A prefab file name without its .prefab and _scenario suffixes.</summary>
    public static string? ScenarioPrefix(string fileName)
    {
        // For example "a/b_scenario.prefab" becomes "a/b", "x.prefab" becomes "x", and a name with
        // neither suffix comes back unchanged; the .prefab suffix is removed first, so "_scenario"
        // is only found before it.
        var stem = fileName.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)
            ? fileName[..^".prefab".Length] : fileName;
        if (!stem.EndsWith("_scenario", StringComparison.OrdinalIgnoreCase))
            return stem;
        return stem[..^"_scenario".Length];
    }

    /// <summary>The zone's terrain patch, read from the heightmap.bin under its
    /// patch folder.</summary>
    private static MapTerrainPatch? readPatch(MapContentFiles files, string mapName, string zone)
    {
        // Takes the first heightmap.bin listed under the zone's patch folder; without one, or when
        // it cannot be read, the zone has no patch.
        var heightmap = files.PathsUnder($"spaces/{mapName}/patches/{zone}")
            .FirstOrDefault(p => p.EndsWith("/heightmap.bin", StringComparison.OrdinalIgnoreCase));
        try
        {
            var bytes = heightmap != null ? files.Read(heightmap) : null;
            return bytes != null ? MapTerrainPatchReader.Read(zone, bytes) : null;
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
        {
            // Recoverable errors are logged with the map and zone and the zone is skipped; other
            // exceptions pass the filter and propagate.
            ErrorLog.Write($"Geländeflicken lesen: {mapName} {zone}", ex);
            return null;
        }
    }

    /// <summary>The batch indices of each prefab part, so the part can be toggled.</summary>
    private static IReadOnlyList<MapScenarioPart> scenarioParts(IReadOnlyList<MapPrefabPart> parts,
        IReadOnlyList<(MapObjectBatchSource Source, Matrix4x4[] Transforms)> batches)
    {
        // Batches with Part -1 belong to no part and are left out; each part index collects the
        // indices of the batches that carry it, in batch order.
        var groups = new Dictionary<int, List<int>>();
        for (var b = 0; b < batches.Count; b++)
            if (batches[b].Source.Part is var part && part >= 0)
                (groups.TryGetValue(part, out var list) ? list : groups[part] = []).Add(b);
        // Parts are listed by index, and only parts that produced at least one batch get an entry.
        return groups.OrderBy(f => f.Key).Select(f => new MapScenarioPart(parts[f.Key].Name,
            parts[f.Key].Position, parts[f.Key].Active, f.Value, parts[f.Key].Loose,
            parts[f.Key].Root)).ToList();
    }

    /// <summary>Resolves the map's prefabs, with the scenario prefabs beside them,
    /// and adds a batch per part and model; transition parts are left out.</summary>
    private static IReadOnlyList<MapPrefabPart> readPrefabs(MapContentFiles files, MapObjectLayout layout,
        uint gameplayBit, ConcurrentBag<(MapObjectBatchSource Source, Matrix4x4[] Transforms)> batches,
        Func<string, PrimitivesReader?> reader, bool mixed, ref int missing,
        out IReadOnlyList<MapPrefabZone> zones, CancellationToken token)
    {
        zones = Array.Empty<MapPrefabZone>();
        IReadOnlyList<MapPrefabPart> parts;
        try
        {
            // Only prefabs whose mask has the gameplay bit set become roots.
            var roots = layout.Prefabs.Where(p => (p.Mask & gameplayBit) != 0).ToList();
            // For each root inside the scenario folder, every .prefab in the same directory is
            // gathered as well, deduplicated without regard to case, and handed to the resolver
            // beside the roots.
            var scenarioFiles = roots
                .Where(r => r.Path.Contains(ScenarioFolder, StringComparison.OrdinalIgnoreCase) &&
                    r.Path.LastIndexOf('/') > 0)
                .SelectMany(r => files.PathsUnder(r.Path[..(r.Path.LastIndexOf('/') + 1)]))
                .Where(p => p.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var (resolvedParts, resolvedZones) = MapPrefabReader.ResolveWithZones(roots, files.Read, scenarioFiles);
            // Parts whose name contains _transition are dropped; unnamed parts are kept.
            parts = resolvedParts
                .Where(p => p.Name?.Contains("_transition", StringComparison.OrdinalIgnoreCase) != true)
                .ToList();
            zones = resolvedZones;
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
        {
            // A recoverable failure while resolving returns no parts, with zones left empty and no
            // batches added.
            ErrorLog.Write("Prefabs der Karte lesen", ex);
            return Array.Empty<MapPrefabPart>();
        }
        // Each model path maps to a Lazy, so workers asking for the same model share one read;
        // failures go into a local counter that is added to missing once the loop ends.
        var models = new ConcurrentDictionary<string, Lazy<MapObjectBatchSource?>>(StringComparer.OrdinalIgnoreCase);
        var failed = 0;
        // Within one part the models are grouped by path, so each part-and-model pair becomes one
        // work item carrying all of its transforms.
        var items = parts.SelectMany((part, index) => part.Models
                .GroupBy(m => m.Model, StringComparer.OrdinalIgnoreCase)
                .Select(group => (part, index, group)))
            .ToList();
        Parallel.ForEach(items, new ParallelOptions { CancellationToken = token }, item =>
        {
            var model = models.GetOrAdd(item.group.Key, path => new Lazy<MapObjectBatchSource?>(() =>
                readVisualModel(files, path, reader, mixed, ref failed))).Value;
            // A model that failed or produced no vertices adds nothing.
            if (model is not { Vertices.Count: > 0 })
                return;
            // The shared model is copied into a new source per item because Part and Hidden differ
            // per part; an unnamed part gets Part -1, so scenarioParts leaves its batch out.
            var source = new MapObjectBatchSource
            {
                Part = item.part.Name != null ? item.index : -1,
                Hidden = !item.part.Active,
            };
            source.Vertices.AddRange(model.Vertices);
            source.Draws.AddRange(model.Draws);
            source.Materials.AddRange(model.Materials);
            source.SecondUvs.AddRange(model.SecondUvs);
            batches.Add((source, item.group.Select(m => m.Transform).ToArray()));
        });
        Interlocked.Add(ref missing, failed);
        return parts;
    }

    private static MapObjectBatchSource? readVisualModel(MapContentFiles files, string modelPath,
        Func<string, PrimitivesReader?> reader, bool mixed, ref int missing)
    {
        // The preferred detail level's files are used where both of them exist.
        var root = modelPath.EndsWith(".model", StringComparison.OrdinalIgnoreCase)
            ? modelPath[..^".model".Length] : modelPath;
        // Only the first /lod0/ segment is replaced, so "x/lod0/m" becomes "x/lod1/m" with
        // PreferredLod 1; a path without /lod0/ keeps its root.
        var nearer = LodFolder.Replace(root, $"/lod{PreferredLod}/", 1);
        if (nearer != root && files.Exists(nearer + ".visual_processed") &&
            files.Exists(nearer + ".primitives_processed"))
            root = nearer;
        try
        {
            var visualBytes = files.Read(root + ".visual_processed");
            // A missing visual or unreadable primitives counts one missing model and yields null,
            // which readPrefabs keeps for that path.
            if (visualBytes == null || reader(root + ".primitives_processed") is not { } primitives)
            {
                Interlocked.Increment(ref missing);
                return null;
            }
            var visual = PackedXml.Parse(visualBytes);
            var nodes = new Dictionary<string, Matrix4x4>();
            collectVisualNodes(visual, Matrix4x4.Identity, nodes);
            var source = new MapObjectBatchSource();
            // Each renderSet takes the world transform of the node it names, or identity when it
            // names none or an unknown one.
            foreach (var renderSet in visual.Children.Where(c => c.Name == "renderSet"))
            {
                var nodeTransform = renderSet.ChildText("node") is { } nodeName &&
                    nodes.TryGetValue(nodeName, out var found) ? found : Matrix4x4.Identity;
                foreach (var geometry in renderSet.Children.Where(c => c.Name == "geometry"))
                    addGeometry(source, geometry, primitives, nodeTransform, mixed);
            }

            return source;
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or
            IndexOutOfRangeException or EndOfStreamException)
        {
            Interlocked.Increment(ref missing);
            return null;
        }
    }

    /// <summary>Visual node transforms multiply down through nested nodes.</summary>
    private static void collectVisualNodes(PackedXmlNode parent, Matrix4x4 parentTransform,
        Dictionary<string, Matrix4x4> result)
    {
        // Local is multiplied before the parent, the System.Numerics row-vector order, so a
        // child's own transform applies first. The walk is depth-first and uses TryAdd, so the
        // first node seen with an identifier wins over later duplicates.
        foreach (var node in parent.Children.Where(c => c.Name == "node"))
        {
            var local = VehicleArmorLoader.ParseTransform(node.Child("transform")?.Value);
            var world = local * parentTransform;
            if (node.ChildText("identifier") is { } id)
                result.TryAdd(id, world);
            collectVisualNodes(node, world, result);
        }
    }

    /// <summary>
    /// Appends one draw per usable primitive group of a geometry, baking the given transform into
    /// the positions and giving each triangle a flat face normal.
    /// </summary>
    private static void addGeometry(MapObjectBatchSource source, PackedXmlNode geometry,
        PrimitivesReader primitives, Matrix4x4 transform, bool mixed)
    {
        // Geometry lacking either its vertices or its primitive section is skipped.
        if (geometry.ChildText("vertices") is not { } verticesSection ||
            geometry.ChildText("primitive") is not { } indicesSection)
            return;
        var (positions, uvs) = primitives.ReadVertices(verticesSection);
        var (indices, groups) = primitives.ReadIndices(indicesSection);
        Vector2[]? second = null;
        var secondRead = false;
        foreach (var draw in geometry.Children.Where(c => c.Name == "primitiveGroup"))
        {
            // The group's value is its index; an unparsable one becomes -1 and, like an
            // out-of-range index or a material visualMaterial rejects, skips the group.
            var index = (int)VehicleArmorLoader.ParseNumber(draw.Value).GetValueOrDefault(-1);
            if (index < 0 || index >= groups.Length ||
                visualMaterial(draw.Child("material")) is not { } surface)
                continue;
            var group = groups[index];
            Vector2[]? groupSecond = null;
            // The second UV set is read once per geometry, for the first group whose material mixes.
            if (mixed && surface.Mix != null)
            {
                if (!secondRead)
                {
                    secondRead = true;
                    var read = primitives.ReadSecondUvs(verticesSection);
                    // Second UVs are kept only when their count matches the positions; otherwise
                    // every group of this geometry draws without mixing.
                    second = read != null && read.Length == positions.Length ? read : null;
                }
                groupSecond = second;
            }
            // The draw's first vertex is counted in whole vertices of FloatsPerVertex floats,
            // after everything earlier draws appended.
            var first = source.Vertices.Count / MapObjectBatch.FloatsPerVertex;
            var vertexCount = 0;
            for (var i = 0; i < group.Primitives; i++)
            {
                var start = group.StartIndex + 3 * i;
                // Triangles are consecutive index triples; a triple running past the index buffer
                // ends the group, while one pointing past the vertices is skipped.
                if (start + 2 >= indices.Length)
                    break;
                var i0 = indices[start];
                var i1 = indices[start + 1];
                var i2 = indices[start + 2];
                if (i0 >= positions.Length || i1 >= positions.Length || i2 >= positions.Length)
                    continue;
                var a = Vector3.Transform(positions[i0], transform);
                var b = Vector3.Transform(positions[i1], transform);
                var c = Vector3.Transform(positions[i2], transform);
                var normal = Vector3.Cross(b - a, c - a);
                // A degenerate triangle gets an upward normal.
                normal = normal.LengthSquared() > 0 ? Vector3.Normalize(normal) : Vector3.UnitY;
                foreach (var (point, vertex) in new[] { (a, i0), (b, i1), (c, i2) })
                {
                    source.Vertices.AddRange(new[] { point.X, point.Y, point.Z,
                        normal.X, normal.Y, normal.Z, uvs[vertex].X, uvs[vertex].Y });
                    // Two floats go into SecondUvs for every emitted vertex, zeros when not
                    // mixing, which keeps it parallel to Vertices.
                    source.SecondUvs.AddRange(groupSecond != null ? [groupSecond[vertex].X, groupSecond[vertex].Y]
                        : [0f, 0f]);
                }
                vertexCount += 3;
            }
            if (vertexCount > 0)
            {
                // Model draws are never foliage, and the alpha reference is zero unless the
                // material turns on its alpha test.
                source.Draws.Add((first, vertexCount, surface.Diffuse,
                    surface.AlphaTest ? surface.AlphaReference : 0f, false));
                // Materials holds the material only for draws that carry second UVs, and Load
                // resolves mixes only from these entries.
                source.Materials.Add(groupSecond != null ? surface : null);
            }
        }
    }

    /// <summary>
    /// Builds a material from a visual's material node, or null when its fx is an effect isEffect
    /// rejects or it names no texture.
    /// </summary>
    private static MapObjectMaterial? visualMaterial(PackedXmlNode? material)
    {
        if (material == null)
            return null;
        var effect = material.ChildText("fx")?.Trim() ?? "";
        string? diffuse = null, tile = null, atlas = null;
        var textures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var vectors = new Dictionary<string, Vector4>(StringComparer.OrdinalIgnoreCase);
        var alphaTest = false;
        float reference = 0.5f;
        foreach (var property in material.Children.Where(c => c.Name == "property"))
        {
            // Every property is also recorded by name, as a texture path when it has a non-empty
            // one, else as a finite four-part vector, for MapMaterialMix.From.
            var name = property.Value?.ToString()?.Trim() ?? "";
            var map = property.ChildText("Texture")?.Trim();
            if (map is { Length: > 0 })
                textures[name] = map;
            else if (vector4(property.Child("Vector4")?.Value) is { } vector)
                vectors[name] = vector;
            switch (name)
            {
                case "diffuseMap":
                    diffuse = property.ChildText("Texture")?.Trim();
                    break;
                // The first of albedoHeightTile0 or dirtAlbedoMap met becomes the fallback tile
                // texture; later ones are ignored.
                case "albedoHeightTile0" or "dirtAlbedoMap" when tile == null:
                    tile = property.ChildText("Texture")?.Trim();
                    break;
                case "atlasAlbedoHeight":
                    atlas = property.ChildText("Texture")?.Trim();
                    break;
                case "alphaTestEnable":
                    // The Bool child counts as true when it is a boolean true or its text reads
                    // "true" in any case.
                    alphaTest = property.Child("Bool")?.Value is true ||
                        string.Equals(property.Child("Bool")?.Value?.ToString()?.Trim(), "true",
                            StringComparison.OrdinalIgnoreCase);
                    break;
                // For example an alphaReference of 128 becomes about 0.502 and 0.3 stays 0.3;
                // without a readable number the default 0.5 remains.
                case "alphaReference":
                    // Int or Float; values above 1 are on a 0-255 scale.
                    if ((property.Child("Int") ?? property.Child("Float")) is { } numberNode &&
                        VehicleArmorLoader.ParseNumber(numberNode.Value) is { } value)
                        reference = (float)(value > 1 ? value / 255 : value);
                    break;
            }
        }

        // The diffuse map is preferred, then the tile, then the atlas; empty strings are passed
        // over.
        var texture = new[] { diffuse, tile, atlas }.FirstOrDefault(t => !string.IsNullOrEmpty(t));
        return !isEffect(effect) && texture != null
            ? new MapObjectMaterial(effect, texture, alphaTest, reference,
                MapMaterialMix.From(effect, textures, vectors)) : null;
    }

    /// <summary>A Vector4 property value, given as floats or as space-separated text.</summary>
    private static Vector4? vector4(object? value)
    {
        // Text is split on spaces and parsed with the invariant culture; an unparsable part turns
        // into NaN, so the finite check below rejects the whole vector.
        var parts = value switch
        {
            float[] floats => floats,
            string text => text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => float.TryParse(x,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var n) ? n : float.NaN).ToArray(),
            _ => null,
        };
        // Exactly four finite values are needed: "1 0.5 0 0" gives (1, 0.5, 0, 0), while three
        // values or any non-number give null.
        return parts is { Length: 4 } && parts.All(float.IsFinite)
            ? new Vector4(parts[0], parts[1], parts[2], parts[3])
            : null;
    }
}
