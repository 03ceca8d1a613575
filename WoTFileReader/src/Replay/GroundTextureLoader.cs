namespace WoTFileReader.Replay;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using WoTFileReader.Armor;

/// <summary>
/// Loads a cluster's ground textures. The aerial overview <c>spaces/&lt;map&gt;/global_AM.dds</c> is
/// already a tiled atlas, so it uploads as is. The splatted ground detail has to be composited: each
/// chunk's layers are drawn, resized to one tile, onto that chunk's cell of a flat atlas that holds
/// every tile the cluster uses.
/// </summary>
public static class GroundTextureLoader
{
    /// <summary>
    /// Loads and composites the chunks' terrain, or returns <c>null</c> when there is none. The zips
    /// are read one at a time, in order, a chunk at a time.
    /// </summary>
    public static GroundTextures? Load(
        string gameDirectory, string mapName, MapContentFiles files, GraphicsProfile graphics,
        CancellationToken token = default)
    {
        // The overview alone: the map reads unchanged without its terrain.
        var color = files.Read($"spaces/{mapName}/global_AM.dds") is byte[] bytes
            ? PackedTexture.Read(bytes, graphics.GroundColorSize)
            : null;
        // Every chunk found is recorded, even with null layers, so the rectangle in Build still
        // covers it. A chunk seen in a later package overwrites the earlier one.
        var read = new Dictionary<(int Column, int Row), TerrainChunkLayers?>();
        // Without space.settings each chunk is taken as 100 units wide.
        var chunkSize = files.Read($"spaces/{mapName}/space.settings") is byte[] settings
            ? MapTerrainReader.ReadChunkSize(settings)
            : 100f;
        foreach (var package in MapLoader.MapPackages(Path.Combine(gameDirectory, "res", "packages"), mapName))
        {
            // Each package is disposed before the next one opens, so only one zip is open at a
            // time.
            using var zip = ZipFile.OpenRead(package);
            foreach (var entry in zip.Entries)
            {
                // Only entries under this map's folder whose name parses as a chunk are chunks;
                // everything else is skipped.
                if (!entry.FullName.StartsWith($"spaces/{mapName}/", StringComparison.OrdinalIgnoreCase) ||
                    MapTerrainReader.ParseChunkName(entry.Name) is not (var column, var row))
                    continue;
                token.ThrowIfCancellationRequested();
                // With no tile size, chunks are still recorded without being read, so the
                // rectangle keeps its extent.
                if (graphics.GroundTileSize <= 0)
                { read[(column, row)] = null; continue; }

                using MemoryStream copy = new();
                // The nested archive is read from an in-memory copy of the entry.
                using (var source = entry.Open()) source.CopyTo(copy);
                // CopyTo leaves the stream at its end, so the archive would read from there
                // without this rewind.
                copy.Position = 0;
                try
                {
                    using var archive = new ZipArchive(copy, ZipArchiveMode.Read);
                    // A chunk that fails to read stays in the dictionary as null: it keeps its
                    // blank cell.
                    read[(column, row)] = TerrainLayerReader.Read(archive);
                }
                catch (Exception e) when (ErrorLog.IsRecoverable(e))
                { read[(column, row)] = null; }
            }
        }
        // With no chunk entry at all the result is null, even when the overview loaded.
        if (read.Count == 0) return null;

        // Each distinct tile is read and resized once, in parallel. A tile that will not load reads
        // as absent.
        var terrain = Build(read, chunkSize, color, graphics.GroundBlendAtlas, name =>
        {
            // Runs inside Parallel.For, so a cancellation surfaces wrapped in an
            // AggregateException.
            token.ThrowIfCancellationRequested();
            return files.Read(name) is { } raw ? DdsTexture.Decode(raw, graphics.GroundTileSize) : null;
        }, graphics.GroundTileSize);
        // Neither: nothing to draw at all.
        return terrain.Color is not null || terrain.HasLayers ? terrain : null;
    }

