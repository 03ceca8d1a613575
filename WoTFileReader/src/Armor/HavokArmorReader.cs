/*
 * Extracts named armor pieces as flat triangle lists from a Havok tag file (TAG0). HavokTagFile
 * parses the section tree, the string tables, the type descriptions and the item table once, in
 * its constructor. HavokObject then reads fields of any item by name, using member offsets that
 * are looked up along the parent-type chain. Read finds body records whose name starts with "s_"
 * and follows each to a compressed mesh shape. It decodes that shape's internal quantized mesh
 * tree and its external convex hulls into triangles, three consecutive vectors per triangle. Item
 * 0 and type 0 are placeholders, so a reference of 0 means "none".
 */
using System.Buffers.Binary;
using System.Numerics;

namespace WoTFileReader.Armor;

/// <summary>Panzerungsteile unmittelbar aus dem physikalischen Havok-Modell.</summary>
public static class HavokArmorReader
{
    /// <summary>
    /// Returns one piece per distinct stripped name. A piece that produced no triangles is left
    /// out, but its name still counts as taken.
    /// </summary>
    public static List<ArmorPiece> Read(byte[] havokFile)
    {
        var file = new HavokTagFile(havokFile);
        var result = new List<ArmorPiece>();
        var seen = new HashSet<string>();

        // Each matching item is an array of body records, and Objects yields one value per
        // element.
        foreach (var item in file.ItemsOfType("hknpPhysicsSystemData::ExtendedBodyCinfo"))
        foreach (var body in file.Objects(item))
        {
            string? name = body.String("name");
            if (name is null || !name.StartsWith("s_", StringComparison.Ordinal)) continue;
            // Strips the prefix, so "s_turret" becomes "turret".
            name = name[2..];
            int shapeRef = body.Ref("shape");
            // seen.Add is evaluated last, so a name is claimed only by a body whose shape is a
            // compressed mesh. A later body with the same name is skipped even when the first one
            // yielded nothing.
            if (shapeRef == 0 || file.TypeName(shapeRef) != "hknpCompressedMeshShape" || !seen.Add(name)) continue;
            var triangles = new List<Vector3>();
            // Internal mesh tree and external hulls both append into this one list.
            readCompressedMesh(file, file.Object(shapeRef)!.Value, triangles);
            if (triangles.Count > 0)
                result.Add(new ArmorPiece(name, triangles.ToArray()));
        }
        return result;
    }

    /// <summary>hknpCompressedMeshShape: interne Meshbäume + externe Hüllkörper.</summary>
    private static void readCompressedMesh(HavokTagFile file, HavokObject shape, List<Vector3> triangles)
    {
        int dataRef = shape.Ref("data");
        // A data reference of 0 makes Object return null, and the internal tree is then skipped.
        if (file.Object(dataRef) is { } data)
            readMeshTree(file, data.Struct("meshTree"), triangles);

        // Each extern shape is an instance record carrying its own shape reference plus rotation,
        // translation and scale.
        foreach (var instance in shape.Array("externShapes"))
            readInstance(file, instance, triangles);
    }

