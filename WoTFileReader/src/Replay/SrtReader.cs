/*
 * Turns the bytes of a tree model into textured triangle lists, one list per detail level. Parse
 * checks the leading magic bytes, then scans from offset 64 in 4-byte steps for the first state
 * block whose declaration at +221 passes isDeclaration, and takes a string table containing a .dds
 * name from the bytes before that block. Each following 680-byte state block yields a vertex
 * layout and an optional diffuse name. Parse then probes up to 4000 bytes past the states for a
 * detail-level block whose draw headers, vertex data and index data exactly fill the rest of the
 * file, and expand unrolls each kept draw into a flat float array.
 */
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

/// <summary>Ein Zeichenaufruf mit seinem Texturblatt und dessen Darstellungspunkten.</summary>
public sealed record SrtDraw(string Diffuse, float[] Vertices);

/// <summary>Ein Baummodell mit seinen Detailstufen.</summary>
public sealed record SrtModel(IReadOnlyList<IReadOnlyList<SrtDraw>> Lods);

/// <summary>
/// Liest Baummodelle (*.srt) aus den Datenpaketen im expliziten Darstellungsformat.
///
/// Ein solches Modell gliedert sich in ein Vorspiel, einen Block je Darstellungszustand mit dem
/// Anteilsverzeichnis des Eckpunktpuffers (Versatz 221), die Namen der Texturblätter und den
/// Detailstufenblock. Jede Stufe besteht aus Zeichenaufrufen, die auf einen Block je
/// Darstellungszustand verweisen; ihre Dreiecke werden zu einer Liste von Eckpunkten entfaltet.
/// </summary>
public static class SrtReader
{
    /// <summary>Ein Darstellungsanteil: Format und Bytestelle innerhalb des Eckpunktes.</summary>
    private sealed record Declaration(int Stride, Dictionary<(byte Attribute, byte Component), (byte Format, int Offset)> Fields);

    private const int HeaderScanStart = 64, StateSize = 680, DeclOffset = 221, DeclEntries = 16, DeclEntrySize = 14;
    private const int DiffuseSlot = 2, LodHeaderSize = 24, DrawSize = 40;
    /// <summary>
    /// These caps reject false candidates during the 4-byte-step scans, and LodSearch limits how
    /// far past the state blocks the detail-level block is sought.
    /// </summary>
    private const int MaxLods = 8, MaxDrawsPerLod = 64, MaxStrings = 500, LodSearch = 4000;
    private const byte Unused = 0xFF, AttributePosition = 0, AttributeUv = 3, AttributeNormal = 15;
    private const byte FormatFloat = 0, FormatHalf = 1, FormatByte = 2;
    private static ReadOnlySpan<byte> Magic => "SRT 06.0.0"u8;