    /// <summary>
    /// The game's terrain from its tile sources: each layer's tile, resized to <paramref name="tileSize"/>,
    /// is recorded for its chunk, and the weights of up to eight layers are drawn onto the chunk's cell of
    /// two flat atlases, four layers to each. The cell is halved while the atlas would be bigger than
    /// <paramref name="maxAtlas"/>; when it still does not fit, no layers are drawn at all.
    /// </summary>
    public static GroundTextures Build(
        IReadOnlyDictionary<(int Column, int Row), TerrainChunkLayers?> chunks, float chunkSize,
        PackedTexture? color, int maxAtlas, Func<string, TextureImage?> readTile, int tileSize)
    {
        // The rectangle is whole: every chunk the cluster contains, even those whose layers come out
        // empty, so the rim of empty chunks around the blended ones still has a cell (and is blank).
        var firstColumn = chunks.Keys.Min(c => c.Column); var lastColumn = chunks.Keys.Max(c => c.Column);
        var firstRow = chunks.Keys.Min(c => c.Row); var lastRow = chunks.Keys.Max(c => c.Row);
        var columns = lastColumn - firstColumn + 1; var rows = lastRow - firstRow + 1;
        // Each chunk gets 8 layer records of 12 floats each. For example, 3 columns by 2 rows give
        // 6 * 8 * 12 = 576 floats.
        var layers = new float[columns * rows * 8 * 12];
        // Offset 3 of every record is the tile slot. -1 marks a layer with no tile, and stays for
        // every layer that is never filled.
        for (var k = 3; k < layers.Length; k += 12) layers[k] = -1;

        // A chunk with layers to draw. The list is fetched once, here, and used both for how big the
        // atlas gets and for what is drawn into it.
        var given = chunks.Where(c => c.Value is not null).ToList();
        // Every cell of one atlas shares its size, so the atlas has to fit the biggest cell of all: the
        // scale is shared. Halving steps, never higher than the tiles themselves.
        var cell = given.Count == 0 ? 0 : given.Max(c => c.Value!.Size);
        while (cell > 8 && Math.Max(columns, rows) * cell > maxAtlas) cell /= 2;
        // Even when nothing is drawn, the layer records, all marked absent, and the rectangle are
        // still returned.
        if (given.Count == 0 || tileSize <= 0 || maxAtlas <= 0 || Math.Max(columns, rows) * cell > maxAtlas)
            return new GroundTextures(firstColumn * chunkSize, firstRow * chunkSize, chunkSize, columns,
                rows, color, 0, null, null, layers, Array.Empty<TextureImage>());

        // One read and one resize per distinct tile, even when it sits under several layers, and the
        // tiles open in parallel.
        var names = given.SelectMany(c => c.Value!.Layers).Select(l => l.Texture).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var loaded = new TextureImage?[names.Count];
        // Each index is written by one iteration only, so the array needs no lock.
        Parallel.For(0, names.Count, i => loaded[i] = readTile(names[i]) is { } image ? Resize(image, tileSize) : null);
        // Tiles that failed get no slot. Their layers keep slot -1 and draw no weights.
        var slots = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var resized = new List<TextureImage>();
        var tints = new List<Vector3>();    // mean RGB of each loaded tile
        for (var i = 0; i < names.Count; i++)
            if (loaded[i] is { } resizedTile)
            {
                slots[names[i]] = resized.Count;
                resized.Add(resizedTile);
                tints.Add(AverageColor(resizedTile));
            }

        // RGBA bytes, with one layer per channel (layer % 4). For example, 3 by 2 chunks at cell
        // 128 give 384 * 256 * 4 = 393,216 bytes.
        var width = columns * cell; var height = rows * cell;
        var textures = new byte[width * height * 4];
        var blend = new byte[width * height * 4];                       // layers 4-7
        foreach (var (at, terrain) in given)
        {
            var (column, row) = at;
            // Row-major index of the chunk within the rectangle.
            var chunk = (row - firstRow) * columns + (column - firstColumn);
            var x0 = (column - firstColumn) * cell; var y0 = (row - firstRow) * cell;
            // Layers past the eighth are ignored.
            for (var layer = 0; layer < Math.Min(terrain!.Layers.Count, 8); layer++)
            {
                var source = terrain.Layers[layer];
                if (slots.TryGetValue(source.Texture, out var slot))
                {
                    var n = GroundTextures.LayerOffset(chunk, layer);
                    (layers[n], layers[n + 1], layers[n + 2], layers[n + 3]) = (source.U.X, source.U.Y, source.U.Z, slot);
                    (layers[n + 4], layers[n + 5], layers[n + 6]) = (source.V.X, source.V.Y, source.V.Z);
                    (layers[n + 8], layers[n + 9], layers[n + 10]) = (tints[slot].X, tints[slot].Y, tints[slot].Z);
                    // The weights of this one layer only, in its own channel of the cell.
                    var target = layer < 4 ? textures : blend;
                    var weights = terrain.Weights[layer];
                    // Weight texels per cell texel. For example, Size 256 and cell 64 give 4, so
                    // each cell texel averages a 4 by 4 square.
                    var factor = (float)terrain.Size / cell;
                    for (var y = 0; y < cell; y++)
                        for (var x = 0; x < cell; x++)
                            target[((y0 + y) * width + x0 + x) * 4 + layer % 4] = sample(weights, terrain.Size, x, y, factor);
                }
            }
        }
        return new GroundTextures(firstColumn * chunkSize, firstRow * chunkSize, chunkSize,
            columns, rows, color, cell, textures, blend, layers, resized);
    }