    /// <summary>
    /// Every section owns a slice of the primitive list and a local vertex numbering. Local indices
    /// below numPackedVertices select the section's packed vertices, and higher ones select shared
    /// vertices through sharedVerticesIndex.
    /// </summary>
    private static void readMeshTree(HavokTagFile file, HavokObject tree, List<Vector3> triangles)
    {
        // The domain box is the range into which the 64-bit shared vertices are dequantized.
        var domain = tree.Struct("domain");
        var min = new Vector3(domain.Floats("min", 3));
        var max = new Vector3(domain.Floats("max", 3));
        // All four arrays are read once per tree and indexed per section below.
        var packed = file.UInt32Array(tree.Ref("packedVertices"));
        var shared = file.UInt64Array(tree.Ref("sharedVertices"));
        var sharedIndex = file.UInt16Array(tree.Ref("sharedVerticesIndex"));
        var primitives = file.ByteArray4(tree.Ref("primitives"));

        foreach (var section in file.Objects(tree.Ref("sections")))
        {
            if ((section.U8("flags") & 1) != 0) continue; // nicht dargestellter Geometrieabschnitt

            // The first three floats are the packed-vertex offset and the last three are the
            // per-axis scale.
            var codec = section.Floats("codecParms", 6);
            var offset = new Vector3(codec[0], codec[1], codec[2]);
            var scale = new Vector3(codec[3], codec[4], codec[5]);
            int numPacked = section.U8("numPackedVertices");
            int firstPacked = (int)section.U32("firstPackedVertexIndex");
            int firstShared = (int)section.U32("firstSharedVertexIndex");
            // Returns null for any index outside the arrays, so the triangle that uses it is
            // skipped rather than throwing. Example: numPacked 5, firstShared 100, index 7 gives
            // sharedPosition 102, so the vertex is shared[sharedIndex[102]].
            Vector3? vertex(int index)
            {
                if (index < numPacked)
                {
                    int rawIndex = firstPacked + index;
                    return rawIndex < packed.Length ? DecodePacked(packed[rawIndex], offset, scale) : null;
                }
                int sharedPosition = firstShared + index - numPacked;
                return sharedPosition < sharedIndex.Length && sharedIndex[sharedPosition] < shared.Length
                    ? DecodeShared(shared[sharedIndex[sharedPosition]], min, max) : null;
            }

            int first = (int)section.U32("firstPrimitiveIndex");
            int count = section.U8("numPrimitives");
            // The loop is bounded by both the section's count and the array length.
            for (int primitive = first; primitive < first + count && primitive < primitives.Length; primitive++)
            {
                var (a, b, c, d) = primitives[primitive];
                // If any of a, b or c fails to decode, the whole primitive is dropped, including
                // its fourth corner.
                if (vertex(a) is not { } va || vertex(b) is not { } vb || vertex(c) is not { } vc) continue;
                triangles.Add(va);
                triangles.Add(vb);
                triangles.Add(vc);
                // Equal c and d mark a triangle. Otherwise the quad is split along the a–c
                // diagonal into (a,b,c) and (a,c,d).
                if (c != d && vertex(d) is { } vd)
                {
                    triangles.Add(va);
                    triangles.Add(vc);
                    triangles.Add(vd);
                }
            }
        }
    }

    /// <summary>Ein 32-Bit-Vertex: 11/11-Bit (CoordsXY) plus 10-Bit-Höhe (CoordsZ, 22-31).</summary>
    public static Vector3 DecodePacked(uint value, Vector3 offset, Vector3 scale) =>
        offset + scale * new Vector3(value & 2047U, (value >> 11) & 2047U, (value >> 22) & 1023U);

    /// <summary>Ein 64-Bit-Gitterpunkt (21/21/22 Bit).</summary>
    public static Vector3 DecodeShared(ulong value, Vector3 min, Vector3 max)
    {
        // Mask widths match the 21/21/22-bit fields, and dividing by the mask maps each field onto
        // 0..1.
        const ulong mask = (1UL << 21) - 1;
        const ulong mask22 = (1UL << 22) - 1;
        var ratio = new Vector3(
            (float)(value & mask) / mask,
            (float)((value >> 21) & mask) / mask,
            (float)((value >> 42) & mask22) / mask22);
        // A field of 0 lands on min and an all-ones field on max. Example: X field = mask gives
        // ratio 1 and therefore max.X.
        return min + (max - min) * ratio;
    }

