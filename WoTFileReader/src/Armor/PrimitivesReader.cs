/*
 * Parses a binary geometry container held in one byte array and serves named sections from it. The
 * constructor walks the section table once and records each section's start and size; the read
 * methods then look sections up by name and decode them from that map. ReadVertices returns
 * positions and base UVs, ReadSecondUvs finds the matching uv2 section, and ReadIndices returns
 * triangle indices plus their group ranges. Any read method can be called in any order after
 * construction, because none of them changes the shared state.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using WoTFileReader.Localization;

namespace WoTFileReader.Armor;

/// <summary>
/// Reader for ".primitives" geometry (.primitives_processed).
/// Magic 0x42A14E65; a section table at the end of the file lists each section
/// with its size (4 bytes) and an ASCII name, sections are stored 4-byte aligned
/// one after another from offset 4. A second UV channel lives in a "*uv2" section
/// ("BPVS" + count + uv2 as UV float pairs).
/// </summary>
public sealed class PrimitivesReader
{
    private const uint Magic = 0x42A14E65;
    private readonly byte[] data;
    /// <summary>
    /// Maps a section name to its byte range within the data. Names are compared ordinally, and if
    /// a name repeats, the later entry replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, (int Start, int Size)> sections = new(StringComparer.Ordinal);

    public PrimitivesReader(byte[] data)
    {
        this.data = data;
        if (data.Length < 8 || BinaryPrimitives.ReadUInt32LittleEndian(data) != Magic)
            throw new InvalidDataException(Tr.L("Keine primitives-Datei"));
        // The last four bytes hold the table's length, so the table starts that many bytes before
        // them.
        int trailerSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(data.Length - 4));
        int catalog = data.Length - 4 - trailerSize;
        int cursor = 4;
        // Each table entry has a fixed 24-byte head, and the loop stops once a full head would run
        // into the trailing length field.
        while (catalog + 24 <= data.Length - 4)
        {
            int size = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(catalog));
            int nameLen = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(catalog + 20));
            string name = Encoding.ASCII.GetString(data, catalog + 24, nameLen);
            sections[name] = (cursor, size);
            // Each section's data is padded to a multiple of 4 bytes, so a size of 10 moves the
            // cursor on by 12.
            cursor += (size + 3) & ~3;
            // The name that follows the 24-byte head is padded to 4 bytes as well, so a name of 7
            // characters takes 8.
            catalog += 24 + ((nameLen + 3) & ~3);
        }
    }

    public IReadOnlyCollection<string> SectionNames => sections.Keys;

    /// <summary>Vertices + base UV (UV0). Handles both formats.</summary>
    public (Vector3[] Positions, Vector2[] Uvs) ReadVertices(string name)
    {
        var (start, size) = Section(name);
        var span = data.AsSpan(start, size);
        // A section that starts with "BPVT" has a 136-byte header with the format name at bytes 68
        // to 132. Any other section has a 68-byte header with the format name first. In both
        // layouts the vertex count is in the last four bytes of the header.
        bool bpvt = span.Length >= 136 && span.Slice(0, 4).SequenceEqual("BPVT"u8);
        string fmt = bpvt ? Text(span.Slice(68, 64)) : Text(span.Slice(0, 64));
        int headerSize = bpvt ? 136 : 68;
        int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(span[(headerSize - 4)..]);
        if (count <= 0) return ([], []);
        // The stride follows from the section size and the vertex count;
        // the UV offset depends on the vertex format.
        int stride = (span.Length - headerSize) / count;
        // Positions take the first 12 bytes of each vertex. Formats named "set3/…" or containing
        // "tb" put UV0 at byte 16, and all others put it at byte 24.
        int uvOffset = fmt.StartsWith("set3/", StringComparison.Ordinal)
            || fmt.Contains("tb", StringComparison.Ordinal) ? 16 : 24;
        // Integer division can give a stride too small to hold the UV pair, for example when the
        // count is larger than the data allows.
        if (stride < uvOffset + 8)
            throw new InvalidDataException(Tr.L("Unbekanntes Eckpunktformat {0}", fmt));
        var pos = new Vector3[count];
        var uv = new Vector2[count];
        for (int i = 0; i < count; i++)
        {
            var value = span.Slice(headerSize + i * stride, stride);
            pos[i] = new Vector3(
                BinaryPrimitives.ReadSingleLittleEndian(value),
                BinaryPrimitives.ReadSingleLittleEndian(value[4..]),
                BinaryPrimitives.ReadSingleLittleEndian(value[8..]));
            uv[i] = new Vector2(
                BinaryPrimitives.ReadSingleLittleEndian(value[uvOffset..]),
                BinaryPrimitives.ReadSingleLittleEndian(value[(uvOffset + 4)..]));
        }
        return (pos, uv);
    }

    /// <summary>Format identifier of the vertices section (header bytes 68..132), e.g. "set3/xyznuviiiww".</summary>
    public string VertexFormat(string name)
    {
        var (start, size) = Section(name);
        var span = data.AsSpan(start, size);
        return span.Length >= 136 && span.Slice(0, 4).SequenceEqual("BPVT"u8)
            ? Text(span.Slice(68, 64)) : Text(span.Slice(0, Math.Min(64, span.Length)));
    }

    /// <summary>Second UV channel from the uv2 section; null if absent.</summary>
    public Vector2[]? ReadSecondUvs(string verticesSection)
    {
        if (!verticesSection.EndsWith("vertices", StringComparison.Ordinal))
            return null;
        // Derives the uv2 name by swapping the trailing "vertices" for "uv2", so "hull vertices"
        // becomes "hull uv2".
        if (!sections.TryGetValue(verticesSection[..^"vertices".Length] + "uv2", out var section))
            return null;
        var span = data.AsSpan(section.Start, section.Size);
        if (span.Length < 136 || !span.Slice(0, 4).SequenceEqual("BPVS"u8)) return null;
        int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(span[132..]);
        // Uses long arithmetic so that a huge count can't overflow, and rejects any count whose
        // 8-byte pairs would run past the section.
        if (count <= 0 || 136L + count * 8L > span.Length) return null;
        var u = new Vector2[count];
        for (int i = 0; i < count; i++)
        {
            var value = span.Slice(136 + i * 8, 8);
            u[i] = new Vector2(
                BinaryPrimitives.ReadSingleLittleEndian(value),
                BinaryPrimitives.ReadSingleLittleEndian(value[4..]));
        }
        return u;
    }

    public (int[] Indices, Group[] Groups) ReadIndices(string name)
    {
        var (start, size) = Section(name);
        var span = data.AsSpan(start, size);
        if (span.Length < 72)
            throw new InvalidDataException(Tr.L("Abschnitt {0} ist unvollständig", name));
        // Only the exact name "list32" selects 4-byte indices. Every other name is read as 2-byte
        // indices.
        bool list32 = Text(span.Slice(0, 64)) == "list32";
        int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(span[64..]);
        int groups = (int)BinaryPrimitives.ReadUInt32LittleEndian(span[68..]);
        int entry = list32 ? 4 : 2;
        // The index count and group count are both untrusted, so the whole length is checked in
        // long arithmetic before any reading starts.
        if (count < 0 || groups < 0 || 72L + (long)count * entry + 16L * groups > span.Length)
            throw new InvalidDataException(Tr.L("Abschnitt {0} ist unvollständig", name));
        var indices = new int[count];
        for (int i = 0; i < count; i++)
            indices[i] = (int)(list32 ? BinaryPrimitives.ReadUInt32LittleEndian(span[(72 + 4 * i)..])
                                      : BinaryPrimitives.ReadUInt16LittleEndian(span[(72 + 2 * i)..]));
        var result = new Group[groups];
        // The 16-byte group records follow right after the indices, so 6 indices of 2 bytes each
        // put the first group at byte 84.
        int groupStart = 72 + count * entry;
        for (int g = 0; g < groups; g++)
        {
            var value = span[(groupStart + 16 * g)..];
            result[g] = new Group(
                (int)BinaryPrimitives.ReadUInt32LittleEndian(value),
                (int)BinaryPrimitives.ReadUInt32LittleEndian(value[4..]),
                (int)BinaryPrimitives.ReadUInt32LittleEndian(value[8..]),
                (int)BinaryPrimitives.ReadUInt32LittleEndian(value[12..]));
        }
        return (indices, result);
    }

    private (int Start, int Size) Section(string name)
        => sections.TryGetValue(name, out var section)
            ? section : throw new InvalidDataException(Tr.L("Abschnitt {0} fehlt", name));

    private static string Text(ReadOnlySpan<byte> bytes)
    {
        // Stops at the first zero byte, which trims the zero padding from the fixed 64-byte name
        // fields. With no zero byte, the whole span is used.
        int end = bytes.IndexOf((byte)0);
        return Encoding.ASCII.GetString(end < 0 ? bytes : bytes[..end]);
    }

    /// <summary>One group in the index block.</summary>
    public readonly record struct Group(int StartIndex, int Primitives, int StartVertex, int Vertices);
}
