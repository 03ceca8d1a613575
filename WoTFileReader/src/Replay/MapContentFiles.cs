/*
 * Opens a map's package files as zip archives and indexes every entry by its full archive path, so
 * callers can test for, list and read files without knowing which package holds them. The
 * constructor first adds the packages that MapLoader.MapPackages returns for the map name, then
 * every shared_content and particles package in sorted file-name order, leaving out names
 * containing "_hd". Because an entry path keeps the first archive that supplied it, the map's own
 * packages take precedence over shared ones for the same path. The archives stay open until
 * Dispose, and Read needs them open.
 */
using System.Linq;

namespace WoTFileReader.Replay;

/// <summary>Inhalte der Kartenpakete aus res/packages/*.pkg, mit Schlüssel = voller Archivpfad.</summary>
public sealed class MapContentFiles : System.IDisposable
{
    private readonly System.Collections.Generic.List<System.IO.Compression.ZipArchive> archives = new();
    /// <summary>
    /// Maps an entry path to its owning archive and entry name; the case-insensitive comparer makes
    /// "Maps/A.dds" and "maps/a.dds" the same key.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, (System.IO.Compression.ZipArchive Archive, string Name)> files =
        new(System.StringComparer.OrdinalIgnoreCase);

    public MapContentFiles(string gameDirectory, string mapName)
    {
        string packages = System.IO.Path.Combine(gameDirectory, "res", "packages");
        foreach (string path in MapLoader.MapPackages(packages, mapName))
        {
            add(path);
        }
        // shared_content und particles gehören zum Grundbestand; HD-Pakete bleiben außen vor.
        foreach (string path in System.Linq.Enumerable.Order(
                     System.IO.Directory.EnumerateFiles(packages, "*.pkg")))
        {
            string name = System.IO.Path.GetFileName(path);
            if (name.StartsWith("shared_content", System.StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("particles", System.StringComparison.OrdinalIgnoreCase))
            {
                if (!name.Contains("_hd", System.StringComparison.OrdinalIgnoreCase))
                {
                    add(path);
                }
            }
        }
    }

    private void add(string path)
    {
        System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(path);
        archives.Add(archive);
        foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries)
        {
            // TryAdd keeps the first archive that supplied a path and ignores later duplicates.
            files.TryAdd(entry.FullName, (archive, entry.FullName));
        }
    }

    public bool Exists(string path) => files.ContainsKey(path);

    /// <summary>
    /// Plain prefix match over all keys on each call, with no separator added, so "spaces" also
    /// matches "spaces_x/a.bin".
    /// </summary>
    public System.Collections.Generic.IEnumerable<string> PathsUnder(string folder)
        => files.Keys.Where(k => k.StartsWith(folder, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns null for a path that no opened package contains.
    /// </summary>
    public byte[]? Read(string path)
    {
        if (!files.TryGetValue(path, out (System.IO.Compression.ZipArchive Archive, string Name) entry))
        {
            return null;
        }

        // Reads from one archive are serialized because the archive and the entry streams it opens
        // are not meant for concurrent use.
        lock (entry.Archive)
        {
            using System.IO.Stream stream = entry.Archive.GetEntry(entry.Name)!.Open();
            // Copies the entry into memory, so the returned array stays valid after the stream is
            // closed.
            using var buffer = new System.IO.MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
    }

    public void Dispose()
    {
        foreach (System.IO.Compression.ZipArchive archive in archives)
        {
            archive.Dispose();
        }
    }
}

/// <summary>Eine gleich aufgebaute Verzierung: ein Vertexpuffer, ein Dreieckpuffer, viele Spiegel.</summary>
public sealed record MapObjectBatch(float[] Vertices, System.Collections.Generic.IReadOnlyList<MapObjectDraw> Draws,
    System.Numerics.Matrix4x4[] Instances)
{
    /// <summary>Float-Werte je Eckpunkt.</summary>
    public const int FloatsPerVertex = 8;

    /// <summary>Dreieckzahl über alle Instanzen.</summary>
    public long Triangles => (long)(Vertices.Length / FloatsPerVertex / 3) * Instances.Length;

    public float[]? SecondUvs { get; init; }

    public bool StartsHidden { get; init; }
}