    private static void readInstance(HavokTagFile file, HavokObject instance, List<Vector3> triangles)
    {
        // Instances whose shape cannot be found or has no hull member contribute nothing.
        if (file.Object(instance.Ref("shape")) is not { } shape || !shape.Has("hull")) return;
        // The four rotation floats are taken in x, y, z, w order, as the Quaternion constructor
        // expects.
        var rotation = new Quaternion(instance.F32("rotation", 0), instance.F32("rotation", 1), instance.F32("rotation", 2), instance.F32("rotation", 3));
        var translation = new Vector3(instance.Floats("translation", 3));
        var scale = new Vector3(instance.Floats("scale", 3));
        // A zero scale is treated as unit scale, which keeps the hull from collapsing to a point.
        if (scale == Vector3.Zero) scale = Vector3.One;

        var hull = shape.Struct("hull");
        // Each hull vertex is scaled first, then rotated, then translated.
        var vertices = file.Objects(hull.Ref("vertices")).Select(v => Vector3.Transform(new Vector3(v.Floats("x", 3)) * scale, rotation) + translation).ToArray();
        // Each byte is an index into vertices, and faces address runs of this array.
        var indices = file.ByteArray(hull.Ref("indices"));
        foreach (var face in file.Objects(hull.Ref("faces")))
        {
            int first = face.U16("firstIndex");
            int count = face.U8("numIndices");
            TriangulateFace(vertices, indices, first, count, triangles);
        }
    }

    /// <summary>Faces sind konvex — deshalb ein einfacher Fächer.</summary>
    public static void TriangulateFace(Vector3[] vertices, byte[] indices, int first, int count, List<Vector3> triangles)
    {
        // Fan triangulation: a face of n indices yields n−2 triangles, and fewer than 3 yields
        // none. Example: count 4 gives (i0,i1,i2) and (i0,i2,i3).
        for (int anchor = 1; anchor + 1 < count; anchor++)
        {
            int ia = first, ib = first + anchor, ic = first + anchor + 1;
            // The first out-of-range index ends the face, and triangles already added for it are
            // kept.
            if (ic >= indices.Length
                || indices[ia] >= vertices.Length || indices[ib] >= vertices.Length || indices[ic] >= vertices.Length) return;
            triangles.Add(vertices[indices[ia]]);
            triangles.Add(vertices[indices[ib]]);
            triangles.Add(vertices[indices[ic]]);
        }
    }

    /// <summary>
    /// Takes the first four bytes of each element, stepping by the element size reported for the
    /// item's type.
    /// </summary>
    private static (byte, byte, byte, byte)[] ByteArray4(this HavokTagFile file, int itemIndex)
    {
        var span = file.ItemBytes(itemIndex, out int count, out int elementSize);
        var values = new (byte, byte, byte, byte)[count];
        for (int i = 0; i < count; i++)
        {
            int pos = i * elementSize;
            values[i] = (span[pos], span[pos + 1], span[pos + 2], span[pos + 3]);
        }
        return values;
    }
}

/// <summary>Havok-Tagfile (TAG0) der Panzer-/Modelldateien.</summary>
public sealed class HavokTagFile
{
    /// <summary>
    /// Template holds the name/value pairs read from TNA1. Parent links to the base type, and
    /// member offsets are relative to the object's start.
    /// </summary>
    public sealed class TypeInfo
    {
        public string Name { get; init; } = "";
        public int Parent { get; set; }
        public int SubTypeFlags { get; set; }
        public int Pointer { get; set; }
        public int Size { get; set; }
        public List<(string Name, int Type)> Template { get; } = new();
        public List<(string Name, int Offset, int Type)> Members { get; } = new();
    }

    /// <summary>
    /// Offset is relative to the DATA section's content, and Count is the number of elements of
    /// Type.
    /// </summary>
    public readonly record struct Item(int Type, int Offset, int Count);

    private readonly byte[] data;
    private readonly int dataStart;
    private readonly List<TypeInfo?> types;
    private readonly List<Item> items;