    /// <summary>
    /// One texel of a layer's weights: next-neighbour when each cell texel is at least one weight
    /// texel wide, otherwise the mean of the square of weights the texel covers.
    /// </summary>
    static byte sample(byte[] weights, int size, int column, int row, float factor)
    {
        // The clamps keep reads inside the last row and column.
        if (factor <= 1)
            return weights[Math.Min(size - 1, (int)(row * factor)) * size
                + Math.Min(size - 1, (int)(column * factor))];
        var span = (int)factor;
        var sum = 0;
        for (var dy = 0; dy < span; dy++)
            for (var dx = 0; dx < span; dx++)
                sum += weights[Math.Min(size - 1, row * span + dy) * size
                    + Math.Min(size - 1, column * span + dx)];
        // The mean of byte values is at most 255, so the cast cannot wrap.
        return (byte)(sum / (span * span));
    }

    /// <summary>The mean of an image's colours, opaque. RGB are the fold's column order: R first.</summary>
    public static Vector3 AverageColor(TextureImage image)
    {
        // Sums are kept in long: an int would overflow past about 8.4 million white pixels.
        long r = 0, g = 0, b = 0;
        foreach (var pixel in image.Pixels)   // 0xAARRGGBB
        { r += (pixel >> 16) & 0xFF; g += (pixel >> 8) & 0xFF; b += pixel & 0xFF; }
        // An empty image gives zero instead of dividing by zero. The channels come out between 0
        // and 1.
        var pixels = Math.Max(1, image.Pixels.Length) * 255f;
        return new Vector3(r / pixels, g / pixels, b / pixels);
    }

    /// <summary>An image brought to <paramref name="size"/>: halved first while at least twice too big.</summary>
    public static TextureImage Resize(TextureImage image, int size)
    {
        while (image.Width >= 2 * size && image.Height >= 2 * size) image = DdsTexture.Halve(image);
        // An image already at the size is returned as the same instance, not copied.
        if (image.Width == size && image.Height == size) return image;
        var pixels = new uint[size * size];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
                pixels[y * size + x] = image.Pixels[y * image.Height / size * image.Width + x * image.Width / size];
        return new TextureImage(size, size, pixels);
    }
}