    private static uint u32(byte[] d, int offset) => System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(offset));

    /// <summary>Wertet ein Baummodell aus. Wirft, wenn die Datei nicht zum Format passt.</summary>
    public static SrtModel Parse(byte[] d)
    {
        // Requiring 64 bytes also keeps the 10-byte magic comparison inside the array.
        if (d.Length < HeaderScanStart || !d.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException(Tr.L("Baummodell: unbekannte Version"));

        int states = findStates(d);
        if (states < 0) throw new InvalidDataException(Tr.L("Baummodell: keine Materialien gefunden"));

        // The string table is only sought before the first state block, because readStrings is
        // limited to the offset of the states.
        var strings = readStrings(d, states) ?? throw new InvalidDataException(Tr.L("Baummodell: keine Texte gefunden"));
        var records = new List<(Declaration Decl, string? Diffuse)>();
        // State blocks must be contiguous: the loop stops at the first 680-byte step whose
        // declaration fails the check or would run past the end, so a record's list position is
        // the state index that draws refer to.
        for (int at = states; at + DeclOffset + DeclEntries * DeclEntrySize <= d.Length && isDeclaration(d, at + DeclOffset); at += StateSize)
        {
            uint nameIndex = u32(d, at + 16);
            // The word at +16 indexes the string table; an out-of-range index or an empty name
            // gives null, and draws of such a state are later dropped.
            string? diffuse = nameIndex < strings.Count && strings[(int)nameIndex].Length > 0 ? strings[(int)nameIndex] : null;
            records.Add((readDeclaration(d, at + DeclOffset), diffuse));
        }

        int after = states + records.Count * StateSize;
        // Every 4-aligned position is tried in turn, and the first candidate that tryReadLods
        // accepts is returned.
        for (int at = after; at + 4 <= d.Length && at < after + LodSearch; at += 4)
        {
            var model = tryReadLods(d, at, records);
            if (model is not null) return model;
        }

        throw new InvalidDataException(Tr.L("Baummodell: Detailstufen passen nicht zur Datei"));
    }

    private static int findStates(byte[] d)
    {
        // Only the first 14-byte entry must fit here; the result is the block start, 221 bytes
        // before that entry.
        for (int at = HeaderScanStart; at + DeclOffset + DeclEntrySize <= d.Length; at += 4)
            if (isDeclaration(d, at + DeclOffset)) return at;
        return -1;
    }

    /// <summary>Kennt einen Eckpunktanteil: sein Zähler und feste Leerstellen lassen sich von den Texten unterscheiden.</summary>
    private static bool isDeclaration(byte[] d, int at)
    {
        // Only one entry is tested, and its format byte must be float or half, so a first entry in
        // byte format is not recognised.
        if (d[at + 2] != 0 || d[at + 3] != 0 || d[at + 4] != 0 || d[at + 6] != 0 || d[at + 7] != 1 || d[at + 8] != 2 || d[at + 10] != 0)
            return false;
        byte format = d[at + 1];
        return format is FormatFloat or FormatHalf;
    }

    private static Declaration readDeclaration(byte[] d, int at)
    {
        var fields = new Dictionary<(byte, byte), (byte, int)>();
        int stride = 0;
        // Each 14-byte entry holds a format at +1, four attribute ids at +2..+5, four component
        // numbers at +6..+9 and four byte offsets at +10..+13; 0xFF marks an unused slot, and a
        // repeated attribute/component pair overwrites the earlier one.
        for (int f = 0; f < DeclEntries; f++)
        {
            int entry = at + f * DeclEntrySize;
            byte format = d[entry + 1];
            // Half uses 2 bytes, byte uses 1, and anything else uses 4.
            int formatSize = format == FormatHalf ? 2 : format == FormatByte ? 1 : 4;
            for (int i = 0; i < 4; i++)
            {
                byte attr = d[entry + 2 + i];
                if (attr == Unused) continue;
                byte offset = d[entry + 10 + i];
                fields[(attr, d[entry + 6 + i])] = (format, offset);
                // Stride is the furthest end of any field, e.g. a float at offset 24 ends at 28
                // and a half at offset 28 ends at 30, giving 30.
                stride = Math.Max(stride, offset + formatSize);
            }
        }
        return new Declaration(stride, fields);
    }

    /// <summary>Sucht den Block der Texturnamen an gerichteter Stelle, von denen einer auf .dds endet.</summary>
    private static List<string>? readStrings(byte[] d, int limit)
    {
        // A candidate is a count followed by count 8-byte pairs of a zero word and a length, then
        // a pool of strings laid end to end; e.g. count 2 at 100 puts pairs at 104..119 and the
        // pool at 120, so lengths 4 and 12 cover 120..123 and 124..135.
        for (int at = HeaderScanStart; at + 8 < limit; at += 4)
        {
            uint count = u32(d, at);
            if (count == 0 || count > MaxStrings || at + 4 + count * 8L >= limit) continue;
            int pool = at + 4 + (int)count * 8;
            var strings = new List<string>((int)count);
            for (int i = 0; i < count; i++)
            {
                uint ln = u32(d, at + 8 + i * 8), o1 = u32(d, at + 4 + i * 8);
                // Lengths must be non-zero multiples of 4 and fit before the limit, and the first
                // string must start with a zero byte, i.e. be empty.
                if (ln == 0 || ln % 4 != 0 || o1 != 0 || pool + ln > limit || (i == 0 && d[pool] != 0)) { strings = null; break; }
                var slice = d.AsSpan(pool, (int)ln);
                int end = slice.IndexOf((byte)0);
                strings.Add(System.Text.Encoding.ASCII.GetString(end >= 0 ? slice[..end] : slice));
                pool += (int)ln;
            }
            if (strings is not null && strings.Any(t => t.EndsWith(".dds", StringComparison.OrdinalIgnoreCase))) return strings;
        }
        return null;
    }

    /// <summary>Liest an gerichteter Stelle einen Detailstufenblock, sonst lehnt sie ab.</summary>
    private static SrtModel? tryReadLods(byte[] d, int at, List<(Declaration Decl, string? Diffuse)> states)
    {
        uint lodCount = u32(d, at);
        // Each detail level has a 24-byte header whose first word is its draw count and whose
        // second word must be zero; all 40-byte draw records follow all headers, in level order.
        if (lodCount == 0 || lodCount > MaxLods || at + 4 + lodCount * (long)LodHeaderSize > d.Length) return null;

        var draws = new List<(int Lod, int State, int VertexCount, int IndexCount)>();
        int head = at + 4 + (int)lodCount * LodHeaderSize;
        for (int lod = 0; lod < lodCount; lod++)
        {
            int lodHeader = at + 4 + lod * LodHeaderSize;
            uint n = u32(d, lodHeader);
            if (n > MaxDrawsPerLod || u32(d, lodHeader + 4) != 0) return null;
            for (int i = 0; i < n; i++)
            {
                if (head + DrawSize > d.Length) return null;
                uint state = u32(d, head + 8), vertexCount = u32(d, head + 12), unit = u32(d, head + 16);
                    uint handle = u32(d, head + 20), indexCount = u32(d, head + 24);
                if (state >= states.Count || unit != 0 || handle != 0 || vertexCount > d.Length || indexCount > d.Length) return null;
                draws.Add((lod, (int)state, (int)vertexCount, (int)indexCount));
                head += DrawSize;
            }
        }

        // After the draw records, each draw owns its vertices (count times stride) and then 16-bit
        // indices, padded to 4 bytes; e.g. 10 vertices of stride 32 and 15 indices give 320 + 30 =
        // 350, rounded to 352.
        long pos = head;
        var groups = new List<(int Lod, int State, int VertexCount, int IndexCount, long VertexStart, long IndexStart)>(draws.Count);
        foreach (var (lod, state, vertexCount, indexCount) in draws)
        {
            long vertexStart = pos;
            pos += (long)vertexCount * states[state].Decl.Stride;
            long indexStart = pos;
            pos += (long)indexCount * 2;
            pos = (pos + 3) / 4 * 4;
            if (pos > d.Length) return null;
            groups.Add((lod, state, vertexCount, indexCount, vertexStart, indexStart));
        }
        // The layout must end exactly at the file end, otherwise this position is rejected and
        // Parse tries the next.
        if (pos != d.Length) return null;

        var lods = Enumerable.Range(0, (int)lodCount).Select(_ => new List<SrtDraw>()).ToList();
        foreach (var (lod, state, vertexCount, indexCount, vertexStart, indexStart) in groups)
        {
            var (decl, diffuse) = states[state];
            // Draws without a diffuse name or with fewer than three indices still occupy layout
            // space but add nothing, so a level's list can be empty.
            if (diffuse is null || indexCount < 3) continue;
            lods[lod].Add(new SrtDraw(diffuse, expand(d, decl, (int)vertexStart, vertexCount, (int)indexStart, indexCount)));
        }
        return new SrtModel(lods);
    }

    private static float[] expand(byte[] d, Declaration declaration, int vertexStart, int vertexCount, int indexStart, int indexCount)
    {
        // A missing attribute/component yields the fallback; byte values map 0..255 onto -1..1, so
        // 0 gives -1 and 255 gives 1.
        float read(int vertex, byte attribute, byte component, float fallback)
        {
            if (!declaration.Fields.TryGetValue((attribute, component), out var field)) return fallback;
            int at = vertexStart + vertex * declaration.Stride + field.Offset;
            return field.Format switch
            {
                FormatHalf => (float)System.Buffers.Binary.BinaryPrimitives.ReadHalfLittleEndian(d.AsSpan(at)),
                FormatByte => d[at] / 127.5f - 1f,
                _ => System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(d.AsSpan(at)),
            };
        }

        // Each corner becomes 8 floats: position xyz, normal xyz (defaulting to 0,1,0) and uv;
        // leftover indices are ignored, e.g. 14 indices give 4 triangles, 12 corners and 96
        // floats.
        int triangles = indexCount / 3;
        var result = new float[triangles * 3 * 8];
        int o = 0;
        for (int i = 0; i < triangles * 3; i++)
        {
            ushort index = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(indexStart + i * 2));
            // This exception is not caught in tryReadLods or Parse, so it ends parsing instead of
            // moving on to another candidate position.
            if (index >= vertexCount) throw new InvalidDataException(Tr.L("Baummodell: Index außerhalb der Eckpunkte"));
            result[o++] = read(index, AttributePosition, 0, 0);
            result[o++] = read(index, AttributePosition, 1, 0);
            result[o++] = read(index, AttributePosition, 2, 0);
            result[o++] = read(index, AttributeNormal, 0, 0);
            result[o++] = read(index, AttributeNormal, 1, 1);
            result[o++] = read(index, AttributeNormal, 2, 0);
            result[o++] = read(index, AttributeUv, 0, 0);
            result[o++] = read(index, AttributeUv, 1, 0);
        }
        return result;
    }
}