    public HavokTagFile(byte[] data)
    {
        this.data = data;
        // Index 0 is a null placeholder, so type numbers from the file index the list directly.
        types = new List<TypeInfo?> { null };
        // The default item at 0 lets a reference value of 0 mean "no item".
        items = new List<Item> { default };

        var sections = new Dictionary<string, (int Start, int End)>();
        readSections(0, data.Length, sections);
        if (!sections.ContainsKey("TAG0") || !sections.TryGetValue("DATA", out var dataSection))
            throw new InvalidDataException(WoTFileReader.Localization.Tr.L("Kein Havok-Tagfile (TAG0/DATA fehlt)"));
        dataStart = dataSection.Start;

        // String tables must be read before type names and bodies, type names before bodies
        // (bodies index existing entries), and types before items (items are range-checked against
        // types).
        var typeStrings = strings(sections["TST1"]);
        var fieldStrings = strings(sections["FST1"]);
        readTypeNames(sections["TNA1"], typeStrings);
        readTypeBodies(sections["TBDY"], fieldStrings);
        readItems(sections["ITEM"]);
    }

    public IReadOnlyList<Item> Items => items;
    public IReadOnlyList<TypeInfo?> Types => types;

    public IEnumerable<int> ItemsOfType(string typeName)
    {
        // Starts at 1 to skip the placeholder item.
        for (int i = 1; i < items.Count; i++)
            if (types[items[i].Type]?.Name == typeName) yield return i;
    }

    public string TypeName(int itemIndex) => types[items[itemIndex].Type]?.Name ?? "";

    /// <summary>
    /// Element i sits at dataStart + Offset + i × elementSize. Example: offset 0x40 and size 16 put
    /// element 2 at dataStart + 0x60.
    /// </summary>
    public IReadOnlyList<HavokObject> Objects(int itemIndex)
    {
        if (itemIndex <= 0 || itemIndex >= items.Count) return Array.Empty<HavokObject>();
        var item = checkedItem(itemIndex, out int elementSize);
        var result = new HavokObject[item.Count];
        for (int i = 0; i < item.Count; i++)
            result[i] = new HavokObject(this, item.Type, dataStart + item.Offset + i * elementSize);
        return result;
    }

    public HavokObject? Object(int itemIndex)
        => Objects(itemIndex) is { Count: > 0 } list ? list[0] : null;

    public ReadOnlySpan<byte> ItemBytes(int itemIndex, out int count, out int elementSize)
    {
        count = 0;
        elementSize = 0;
        // Out-of-range indices, including 0, give an empty span with a count of 0.
        if (itemIndex <= 0 || itemIndex >= items.Count) return ReadOnlySpan<byte>.Empty;
        var item = checkedItem(itemIndex, out elementSize);
        count = item.Count;
        return data.AsSpan(dataStart + item.Offset, count * elementSize);
    }

    private Item checkedItem(int itemIndex, out int elementSize)
    {
        var item = items[itemIndex];
        elementSize = ElementSize(item.Type);
        // The length is computed in long so a large Count × size cannot overflow. Size is at least
        // 1, so zero-size types still have their offset checked.
        long length = (long)item.Count * Math.Max(elementSize, 1);
        if (item.Offset < 0 || item.Count < 0 || item.Offset + length > data.Length - dataStart)
            throw new InvalidDataException(WoTFileReader.Localization.Tr.L("Havok-Abschnitt beschädigt"));
        return item;
    }

    public uint[] UInt32Array(int itemIndex)
    {
        var span = ItemBytes(itemIndex, out int count, out int elementSize);
        var result = new uint[count];
        for (int i = 0; i < count; i++)
            result[i] = BinaryPrimitives.ReadUInt32LittleEndian(span[(i * elementSize)..]);
        return result;
    }

    public ulong[] UInt64Array(int itemIndex)
    {
        var span = ItemBytes(itemIndex, out int count, out int elementSize);
        var result = new ulong[count];
        for (int i = 0; i < count; i++)
            result[i] = BinaryPrimitives.ReadUInt64LittleEndian(span[(i * elementSize)..]);
        return result;
    }

