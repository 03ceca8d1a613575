/*
 * Reads a map's terrain heights from the client's zip packages and stitches them into one height
 * grid for the drawn sloped minimap view. Read scans each package that MapLoader.MapPackages
 * yields for the map, takes the chunk size from space.settings and each chunk's height file from
 * its nested zip, keyed by the chunk coordinates parsed from its file name. ReadHeights turns a
 * height file into a square sample array via RgbaPng, and Build joins the chunks, whose edges
 * overlap, into a single MapTerrain. MapTerrain then answers height queries by bilinear
 * interpolation with edge clamping.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using WoTFileReader.GameData;
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

/// <summary>Geländehöhen einer Karte für die nachgezeichnete Schrägansicht der Minimap.
/// Gitterwerte, quadratisches Raster; außerhalb an den Rändern begrenzt.</summary>
public sealed record MapTerrain(
    float OriginX, float OriginZ, float Spacing,
    int SamplesX, int SamplesZ, float[] Heights)
{
    /// <summary>
    /// World extent is the number of gaps times the spacing; for example, 11 samples at spacing 10
    /// give 100.
    /// </summary>
    public float SizeX => (SamplesX - 1) * Spacing;
    public float SizeZ => (SamplesZ - 1) * Spacing;

    /// <summary>
    /// Samples are stored row by row with z as the row. Clamping makes any index past an edge
    /// return the edge sample, which HeightAt relies on when it reads i + 1 and k + 1 on the last
    /// column or row.
    /// </summary>
    public float Height(int i, int k) => Heights[Math.Clamp(k, 0, SamplesZ - 1) * SamplesX + Math.Clamp(i, 0, SamplesX - 1)];

    /// <summary>Höhe am Weltpunkt (x, z) – bilinear, an den Rändern geklemmt.</summary>
    public float HeightAt(float x, float z)
    {
        // Converts world coordinates to a fractional grid index; for example, origin 0 and spacing
        // 10 turn x = 25 into fx = 2.5, giving i = 2 and tx = 0.5.
        float fx = (x - OriginX) / Spacing, fz = (z - OriginZ) / Spacing;
        var i = (int)MathF.Floor(fx); var k = (int)MathF.Floor(fz);
        float tx = Math.Clamp(fx - i, 0, 1), tz = Math.Clamp(fz - k, 0, 1);
        // Interpolates along x on rows k and k + 1, then between those rows along z; outside the
        // grid both corners clamp to the same edge sample, so the height stays constant beyond the
        // edge.
        float h0 = Height(i, k) + (Height(i + 1, k) - Height(i, k)) * tx;
        float h1 = Height(i, k + 1) + (Height(i + 1, k + 1) - Height(i, k + 1)) * tx;
        return h0 + (h1 - h0) * tz;
    }

    /// <summary>Median des senkrechten Abstands zum Gelände.</summary>
    public float MedianGap(IEnumerable<System.Numerics.Vector3> positions)
    {
        // Absolute vertical gaps, sorted ascending.
        var gaps = positions.Select(p => MathF.Abs(p.Y - HeightAt(p.X, p.Z))).Order().ToList();
        // Even counts take the upper middle value, for example index 2 of 4 gaps; no positions
        // yield 0.
        return gaps.Count == 0 ? 0 : gaps[gaps.Count / 2];
    }
}

/// <summary>Geländekacheln aus dem Client – Kacheln mit 2 Zellen Rand je Seite, Eckpunkte geteilt.</summary>
public static class MapTerrainReader
{
    /// <summary>
    /// Samples on each side of a chunk that Build drops before joining.
    /// </summary>
    private const int Border = 2;
    private const int MinSamples = 6;
    private const float DefaultChunkSize = 100f;
    /// <summary>
    /// Bytes in front of the embedded PNG.
    /// </summary>
    private const int HeaderSize = 36;

    public static MapTerrain? Read(string gameDirectory, string mapName)
    {
        var root = Path.Combine(gameDirectory, "res", "packages");
        var chunks = new Dictionary<(int X, int Z), float[]>();
        var chunkSize = DefaultChunkSize;
        // A later archive holding the same chunk replaces the earlier heights, and a later
        // space.settings replaces the chunk size.
        foreach (var archive in MapLoader.MapPackages(root, mapName))
        {
            using var zip = ZipFile.OpenRead(archive);
            foreach (var entry in zip.Entries)
            {
                if (!entry.FullName.StartsWith($"spaces/{mapName}/", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (entry.Name.Equals("space.settings", StringComparison.OrdinalIgnoreCase))
                    chunkSize = ReadChunkSize(read(entry));
                else if (ParseChunkName(entry.Name) is { } at)
                {
                    // Each chunk file is itself a zip archive, opened from memory.
                    using var chunk = new ZipArchive(new MemoryStream(read(entry)), ZipArchiveMode.Read);
                    var heights = chunk.GetEntry("terrain2/heights");
                    if (heights != null)
                        chunks[at] = ReadHeights(read(heights));
                }
            }
        }
        // Null when no chunk carried a heights entry.
        return chunks.Count == 0 ? null : Build(chunks, chunkSize);
    }

    /// <summary>Kachelname im Client: die Kachelkoordinaten als vorzeichenbehaftete 16-bit-Hexzahlen.</summary>
    public static (int X, int Z)? ParseChunkName(string fileName)
    {
        // Accepts only names of exactly eight hex digits followed by the suffix.
        if (!fileName.EndsWith("o.cdata_processed", StringComparison.OrdinalIgnoreCase) || fileName.Length != "XXXXZZZZo.cdata_processed".Length)
            return null;
        // Parsing as ushort and casting to short makes values from 8000 hex upward negative; for
        // example FFFF becomes -1.
        return ushort.TryParse(fileName.AsSpan(0, 4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var x)
            && ushort.TryParse(fileName.AsSpan(4, 4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var z)
            ? ((short)x, (short)z) : null;
    }

    /// <summary>Höhendatei einer Kachel: Kopf mit der Kennung „hmp“, danach ein PNG, dessen RGBA-Pixel
    /// die Höhen in Tausendstel Metern als 32-bit-Ganzzahlen tragen.</summary>
    public static float[] ReadHeights(byte[] data)
    {
        if (data.Length <= HeaderSize || data[0..3] is not [(byte)'h', (byte)'m', (byte)'p'])
            throw new InvalidDataException(Tr.L("Geländekachel: unbekanntes Format der Höhen"));
        var (width, height, rgba) = RgbaPng.Decode(data.AsSpan(HeaderSize));
        if (width < MinSamples || height != width)
            throw new InvalidDataException(Tr.L("Geländekachel: unerwartete Größe {0} × {1}", width, height));
        var samples = new float[width * height];
        // Each pixel's four bytes form one little-endian 32-bit integer in thousandths of a meter;
        // for example, 12345 becomes 12.345.
        for (var i = 0; i < samples.Length; i++)
            samples[i] = BinaryPrimitives.ReadInt32LittleEndian(rgba.AsSpan(4 * i)) / 1000f;
        return samples;
    }

    /// <summary>Setzt die Kacheln zu einem Gesamtgitter zusammen; Nachbarkacheln teilen sich ihre Randpunkte,
    /// Lücken erhalten die niedrigste Höhe.</summary>
    public static MapTerrain Build(IReadOnlyDictionary<(int X, int Z), float[]> chunks, float chunkSize)
    {
        int minX = chunks.Keys.Min(c => c.X), maxX = chunks.Keys.Max(c => c.X);
        int minZ = chunks.Keys.Min(c => c.Z), maxZ = chunks.Keys.Max(c => c.Z);
        // Resolution comes from the first chunk; every chunk is checked against it in the loop
        // below.
        var size = (int)Math.Round(Math.Sqrt(chunks.Values.First().Length));
        // Cells per chunk after dropping the border on both sides; for example, size 37 leaves 37
        // − 4 − 1 = 32 cells, that is 33 points, whose last row and column are shared with the
        // neighbour.
        var inner = size - 2 * Border - 1;
        if (size < MinSamples)
            throw new InvalidDataException(Tr.L("Geländekachel: zu wenige Höhen"));
        // For example, three chunks across at 32 cells give 97 samples.
        var samplesX = (maxX - minX + 1) * inner + 1;
        var samplesZ = (maxZ - minZ + 1) * inner + 1;
        // The lowest value across all chunks, borders included, fills cells that no chunk covers.
        var fill = chunks.Values.Min(c => c.Min());
        var heights = new float[samplesX * samplesZ];
        Array.Fill(heights, fill);
        foreach (var ((cx, cz), values) in chunks)
        {
            if (values.Length != size * size)
                throw new InvalidDataException(Tr.L("Geländekacheln einer Karte haben verschiedene Auflösungen"));
            // Writes inner + 1 points per axis, so each chunk's last row and column land on its
            // neighbour's first; whichever chunk the loop writes later wins there.
            int x0 = (cx - minX) * inner, z0 = (cz - minZ) * inner;
            for (var k = 0; k <= inner; k++)
                for (var i = 0; i <= inner; i++)
                    heights[(z0 + k) * samplesX + x0 + i] = values[(k + Border) * size + i + Border];
        }
        // Spacing chunkSize / inner makes the cells of one chunk span exactly one chunk size in
        // the world.
        return new MapTerrain(minX * chunkSize, minZ * chunkSize, chunkSize / inner, samplesX, samplesZ, heights);
    }

    /// <summary>Kachelgröße aus <c>space.settings</c>; fehlt sie oder ist sie nicht positiv, gilt der Standard von 100 m.</summary>
    internal static float ReadChunkSize(byte[] settings)
    {
        try
        {
            var size = PackedXml.Parse(settings).Child("chunkSize")?.Value;
            // Accepts a float, an int or an invariant-culture numeric string; any other value
            // falls back to the default.
            var value = size switch { float f => f, int i => i, string s when float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var p) => p, _ => DefaultChunkSize };
            return value > 0 ? value : DefaultChunkSize;
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
        {
            // Only errors that ErrorLog treats as recoverable fall back to the default; all others
            // propagate.
            return DefaultChunkSize;
        }
    }

    private static byte[] read(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
