/*
 * Load reads space.bin, keeps instances whose mask has the gameplay bit, chooses a detail level
 * per model against the triangle budget and turns each model into a batch of flattened triangles,
 * adding a hidden destroyed batch for destructible models. Trees and prefabs add their batches to
 * the same concurrent bag. Mixing materials are then resolved to texture paths, every distinct
 * texture is decoded in parallel, and draws are rewritten to texture and mix indices. The order
 * fixed in batchList is the one destructible, scenario and collision data refer to.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using WoTFileReader.Armor;
using WoTFileReader.GameData;

namespace WoTFileReader.Replay;

/// <summary>Loads a map's static models, prefabs and trees as textured batches,
/// from space.bin and the processed model, visual, primitives and .srt content.
/// Instances outside the chosen gameplay mode are skipped.</summary>
public static partial class MapObjectLoader
{
    /// <summary>
    /// Models start at this detail level; ChooseLods steps down from it and readVisualModel swaps
    /// lod0 folders for it.
    /// </summary>
    private const int PreferredLod = 1;
    /// <summary>
    /// Alpha cut-off given to every textured tree draw.
    /// </summary>
    private const float TreeAlphaCut = 0.4f;
    /// <summary>
    /// Field separator of grid-tile texture references, which decodeTexture splits into five
    /// fields.
    /// </summary>
    private const char AtlasCut = '|';
    /// <summary>
    /// With an inset a tile keeps 0.875 of its cell, starting 0.0625 in, so a sixteenth is dropped
    /// on each side: 0.0625 + 0.875 + 0.0625 = 1.
    /// </summary>
    private const float AtlasInner = 0.875f;
    private const float AtlasBorder = 0.0625f;
    /// <summary>
    /// Roots whose path contains this folder pull in their sibling .prefab files.
    /// </summary>
    private const string ScenarioFolder = "/Map_scenarios/";

    /// <summary>
    /// Returns null only when space.bin cannot be read; the content files are disposed when the
    /// method returns.
    /// </summary>
    public static MapObjectSet? Load(string gameDirectory, string mapName, string gameplayId,
        GraphicsProfile graphics, CancellationToken token = default)
    {
        using var files = new MapContentFiles(gameDirectory, mapName);
        var spaceBin = files.Read($"spaces/{mapName}/space.bin");
        if (spaceBin == null)
            return null;
        var layout = SpaceBin.Parse(spaceBin);
        // The gameplay id becomes one mask bit, using the flags in space.settings; instance, tree
        // and prefab masks are all tested against it.
        var gameplayBit = MapGameplayMask.BitOf(gameplayId,
            MapGameplayMask.ReadFlags(files.Read($"spaces/{mapName}/space.settings")));
        // Instances with a model index outside the layout's list are dropped, and the rest are
        // grouped by model so each model is read once with all of its transforms.
        var used = layout.Instances
            .Where(i => (i.Mask & gameplayBit) != 0 && i.Model >= 0 && i.Model < layout.Models.Count)
            .GroupBy(i => i.Model)
            .ToList();
        var primitives = new ConcurrentDictionary<string, Lazy<PrimitivesReader?>>(StringComparer.OrdinalIgnoreCase);
        // Each primitives file is parsed once and shared by every model that draws from it.
        PrimitivesReader? reader(string path) => primitives
            .GetOrAdd(path, p => new Lazy<PrimitivesReader?>(() =>
            {
                // An absent file, or one that throws InvalidDataException, caches null for its
                // path.
                try { var data = files.Read(p); return data != null ? new PrimitivesReader(data) : null; }
                catch (InvalidDataException) { return null; }
            })).Value;
        var batches = new ConcurrentBag<(MapObjectBatchSource Source, Matrix4x4[] Transforms)>();
        var missing = 0;
        // Detail levels are chosen before any model is read, from primitive group counts alone.
        var lods = chooseLods(used.Select(g => (g.Key, g.Count())).ToList(), layout, reader,
            graphics.ObjectTriangles);

        Parallel.ForEach(used, new ParallelOptions { CancellationToken = token }, group =>
        {
            var model = layout.Models[group.Key];
            // This return must come before the lookup below, since ChooseLods gives a model
            // without lods no entry.
            if (model.Lods.Count == 0)
                return;
            var source = readModel(model.Lods[lods[group.Key]], layout.Materials, reader,
                graphics.MixedMaterials, ref missing);
            var transforms = group.Select(i => i.Transform).ToArray();
            // Ids are the instance indices in transform order, so destructibleSet maps slot i of
            // the batch to Ids[i].
            source.Ids = group.Select(i => i.Index).ToArray();
            if (source.Vertices.Count > 0)
                batches.Add((source, transforms));
            // A destructible model also gets its destroyed form, at the same
            // detail level where it has one, hidden until destruction.
            if (model.Destruction is { } destruction && destruction.DestroyedModel is var destroyed &&
                destroyed >= 0 && destroyed < layout.Models.Count &&
                layout.Models[destroyed].Lods is { Count: > 0 } destroyedLods)
            {
                // The destroyed model uses the same lod index clamped to its last one: lod 1 with
                // a single-lod debris model takes lod 0.
                var debris = readModel(destroyedLods[Math.Min(lods[group.Key], destroyedLods.Count - 1)],
                    layout.Materials, reader, graphics.MixedMaterials, ref missing);
                // Debris shares the intact batch's Ids array and is marked Destroyed, which makes
                // it start hidden.
                debris.Ids = source.Ids;
                debris.Destroyed = true;
                if (debris.Vertices.Count > 0)
                    batches.Add((debris, transforms));
            }
        });
        // readTrees adds textured species batches to the bag and returns proxy batches for the
        // remaining instances.
        var trees = readTrees(files, layout, gameplayBit, batches, graphics, token);
        // Prefabs add their own batches and name the terrain zones they overlay.
        var prefabParts = readPrefabs(files, layout, gameplayBit, batches, reader, graphics.MixedMaterials,
            ref missing, out var zones, token);
        // Zones only exist after readPrefabs, so terrain must follow it.
        var terrain = terrainZones(files, mapName, zones);
        // Snapshot of the bag; its order defines the batch indices used by scenario parts and
        // destructibles.
        var batchList = batches.ToList();

        // Atlas directories are cached by path; one that cannot be read maps to an empty
        // directory, so its tiles resolve to null.
        var atlases = new Dictionary<string, IReadOnlyDictionary<int, string>>(StringComparer.OrdinalIgnoreCase);
        var mixes = new Dictionary<MapObjectMaterial, MixPaths?>();
        // Each distinct mixing material is resolved once; when it resolves, the draw's texture
        // becomes the mix's first tile.
        foreach (var source in batchList.Select(b => b.Source))
            for (var draw = 0; draw < source.Draws.Count; draw++)
                if (source.Materials[draw] is { Mix: { } } material)
                {
                    if (!mixes.TryGetValue(material, out var mixFiles))
                        mixes[material] = mixFiles = mixPaths(files, material,
                            atlas => atlases.TryGetValue(atlas, out var tiles)
                                ? tiles
                                : atlases[atlas] = files.Read(atlas + "_processed") is { } bytes
                                    ? AtlasTiles(bytes) : new Dictionary<int, string>());
                    if (mixFiles != null)
                        source.Draws[draw] = (source.Draws[draw].FirstVertex, source.Draws[draw].VertexCount,
                            mixFiles.Tile0, source.Draws[draw].AlphaReference, source.Draws[draw].Foliage);
                }
        // Every texture to decode: draw textures plus all files of resolved mixes, deduplicated
        // without regard to case.
        var paths = batches.SelectMany(b => b.Source.Draws).Select(d => d.Texture).OfType<string>()
            .Concat(mixes.Values.OfType<MixPaths>().SelectMany(m => m.All))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Textures used by any foliage draw decode at the foliage size, the rest at the object
        // size.
        var foliage = batches.SelectMany(b => b.Source.Draws).Where(d => d.Foliage).Select(d => d.Texture)
            .OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Mix tiles and global textures decode with alpha; masks and dirt do not.
        var withAlpha = mixes.Values.OfType<MixPaths>().SelectMany(m => m.WithAlpha)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var decoded = new ConcurrentDictionary<string, TextureImage?>(StringComparer.OrdinalIgnoreCase);
        Parallel.ForEach(paths, new ParallelOptions { CancellationToken = token }, path =>
        {
            TextureImage? texture = null;
            try
            {
                // Decode errors of these kinds leave the texture null; other exceptions leave the
                // parallel loop.
                texture = decodeTexture(files, path,
                    foliage.Contains(path) ? graphics.FoliageTextureSize : graphics.ObjectTextureSize,
                    withAlpha.Contains(path));
            }
            catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or
                InvalidDataException) { }
            // Every path gets an entry, null on failure, so the lookups by path below always find
            // one.
            decoded[path] = texture;
        });
        // textures and textureIndex follow the order of paths, so a draw's index points into
        // textures.
        var textures = paths.Select(p => decoded[p]).ToList();
        var textureIndex = paths.Select((p, i) => (p, i)).ToDictionary(x => x.p, x => x.i,
            StringComparer.OrdinalIgnoreCase);

        // -1 for no path or for a texture that failed to decode.
        int textureOf(string? path) => path is not null && decoded.GetValueOrDefault(path) is not null
            ? textureIndex[path] : -1;
        var mixList = new List<MapObjectMix>();
        var mixIndex = new Dictionary<MapObjectMaterial, int>();
        // A mix is drawn only when all of its textures decoded: the shader reads no
        // plain diffuse for it, so a missing tile leaves nothing to fall back to.
        int mixOf(MapObjectMaterial? material)
        {
            if (material is not { Mix: { } mix } || mixes.GetValueOrDefault(material) is not { Tile0: { } } mixFiles ||
                textureOf(mixFiles.Tile0) < 0)
                return -1;
            if (mixIndex.TryGetValue(material, out var index))
                return index;
            // A missing second or third tile falls back to Tile0; a dual mix needs only its second
            // texture, a tiled mix also its third and its mask.
            var second = textureOf(mixFiles.Tile1 ?? mixFiles.Tile0);
            var third = textureOf(mixFiles.Tile2 ?? mixFiles.Tile0);
            if (second < 0 || mix.Kind == MaterialMixKind.Tiles && (third < 0 || textureOf(mixFiles.Mask) < 0))
                return mixIndex[material] = -1;
            // Success appends a MapObjectMix and returns its list index; the tints are the first
            // three entries of the mix.
            mixIndex[material] = index = mixList.Count;
            mixList.Add(new MapObjectMix(mix.Kind, second, third, textureOf(mixFiles.Mask),
                textureOf(mixFiles.Dirt), mix.Tints[0], mix.Tints[1], mix.Tints[2],
                mix.TileScale, mixFiles.MaskRect, mix.DirtStrength,
                mixFiles.Global != null ? textureOf(mixFiles.Global) : -1));
            return index;
        }
        var output = batchList.Select(b =>
        {
            var draws = b.Source.Draws.Select((d, i) =>
            {
                var mix = mixOf(b.Source.Materials[i]);
                // Layered mixes draw without an alpha test.
                var reference = mix >= 0 && mixList[mix].Kind == MaterialMixKind.Tiles ? 0 : d.AlphaReference;
                // Draws without a texture get -1; a path that did not decode keeps its index,
                // pointing at a null entry in textures.
                return new MapObjectDraw(d.FirstVertex, d.VertexCount, d.Texture != null ? textureIndex[d.Texture] : -1,
                    reference, d.Foliage, mix);
            }).ToList();
            // Second UVs travel with the batch only when one of its draws uses a mix; destroyed
            // and inactive prefab batches start hidden.
            return new MapObjectBatch(b.Source.Vertices.ToArray(), draws, b.Transforms)
            { SecondUvs = draws.Any(d => d.Mix >= 0) ? b.Source.SecondUvs.ToArray() : null,
              StartsHidden = b.Source.Destroyed || b.Source.Hidden };
        }).ToList();
        // missing counts models and renders whose files could not be read.
        return new MapObjectSet(output, textures, trees, missing)
        { Collision = new MapCollision(output), Mixes = mixList,
          Destructibles = destructibleSet(layout, batchList),
          Scenario = scenarioParts(prefabParts, batchList),
          TerrainZones = terrain };
    }

    /// <summary>Tree species with a readable .srt go in as textured batches; the
    /// instances of the others fall back to generated proxy shapes.</summary>
    private static List<MapTreeBatch> readTrees(MapContentFiles files, MapObjectLayout layout,
        uint gameplayBit, ConcurrentBag<(MapObjectBatchSource Source, Matrix4x4[] Transforms)> batches,
        GraphicsProfile graphics, CancellationToken token)
    {
        // Tree instances are grouped by species path, and each species is read once in parallel.
        var groups = layout.Trees.Where(t => (t.Mask & gameplayBit) != 0)
            .GroupBy(t => t.Species, StringComparer.OrdinalIgnoreCase).ToList();
        var read = new ConcurrentBag<(IGrouping<string, MapTreeInstance>, MapObjectBatchSource?)>();
        Parallel.ForEach(groups, new ParallelOptions { CancellationToken = token }, group =>
            read.Add((group, readTree(files, group.Key))));
        // Triangles of readable species times their instance counts set the share kept: a species
        // of 500 triangles with 200 trees adds 100,000.
        var wanted = read.Where(r => r.Item2 != null)
            .Sum(r => (long)(r.Item2!.Vertices.Count / MapObjectBatch.FloatsPerVertex / 3) * r.Item1.Count());
        var share = graphics.TreeShare(wanted);
        var kept = new List<MapTreeInstance>();
        foreach (var (group, source) in read)
        {
            // The same share thins textured and proxy trees alike, decided per instance transform.
            var instances = group.Where(t => GraphicsProfile.KeepsTree(t.Transform, share)).ToList();
            if (source == null)
            {
                // A species whose .srt cannot be read sends its kept instances to proxy shapes.
                kept.AddRange(instances);
                continue;
            }
            var transforms = instances.Select(t => t.Transform).ToArray();
            // A species that lost every instance adds no batch.
            if (transforms is [_, ..])
            {
                source.Ids = instances.Select(t => t.Index).ToArray();
                source.Trees = true;
                batches.Add((source, transforms));
            }
        }

        return buildTrees(kept);
    }

    /// <summary>The last non-empty LOD of a tree's .srt as one batch; its textures
    /// sit beside the .srt file.</summary>
    private static MapObjectBatchSource? readTree(MapContentFiles files, string species)
    {
        SrtModel? srt;
        try
        {
            // Only InvalidDataException is caught; a missing file also ends in null through the
            // lod check below.
            var data = files.Read(species);
            srt = data != null ? SrtReader.Parse(data) : null;
        }
        catch (InvalidDataException)
        {
            return null;
        }
        var lod = srt?.Lods.LastOrDefault(l => l.Count > 0);
        if (lod == null)
            return null;
        // Texture names are relative to the .srt's folder: "a/b/c.srt" prefixes each diffuse name
        // with "a/b/".
        var folder = species[..(species.LastIndexOf('/') + 1)];
        var source = new MapObjectBatchSource();
        foreach (var draw in lod)
        {
            // Draws are laid out back to back, each starting where the vertices added so far end;
            // every tree draw is foliage with a fixed alpha cut and no material, so trees never
            // mix.
            source.Draws.Add((source.Vertices.Count / MapObjectBatch.FloatsPerVertex, draw.Vertices.Length / MapObjectBatch.FloatsPerVertex,
                folder + draw.Diffuse, TreeAlphaCut, true));
            source.Materials.Add(null);
            source.Vertices.AddRange(draw.Vertices);
        }
        return source;
    }

    /// <summary>Counts each model LOD's triangles from its primitive groups, once.</summary>
    private static Dictionary<int, int> chooseLods(List<(int Model, int Instances)> used, MapObjectLayout layout,
        Func<string, PrimitivesReader?> reader, long budget)
    {
        // Counts are cached per model and lod because ChooseLods asks for the same pair again
        // while stepping down.
        var triangles = new Dictionary<(int, int), long>();
        return ChooseLods(used, model => layout.Models[model].Lods.Count, (model, lod) =>
        {
            if (triangles.TryGetValue((model, lod), out var cached))
                return cached;
            var count = 0L;
            foreach (var render in layout.Models[model].Lods[lod])
            {
                // A render whose primitives fail to parse adds no triangles instead of stopping
                // the count.
                try
                {
                    var primitives = reader(render.File);
                    if (primitives != null)
                    {
                        var groups = primitives.ReadIndices(render.IndicesSection).Item2;
                        if (groups != null && render.Group >= 0 && render.Group < groups.Length)
                            count += groups[render.Group].Primitives;
                    }
                }
                catch (InvalidDataException)
                {
                }
            }
            return triangles[(model, lod)] = count;
        }, budget);
    }

    /// <summary>Every model starts at the preferred detail level; while the total
    /// triangle count exceeds the budget, the model costing the most triangles
    /// steps down one level.</summary>
    public static Dictionary<int, int> ChooseLods(
        IReadOnlyList<(int Model, int Instances)> used, Func<int, int> lodsOf,
        Func<int, int, long> trianglesOf, long budget)
    {
        var lods = new Dictionary<int, int>();
        var triangles = 0L;
        foreach (var (model, instances) in used)
        {
            var count = lodsOf(model);
            // Models without lods get no entry.
            if (count <= 0)
                continue;
            // A model with a single lod starts at lod 0.
            lods[model] = Math.Min(PreferredLod, count - 1);
            triangles += trianglesOf(model, lods[model]) * instances;
        }
        // Example with budget 1000: model A (2 lods, 300 triangles at lod 1) used 3 times and B (3
        // lods, 100 at lod 1, 40 at lod 2) used twice start at 900 + 200 = 1100; A is at its last
        // lod, so B steps down, giving 900 + 80 = 980, and the loop ends.
        while (triangles > budget)
        {
            int? best = null;
            var bestTriangles = 0L;
            foreach (var (model, instances) in used)
            {
                // Models already at their last lod are not candidates; the highest cost, triangles
                // times instances, steps down, and on a tie the first in the list wins.
                if (!lods.TryGetValue(model, out var lod) || lod + 1 >= lodsOf(model))
                    continue;
                var cost = trianglesOf(model, lod) * instances;
                if (cost > bestTriangles)
                {
                    bestTriangles = cost;
                    best = model;
                }
            }
            // When nothing can step down further the loop ends and the total may stay above the
            // budget.
            if (best == null)
                break;
            // Uses the first entry listed for that model.
            var bestInstances = used.First(u => u.Model == best.Value).Instances;
            triangles += (trianglesOf(best.Value, lods[best.Value] + 1) - trianglesOf(best.Value, lods[best.Value])) * bestInstances;
            lods[best.Value]++;
        }
        return lods;
    }

    /// <summary>A texture's bytes; an .atlas stands for the first texture its
    /// processed directory names.</summary>
    private static byte[]? readTexture(MapContentFiles files, string path)
    {
        // Plain paths are read directly; for an .atlas, the first tile named in its processed
        // directory is read with its extension changed to .dds.
        if (!path.EndsWith(".atlas", StringComparison.OrdinalIgnoreCase))
            return files.Read(path);
        var atlas = files.Read(path + "_processed");
        if (atlas == null || FirstAtlasTile(atlas) is not { } tile)
            return null;
        return files.Read(Path.ChangeExtension(tile, ".dds"));
    }

    /// <summary>The first texture file name found in an atlas directory.</summary>
    public static string? FirstAtlasTile(byte[] atlas) =>
        Regex.Match(System.Text.Encoding.ASCII.GetString(atlas),
            @"[A-Za-z0-9_/\.\-]+\.(?:png|dds|tga)", RegexOptions.CultureInvariant) is { Success: true } m
            ? m.Value : null;

    /// <summary>One LOD of a space.bin model as a batch source; effect materials
    /// are left out and unreadable primitives are counted as missing.</summary>
    private static MapObjectBatchSource readModel(IReadOnlyList<MapObjectRender> renders,
        IReadOnlyList<MapObjectMaterial> materials, Func<string, PrimitivesReader?> reader,
        bool mixed, ref int missing)
    {
        var source = new MapObjectBatchSource();
        foreach (var render in renders)
        {
            // Renders whose material index is out of range or whose effect isEffect rejects are
            // skipped without counting as missing.
            var material = render.Material >= 0 && render.Material < materials.Count
                ? materials[render.Material] : null;
            if (material == null || isEffect(material.Effect))
                continue;
            var primitives = reader(render.File);
            if (primitives == null)
            {
                // Unreadable primitives count once per render.
                Interlocked.Increment(ref missing);
                continue;
            }
            try
            {
                var (positions, uvs) = primitives.ReadVertices(render.VerticesSection);
                var (indices, groups) = primitives.ReadIndices(render.IndicesSection);
                if (render.Group < 0 || render.Group >= groups.Length)
                    continue;
                var group = groups[render.Group];
                var first = source.Vertices.Count / MapObjectBatch.FloatsPerVertex;
                var vertexCount = 0;
                // Here second UVs are read per render whenever mixing is on and the material
                // mixes, and kept only when their count matches the positions.
                var second = mixed && material.Mix != null ? primitives.ReadSecondUvs(render.VerticesSection) : null;
                second = second != null && second.Length == positions.Length ? second : null;
                for (var t = 0; t < group.Primitives; t++)
                {
                    var start = group.StartIndex + 3 * t;
                    if (start + 2 >= indices.Length)
                        break;
                    var i0 = indices[start];
                    var i1 = indices[start + 1];
                    var i2 = indices[start + 2];
                    if (i0 >= positions.Length || i1 >= positions.Length || i2 >= positions.Length)
                        continue;
                    // Positions stay as stored; the instance transforms travel separately with the
                    // batch.
                    var normal = Vector3.Cross(positions[i1] - positions[i0],
                        positions[i2] - positions[i0]);
                    normal = normal.LengthSquared() > 0 ? Vector3.Normalize(normal) : Vector3.UnitY;
                    foreach (var (point, vertex) in new[] { (positions[i0], i0),
                        (positions[i1], i1), (positions[i2], i2) })
                    {
                        source.Vertices.AddRange(new[] { point.X, point.Y, point.Z,
                            normal.X, normal.Y, normal.Z, uvs[vertex].X, uvs[vertex].Y });
                        source.SecondUvs.AddRange(second != null
                            ? [second[vertex].X, second[vertex].Y] : [0f, 0f]);
                    }
                    vertexCount += 3;
                }
                if (vertexCount > 0)
                {
                    source.Draws.Add((first, vertexCount, material.Diffuse,
                        material.AlphaTest ? material.AlphaReference : 0f, false));
                    source.Materials.Add(second != null ? material : null);
                }
            }
            catch (InvalidDataException)
            {
                // A parse failure counts the render as missing; draws added for earlier renders
                // stay.
                Interlocked.Increment(ref missing);
            }
        }
        return source;
    }

    /// <summary>Effect materials the static pass does not draw: empty, volumetric,
    /// light-only, emissive and animated ones.</summary>
    private static bool isEffect(string effect) =>
        effect.Length == 0 || effect.Contains("volumetric", StringComparison.OrdinalIgnoreCase) ||
        effect.Contains("lightonly_alpha", StringComparison.OrdinalIgnoreCase) ||
        effect.Contains("emissive", StringComparison.OrdinalIgnoreCase) ||
        effect.Contains("vector_animation", StringComparison.OrdinalIgnoreCase);

    /// <summary>Proxy shape, default height and tint of a tree species, from its
    /// file name; a height such as "12m" in the name wins over the default.</summary>
    public static (TreeShape Shape, float Height, Vector3 Tint) TreeLook(string species)
    {
        // Matching runs on the lowercased full path, but the height is read from the file name
        // only: "x/conifer_18m.srt" gives a conifer 18 high, and "x/pine.srt" falls through to a
        // crown of 12.
        var key = species.ToLowerInvariant();
        var fileName = key[(key.LastIndexOf('/') + 1)..];
        // Takes the first number followed by m, such as 2.5 in "tree_2.5m".
        var match = TreeHeight.Match(fileName);
        var height = match.Success ? float.Parse(match.Groups[1].Value,
            System.Globalization.CultureInfo.InvariantCulture) : 0;
        // Checks run in order, so a name matching several groups takes the first.
        if (key.Contains("brokentree") || key.Contains("drytree") || key.Contains("burned"))
            return (TreeShape.Trunk, height > 0 ? height : 7, new Vector3(0.30f, 0.26f, 0.22f));
        if (key.Contains("sunflower") || key.Contains("reed") || key.Contains("/misc/"))
            return (TreeShape.Bush, height > 0 ? height : 1.4f,
                key.Contains("sunflower") ? new Vector3(0.50f, 0.48f, 0.16f) : new Vector3(0.42f, 0.46f, 0.22f));
        if (key.Contains("shrub") || key.Contains("bush"))
            return (TreeShape.Bush, height > 0 ? height : 3, new Vector3(0.24f, 0.36f, 0.15f));
        if (key.Contains("conifer"))
            return (TreeShape.Conifer, height > 0 ? height : 14, new Vector3(0.13f, 0.27f, 0.17f));
        return (TreeShape.Crown, height > 0 ? height : 12, new Vector3(0.22f, 0.36f, 0.14f));
    }

    /// <summary>
    /// Groups proxy trees by shape, scaling each unit-height proxy uniformly by its height before
    /// the tree's own transform.
    /// </summary>
    private static List<MapTreeBatch> buildTrees(IEnumerable<MapTreeInstance> trees)
    {
        var groups = new Dictionary<TreeShape, (List<Matrix4x4> Transforms, List<Vector3> Tints)>();
        foreach (var tree in trees)
        {
            var look = TreeLook(tree.Species);
            if (!groups.TryGetValue(look.Shape, out var group))
                groups[look.Shape] = group = (new List<Matrix4x4>(), new List<Vector3>());
            group.Transforms.Add(Matrix4x4.CreateScale(look.Height) * tree.Transform);
            // A small brightness variation derived from the tree's position.
            var shade = 0.85f + 0.3f * ((int)MathF.Abs(tree.Transform.M41 * 7 + tree.Transform.M43 * 13) % 17 / 16f);
            // With x 10 and z 20 the sum is 70 + 260 = 330, 330 % 17 = 7, and shade = 0.85 + 0.3 ×
            // 7/16 ≈ 0.98; shades lie between 0.85 and 1.15.
            group.Tints.Add(look.Tint * shade);
        }
        return groups.Select(g => new MapTreeBatch(g.Key, g.Value.Transforms.ToArray(), g.Value.Tints.ToArray()))
            .ToList();
    }

    /// <summary>A unit-height proxy mesh for a tree shape: position and normal
    /// per vertex.</summary>
    public static float[] TreeMesh(TreeShape shape)
    {
        // Six floats per vertex, position then flat face normal; the mesh spans height 0 to 1 and
        // buildTrees scales it by the species height.
        var data = new List<float>();
        // A point at height y on a circle of radius r, at angle a around the vertical axis.
        Vector3 at(float y, float r, float a) =>
            new(r * MathF.Cos(a), y, r * MathF.Sin(a));
        void triangle(Vector3 a, Vector3 b, Vector3 c)
        {
            var normal = Vector3.Cross(b - a, c - a);
            normal = normal.LengthSquared() > 0 ? Vector3.Normalize(normal) : Vector3.UnitY;
            foreach (var point in new[] { a, b, c })
                data.AddRange([point.X, point.Y, point.Z, normal.X, normal.Y, normal.Z]);
        }
        // Tapers from (y0,r0) to (y1,r1).
        void frustum(float y0, float r0, float y1, float r1, int sides)
        {
            // Each side adds one triangle, plus a second unless the top radius is zero, which
            // closes the section to a point: 7 sides give 14 triangles, or 7 for a cone.
            for (var i = 0; i < sides; i++)
            {
                var a = MathF.Tau * i / sides;
                var b = MathF.Tau * (i + 1) / sides;
                triangle(at(y0, r0, a), at(y1, r1, a), at(y0, r0, b));
                if (r1 > 0)
                    triangle(at(y0, r0, b), at(y1, r1, a), at(y1, r1, b));
            }
        }
        switch (shape)
        {
            // Sections overlap in height; the conifer's lower cone starts at 0.15, below the
            // trunk's top at 0.20.
            case TreeShape.Conifer:
                frustum(0, 0.02f, 0.20f, 0.018f, 5);
                frustum(0.15f, 0.20f, 0.55f, 0.110f, 7);
                frustum(0.45f, 0.150f, 1f, 0f, 7);
                break;
            case TreeShape.Crown:
                frustum(0, 0.03f, 0.40f, 0.025f, 5);
                frustum(0.3f, 0.18f, 0.5f, 0.32f, 8);
                frustum(0.5f, 0.32f, 0.8f, 0.28f, 8);
                frustum(0.8f, 0.28f, 1f, 0f, 8);
                break;
            case TreeShape.Bush:
                frustum(0, 0.30f, 0.45f, 0.50f, 7);
                frustum(0.45f, 0.50f, 1f, 0f, 7);
                break;
            default:
                frustum(0, 0.05f, 1f, 0.012f, 5);
                break;
        }
        return data.ToArray();
    }

    private static MapDestructibleSet? destructibleSet(MapObjectLayout layout,
        IReadOnlyList<(MapObjectBatchSource Source, Matrix4x4[] Transforms)> batches)
    {
        // Null when the layout holds no destructible data.
        var destructibles = layout.Destructibles;
        if (destructibles == null)
            return null;
        var intact = new Dictionary<int, (int Batch, int Instance)>();
        var trees = new Dictionary<int, (int Batch, int Instance)>();
        var destroyed = new Dictionary<int, int>();
        // Ids map each drawn instance or tree index to its batch and slot: intact batches to
        // (batch, position in Ids), tree batches in their own table, and destroyed batches only to
        // the batch index, since debris shares the intact Ids.
        for (var b = 0; b < batches.Count; b++)
        {
            var source = batches[b].Source;
            var ids = source.Ids;
            if (ids == null)
                continue;
            for (var i = 0; i < ids.Length; i++)
                if (source.Destroyed)
                    destroyed[ids[i]] = b;
                else
                    (source.Trees ? trees : intact)[ids[i]] = (b, i);
        }
        // Instance index to model index, to reach the model's destruction record.
        var instanceById = layout.Instances.ToDictionary(i => i.Index, i => i.Model);
        var treeFall = layout.Trees.ToDictionary(t => t.Index, t => t.Fall);
        var parts = new Dictionary<int, DestructiblePart[]>(destructibles.Count);
        // Each destructible key gets one part per reference, in reference order.
        foreach (var (chunk, index) in destructibles.Keys)
        {
            var references = destructibles.References(chunk, index);
            var set = new DestructiblePart[references.Length];
            for (var j = 0; j < references.Length; j++)
            {
                // The low 31 bits are the instance or tree index.
                var reference = (int)references[j] & 0x7FFFFFFF;
                if ((references[j] & MapDestructibleLayout.TreeFlag) != 0)
                {
                    // Tree references carry the high bit; a tree always falls.
                    var treeSlot = trees.TryGetValue(reference, out var at) ? at : (-1, -1);
                    set[j] = new DestructiblePart(true, true, false, -1, treeSlot.Item1, treeSlot.Item2, -1,
                        treeFall.GetValueOrDefault(reference) ?? default);
                    continue;
                }
                var destruction = instanceById.TryGetValue(reference, out var modelId) &&
                    modelId >= 0 && modelId < layout.Models.Count ? layout.Models[modelId].Destruction : null;
                // (-1, -1) when the instance was not drawn. destroyed gives -1 when there is no
                // destroyed batch.
                var intactSlot = intact.TryGetValue(reference, out var hit) ? hit : (-1, -1);
                // Falls and its negation go in as two flags, both false when the model has no
                // destruction data, in which case the module kind is -1.
                set[j] = new DestructiblePart(false, destruction != null && destruction.Falls,
                    destruction != null && !destruction.Falls, destruction?.ModuleKind ?? -1,
                    intactSlot.Item1, intactSlot.Item2, destroyed.GetValueOrDefault(reference, -1),
                    destruction?.Fall ?? default);
            }
            // The set is keyed by MapDestructibleSet.Key of chunk and index.
            parts[MapDestructibleSet.Key(chunk, index)] = set;
        }
        return new MapDestructibleSet(parts);
    }

    /// <summary>Tile index to file name from a processed .atlas: after a 16-byte
    /// header, each record holds a tile rectangle and a zero-terminated name.</summary>
    public static IReadOnlyDictionary<int, string> AtlasTiles(byte[] atlas)
    {
        var tiles = new Dictionary<int, string>();
        // A buffer under 32 bytes or whose first value is not 1 gives an empty directory.
        if (atlas.Length < 32 || BinaryPrimitives.ReadUInt32LittleEndian(atlas) != 1)
            return tiles;
        var atlasWidth = BinaryPrimitives.ReadInt32LittleEndian(atlas.AsSpan(4));
        var offset = 16;
        while (offset + 16 < atlas.Length)
        {
            var tileMinimumX = BinaryPrimitives.ReadInt32LittleEndian(atlas.AsSpan(offset));
            var tileMaximumX = BinaryPrimitives.ReadInt32LittleEndian(atlas.AsSpan(offset + 4));
            var tileMinimumY = BinaryPrimitives.ReadInt32LittleEndian(atlas.AsSpan(offset + 8));
            var tileMaximumY = BinaryPrimitives.ReadInt32LittleEndian(atlas.AsSpan(offset + 12));
            var end = Array.IndexOf(atlas, (byte)0, offset + 16);
            // Parsing stops at the first record without a terminating zero or with an empty,
            // negative or over-wide rectangle; tiles read before it are kept.
            if (end < 0 || tileMaximumX <= tileMinimumX || tileMaximumY <= tileMinimumY ||
                tileMinimumX < 0 || tileMinimumY < 0 || tileMaximumX > atlasWidth)
                break;
            // With atlas width 1024 and a tile from x 256 to 512 and y 512 to 768: 4 tiles per
            // row, row 512 / 256 = 2, column 1, so index 2 × 4 + 1 = 9.
            var tilesPerRow = Math.Max(1, atlasWidth / (tileMaximumX - tileMinimumX));
            tiles[(tileMinimumY / (tileMaximumY - tileMinimumY)) * tilesPerRow + tileMinimumX / (tileMaximumX - tileMinimumX)] =
                System.Text.Encoding.ASCII.GetString(atlas, offset + 16, end - offset - 16);
            // The next record starts right after the name's zero byte.
            offset = end + 1;
        }
        return tiles;
    }

    /// <summary>UV scale and offset of one cell of a columns x rows grid.</summary>
    public static Vector4 AtlasCell(int index, float columns, float rows)
    {
        // Index 5 in a 4 x 2 grid gives scale (0.25, 0.5) and offset (0.25, 0.5), column 1 of row
        // 1; counts under 1 are treated as 1.
        var cellColumns = Math.Max(1, (int)columns);
        var cellRows = Math.Max(1, (int)rows);
        return new(1f / cellColumns, 1f / cellRows,
            (float)(index % cellColumns) / cellColumns,
            (float)(index / cellColumns) / cellRows);
    }

    /// <summary>Decodes a texture; a path of five '|'-separated fields
    /// (file, index, columns, rows, inset flag) names one tile of a grid texture.</summary>
    private static TextureImage? decodeTexture(MapContentFiles files, string path,
        int size, bool alpha = false)
    {
        var parts = path.Split(AtlasCut);
        if (parts.Length != 5)
        {
            // Any other path, .atlas ones included, goes through readTexture.
            if (readTexture(files, path) is not { } bytes)
                return null;
            return DdsTexture.Decode(bytes, size, alpha);
        }
        // The whole grid is decoded at the tile size times the larger grid dimension, capped at
        // 2048, before one tile is cut: size 512 with a 4 x 2 grid asks for 2048.
        var (columns, rows, index) = (int.Parse(parts[2]), int.Parse(parts[3]), int.Parse(parts[1]));
        var backing = files.Read(parts[0]);
        if (backing == null)
            return null;
        return DdsTexture.Decode(backing, Math.Min(2048, size * Math.Max(columns, rows)), alpha) is { } atlasImage
            ? CutAtlasTile(atlasImage, index, columns, rows, parts[4] == "1") : null;
    }

    /// <summary>One tile of a columns x rows grid atlas, as nearest texels; with
    /// <paramref name="withoutBorder"/> the tile is inset by a sixteenth on each
    /// side so that neighbouring tiles do not bleed in.</summary>
    public static TextureImage CutAtlasTile(TextureImage atlas, int index, int columns, int rows,
        bool withoutBorder = true)
    {
        // A 1024-wide atlas with 4 columns has 256-texel cells; with the border, tile 1 starts at
        // 256 + 16 = 272 and is 224 wide.
        var (inset, fraction) = withoutBorder ? (AtlasBorder, AtlasInner) : (0f, 1f);
        var (cellWidth, cellHeight) = (atlas.Width / (float)columns, atlas.Height / (float)rows);
        var (originX, originY) = (index % columns * cellWidth + inset * cellWidth,
            index / columns * cellHeight + inset * cellHeight);
        var width = Math.Max(1, (int)(cellWidth * fraction));
        var height = Math.Max(1, (int)(cellHeight * fraction));
        var pixels = new uint[width * height];
        for (var y = 0; y < height; y++)
        {
            // Source coordinates are clamped to the atlas, so a grid that does not divide the
            // image evenly reads only texels inside it.
            var sourceY = Math.Clamp((int)originY + y, 0, atlas.Height - 1);
            for (var x = 0; x < width; x++)
                pixels[y * width + x] = atlas.Pixels[sourceY * atlas.Width +
                    Math.Clamp((int)originX + x, 0, atlas.Width - 1)];
        }
        return new TextureImage(width, height, pixels);
    }

    /// <summary>
    /// Returns null for a null path, the path itself when it exists, and otherwise the .dds of the
    /// same stem with backslashes turned to forward slashes, or null when that is absent too;
    /// "a\b.tga" checks "a/b.dds".
    /// </summary>
    private static string? existing(MapContentFiles files, string? path)
    {
        if (path == null || files.Exists(path))
            return path;
        // Fall back to a .dds file of the same stem.
        var ddsPath = Path.ChangeExtension(path, ".dds").Replace('\\', '/');
        return files.Exists(ddsPath) ? ddsPath : null;
    }
}