    public ushort[] UInt16Array(int itemIndex)
    {
        var span = ItemBytes(itemIndex, out int count, out int elementSize);
        var result = new ushort[count];
        for (int i = 0; i < count; i++)
            result[i] = BinaryPrimitives.ReadUInt16LittleEndian(span[(i * elementSize)..]);
        return result;
    }

    public byte[] ByteArray(int itemIndex)
    {
        var span = ItemBytes(itemIndex, out int count, out int elementSize);
        var result = new byte[count];
        for (int i = 0; i < count; i++) result[i] = span[i * elementSize];
        return result;
    }

    internal ReadOnlySpan<byte> Data => data;

    /// <summary>
    /// The item's Count is the byte length, and the text ends at the first zero byte if one is
    /// present.
    /// </summary>
    internal string? ReadString(int itemIndex)
    {
        if (itemIndex <= 0 || itemIndex >= items.Count) return null;
        var item = items[itemIndex];
        var raw = data.AsSpan(dataStart + item.Offset, item.Count);
        int zero = raw.IndexOf((byte)0);
        return System.Text.Encoding.UTF8.GetString(zero < 0 ? raw : raw[..zero]);
    }

    /// <summary>
    /// Follows parents while a type has no size, subtype flags or members, treating it as a bare
    /// alias. The step count is capped at the number of types so a parent cycle ends.
    /// </summary>
    internal int Resolve(int type)
    {
        for (int steps = 0; type > 0 && steps < types.Count; steps++)
        {
            var t = types[type];
            bool template = t is { Size: 0, SubTypeFlags: 0, Parent: > 0, Members.Count: 0 };
            if (!template) break;
            type = t!.Parent;
        }
        return type;
    }

    internal int ElementSize(int type) => types[Resolve(type)]?.Size ?? 0;

    /// <summary>
    /// Searches the type and then its ancestors. The first match wins, so a member declared on a
    /// derived type hides one on its base.
    /// </summary>
    internal (int Offset, int Type)? FindMember(int type, string name)
    {
        for (int current = type, steps = 0; current > 0 && steps < types.Count; current = types[current]!.Parent, steps++)
            foreach (var member in types[current]!.Members)
                if (member.Name == name) return (member.Offset, member.Type);
        return null;
    }

    /// <summary>
    /// Each header is a big-endian word whose top two bits are masked off, leaving a size that
    /// includes the 8-byte header, followed by a 4-character ASCII tag. Example: 0x40000010 gives
    /// size 16 with 8 content bytes. A repeated tag overwrites the earlier entry.
    /// </summary>
    private void readSections(int offset, int end, Dictionary<string, (int Start, int End)> sections)
    {
        while (offset + 8 <= end)
        {
            int size = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset)) & 0x3FFFFFFF;
            if (size < 8 || offset + size > end) throw new InvalidDataException(WoTFileReader.Localization.Tr.L("Havok-Abschnitt beschädigt"));
            string tag = System.Text.Encoding.ASCII.GetString(data, offset + 4, 4);
            int contentStart = offset + 8, contentEnd = offset + size;
            sections[tag] = (contentStart, contentEnd);
            // Container-Abschnitte enthalten eigene, verschachtelte Kindabschnitte.
            if (tag is "TAG0" or "TYPE" or "INDX") readSections(contentStart, contentEnd, sections);
            offset += size;
        }
    }

    /// <summary>
    /// Strings are zero-terminated, and trailing bytes without a terminator are not returned.
    /// </summary>
    private List<string> strings((int Start, int End) section)
    {
        var result = new List<string>();
        int start = section.Start;
        for (int i = section.Start; i < section.End; i++)
        {
            if (data[i] != 0) continue;
            result.Add(System.Text.Encoding.Latin1.GetString(data, start, i - start));
            start = i + 1;
        }
        return result;
    }

    /// <summary>
    /// The high bits of the first byte select a 1-, 2-, 3-, 4- or 5-byte big-endian value. Example:
    /// 0x81 0x02 gives (0x01 &lt;&lt; 8) | 0x02 = 258 and advances by 2.
    /// </summary>
    public static long ReadVarInt(ReadOnlySpan<byte> data, ref int position)
    {
        byte first = data[position];
        if ((first & 0x80) == 0) return data[position++];
        if ((first & 0b1100_0000) == 0b1000_0000) { position += 2; return ((first & 0x3F) << 8) | data[position - 1]; }
        if ((first & 0b1110_0000) == 0b1100_0000) { position += 3; return ((first & 0x1F) << 16) | (data[position - 2] << 8) | data[position - 1]; }
        if ((first & 0b1111_1000) == 0b1110_0000) { position += 4; return ((first & 0x07) << 24) | (data[position - 3] << 16) | (data[position - 2] << 8) | data[position - 1]; }
        if ((first & 0b1111_1000) == 0b1110_1000) { position += 5; return ((long)(first & 0x07) << 32) | BinaryPrimitives.ReadUInt32BigEndian(data[(position - 4)..]); }
        throw new InvalidDataException(WoTFileReader.Localization.Tr.L("Unbekannte Havok-Zahl 0x{0:X2}", first));
    }

    private int varInt(ref int position) => (int)ReadVarInt(data, ref position);

    /// <summary>
    /// The stored count includes the placeholder type, so count − 1 types are appended starting at
    /// index 1.
    /// </summary>
    private void readTypeNames((int Start, int End) section, List<string> typeStrings)
    {
        int position = section.Start;
        int count = varInt(ref position);
        for (int type = 1; type < count; type++)
        {
            var info = new TypeInfo { Name = typeStrings[varInt(ref position)] };
            int templateCount = varInt(ref position);
            for (int i = 0; i < templateCount; i++)
                info.Template.Add((typeStrings[varInt(ref position)], varInt(ref position)));
            types.Add(info);
        }
    }

    /// <summary>
    /// Each record begins with a type number, and a 0 consumes one byte as filler. Flag bits then
    /// select optional fields in a fixed order. Fields that are not kept are still read, so the
    /// position stays aligned with the next field.
    /// </summary>
    private void readTypeBodies((int Start, int End) section, List<string> fieldStrings)
    {
        int position = section.Start;
        while (position < section.End)
        {
            int type = varInt(ref position);
            if (type == 0) continue;
            if (type < 0 || type >= types.Count)
                throw new InvalidDataException(WoTFileReader.Localization.Tr.L("Havok-Abschnitt beschädigt"));
            var info = types[type]!;
            info.Parent = varInt(ref position);
            if (info.Parent < 0 || info.Parent >= types.Count)
                throw new InvalidDataException(WoTFileReader.Localization.Tr.L("Havok-Abschnitt beschädigt"));
            int flags = varInt(ref position);
            if ((flags & 0x01) != 0) info.SubTypeFlags = varInt(ref position);
            // The pointer field is read only when bit 1 is set and the subtype's low nibble is at
            // least 6.
            if ((flags & 0x02) != 0 && (info.SubTypeFlags & 0x0F) >= 6) info.Pointer = varInt(ref position);
            if ((flags & 0x04) != 0) _ = varInt(ref position);
            if ((flags & 0x08) != 0) { info.Size = varInt(ref position); _ = varInt(ref position); }
            if ((flags & 0x10) != 0) _ = varInt(ref position);
            if ((flags & 0x20) != 0)
            {
                // Only the low 16 bits of this value are the member count.
                int memberCount = varInt(ref position) & 0xFFFF;
                for (int i = 0; i < memberCount; i++)
                {
                    string name = fieldStrings[varInt(ref position)];
                    _ = varInt(ref position);                        // Flags
                    int memberOffset = varInt(ref position);
                    int memberType = varInt(ref position);
                    if (memberType < 0 || memberType >= types.Count)
                        throw new InvalidDataException(WoTFileReader.Localization.Tr.L("Havok-Abschnitt beschädigt"));
                    info.Members.Add((name, memberOffset, memberType));
                }
            }
            if ((flags & 0x40) != 0)
            {
                int labels = varInt(ref position);
                for (int i = 0; i < labels; i++) { _ = varInt(ref position); _ = varInt(ref position); }
            }
            if ((flags & 0x80) != 0) _ = varInt(ref position);
        }
    }

    /// <summary>
    /// Records are 12 bytes each. The first is skipped to line up with the placeholder at items[0].
    /// The type occupies the low 24 bits of the first word, and offset and count follow.
    /// </summary>
    private void readItems((int Start, int End) section)
    {
        const int itemSize = 12;
        for (int position = section.Start + itemSize; position + itemSize <= section.End; position += itemSize)
        {
            uint typeWord = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(position));
            int itemType = (int)(typeWord & 0x00FFFFFF);
            if (itemType >= types.Count)
                throw new InvalidDataException(WoTFileReader.Localization.Tr.L("Havok-Abschnitt beschädigt"));
            items.Add(new Item(itemType,
                               (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(position + 4)),
                               (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(position + 8))));
        }
    }
}

/// <summary>Leichter Werteverweis auf ein Havok-Objekt.</summary>
public readonly struct HavokObject
{
    /// <summary>
    /// The value holds only the file, a type index and an absolute byte address, and every field
    /// read goes back to the file's data.
    /// </summary>
    private readonly HavokTagFile file;
    private readonly int type;
    private readonly int address;

    internal HavokObject(HavokTagFile file, int type, int address)
    {
        this.file = file;
        this.type = type;
        this.address = address;
    }

    /// <summary>
    /// Throws when neither the type nor any ancestor declares the member.
    /// </summary>
    private int offset(string name)
    {
        var member = file.FindMember(type, name)
            ?? throw new InvalidDataException(WoTFileReader.Localization.Tr.L("Feld {0} fehlt", name));
        return member.Offset;
    }

    public bool Has(string name) => file.FindMember(type, name) is not null;
    public byte U8(string name) => file.Data[address + offset(name)];
    public ushort U16(string name) => BinaryPrimitives.ReadUInt16LittleEndian(file.Data[(address + offset(name))..]);
    public uint U32(string name) => BinaryPrimitives.ReadUInt32LittleEndian(file.Data[(address + offset(name))..]);
    /// <summary>
    /// index steps by 4 bytes, so F32("rotation", 2) reads the third float of that member.
    /// </summary>
    public float F32(string name, int index = 0) => BinaryPrimitives.ReadSingleLittleEndian(file.Data[(address + offset(name) + 4 * index)..]);

    public float[] Floats(string name, int count)
    {
        var result = new float[count];
        for (int i = 0; i < count; i++) result[i] = F32(name, i);
        return result;
    }

    /// <summary>
    /// A reference field is a 32-bit item index, and 0 means none.
    /// </summary>
    public int Ref(string name) => (int)U32(name);
    public string? String(string name) => file.ReadString(Ref(name));

    /// <summary>
    /// An embedded struct sits at this object's address plus the member offset, and its type is
    /// resolved through alias types.
    /// </summary>
    public HavokObject Struct(string name)
    {
        var member = file.FindMember(type, name)
            ?? throw new InvalidDataException(WoTFileReader.Localization.Tr.L("Feld {0} fehlt", name));
        return new HavokObject(file, file.Resolve(member.Type), address + member.Offset);
    }

    /// <summary>
    /// The member holds an item index, and each element of that item becomes one object.
    /// </summary>
    public IReadOnlyList<HavokObject> Array(string name) => file.Objects(Ref(name));
}
