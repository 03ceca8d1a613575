using System.Buffers.Binary;

namespace WoTFileReader.Replay;

/// <summary>An entity of the DestructibleEntity class.</summary>
public readonly record struct DestructibleEvent(
    float Time,
    int Chunk,
    DestructibleKind Kind,
    int Index,
    int Module,
    int Yaw,
    int Pitch,
    bool Initial)            // true when the area was created rather than changed
{
    /// <summary>
    /// YawBits is 6, so a yaw of 32 gives 32 × 2π/64 − π = 0, and 0 gives −π.
    /// </summary>
    public float YawAngle => DestructibleReader.UnpackAngle(Yaw, DestructibleReader.YawBits);
    public float PitchAngle => DestructibleReader.UnpackAngle(Pitch, DestructibleReader.PitchBits);
}

/// <summary>
/// Reads the destructible environment out of a replay, for drawing.
/// </summary>
/// <remarks>
/// An area's lists are read from its create packet, and elements appended to them are read from the
/// nested property changes that follow.
/// </remarks>
public static class DestructibleReader
{
    public const int YawBits = 6;
    public const int PitchBits = 16;

    private const uint EntityCreatePacket = 5;
    private const uint NestedChangePacket = 36;
    private const int Lists = 4;
    /// <summary>
    /// With ChunkSize 100 and ChunkOffset 127, x = 250 and z = −30 give column 2 + 127 = 129 and
    /// row −1 + 127 = 126. The chunk is 129 &lt;&lt; 8 | 126 = 33150.
    /// </summary>
    private const int ChunkSize = 100;
    private const int ChunkOffset = 127;
    private const int PlacementSize = 24;

    /// <summary>
    /// Bytes per element for list 0 to 3, indexed by the list number.
    /// </summary>
    private static readonly int[] ItemSizes = { 3, 3, 3, 5 };

    /// <summary>Decodes one file.</summary>
    public static IReadOnlyList<DestructibleEvent> Read(string path)
    {
        using var stream = ReplayStream.Read(path);
        return Read(stream);
    }

    public static IReadOnlyList<DestructibleEvent> Read(ReplayStream stream)
    {
        var areas = new Dictionary<int, Area>();
        var events = new List<DestructibleEvent>();
        foreach (var packet in stream.Packets())
        {
            var payload = packet.Payload.Span;
            if (payload.Length < 9) continue;
            var entity = BinaryPrimitives.ReadInt32LittleEndian(payload);
            if (packet.Type == EntityCreatePacket)
                readArea(entity, packet.Time, payload, areas, events);
            else if (packet.Type == NestedChangePacket && areas.TryGetValue(entity, out var area))
                readChange(area, packet.Time, payload[4..], events);
        }

        return events;
    }

    private static void readArea(int entity, float time, ReadOnlySpan<byte> payload,
        Dictionary<int, Area> areas, List<DestructibleEvent> events)
    {
        // The lists follow a four-byte length frame that runs to the end of the packet and a byte of 4.
        for (int frame = payload.Length - 4 - 9; frame >= 28; frame--)
        {
            if (BinaryPrimitives.ReadInt32LittleEndian(payload[frame..]) != payload.Length - frame - 4
                || payload[frame + 4] != 4) continue;

            var found = new List<DestructibleEvent>();
            float x = BinaryPrimitives.ReadSingleLittleEndian(payload[(frame - PlacementSize)..]);
            float z = BinaryPrimitives.ReadSingleLittleEndian(payload[(frame - PlacementSize + 8)..]);
            // A placement that is not finite or lies beyond 12000 units is taken as a false frame,
            // and the scan moves to an earlier one.
            if (!float.IsFinite(x) || !float.IsFinite(z) || MathF.Abs(x) > 12000 || MathF.Abs(z) > 12000)
                continue;

            var area = new Area(ChunkOf(x, z));
            // The area is registered only when the lists parse to exactly the end. Changes to
            // entities without an area are ignored.
            if (readLists(payload[(frame + 5)..], time, area, found))
            {
                areas[entity] = area;
                events.AddRange(found);
                return;
            }
        }
    }

    private static bool readLists(ReadOnlySpan<byte> data, float time, Area area, List<DestructibleEvent> found)
    {
        int offset = 0;
        for (int i = 0; i < Lists; i++)
        {
            // Each list opens with its own index byte and a count byte; a count of 255 is
            // rejected.
            if (offset + 2 > data.Length || data[offset] != i || data[offset + 1] == 255) return false;
            byte length = data[offset + 1];
            offset += 2;
            if (offset + length * ItemSizes[i] > data.Length) return false;
            for (int n = 0; n < length; n++)
            {
                found.Add(parse(time, area.Chunk, (DestructibleKind)i, data.Slice(offset, ItemSizes[i]), true));
                offset += ItemSizes[i];
            }

            area.Counts[i] = length;
        }

        return offset == data.Length;
    }

    private static void readChange(Area area, float time, ReadOnlySpan<byte> data, List<DestructibleEvent> events)
    {
        // typeID (1), dataLength, then the change bits and the appended elements.
        if (data.Length < 6 || data[0] != 1
            || BinaryPrimitives.ReadInt32LittleEndian(data[1..]) != data.Length - 5) return;
        var packet = data[5..];
        int offset = 0;
        if (take(packet, ref offset, 1) != 1) return;

        // Two bits select one of the four lists.
        int list = take(packet, ref offset, 2);
        int index = take(packet, ref offset, 1);
        if (index != 0) return;
        int count = area.Counts[list];
        // The width is the bits needed to hold the count. A count of 5 gives 3 bits, and a count
        // of 0 gives 0 bits, so both fields read as 0.
        int listBits = bitsFor(count);
        int elementIndex = take(packet, ref offset, listBits);
        int total = take(packet, ref offset, listBits);
        // Pads to the next byte boundary, and the padding must be zero.
        int padding = take(packet, ref offset, (8 - offset % 8) % 8);

        // Only appends at the end of the list are read; the known count sets both bit widths.
        var rest = packet[Math.Min(packet.Length, offset / 8)..];
        if (elementIndex != count || total != count || padding != 0 || rest.Length == 0
            || rest.Length % ItemSizes[list] != 0) return;

        for (int n = 0; n < rest.Length; n += ItemSizes[list])
            events.Add(parse(time, area.Chunk, (DestructibleKind)list, rest.Slice(n, ItemSizes[list]), false));
        // The stored count grows so the next change of this list is read with the matching bit
        // width.
        area.Counts[list] += rest.Length / ItemSizes[list];
    }

    /// <summary>Reads <paramref name="count"/> bits, most significant first, from a bit position.</summary>
    private static int take(ReadOnlySpan<byte> bits, ref int position, int count)
    {
        int value = 0;
        for (int i = 0; i < count; i++)
        {
            // Bits past the end read as zero rather than throwing.
            int bit = position / 8 < bits.Length ? (bits[position / 8] >> (7 - position % 8)) & 1 : 0;
            value = value << 1 | bit;
            position++;
        }

        return value;
    }

    private static int bitsFor(int size)
    {
        int bits = 0;
        while ((1 << bits) <= size) bits++;
        return bits;
    }

    private static DestructibleEvent parse(float time, int chunk, DestructibleKind kind,
        ReadOnlySpan<byte> item, bool initial)
    {
        // The element index is a big-endian 16-bit value.
        int element = item[0] << 8 | item[1];
        // Modules keep the top 7 bits of byte 2 and columns a 6-bit yaw there. Trees carry a
        // 16-bit big-endian pitch in bytes 2–3 and a 6-bit yaw at the top of byte 4.
        return kind switch
        {
            DestructibleKind.Module => new(time, chunk, kind, element, item[2] >> 1, 0, 0, initial),
            DestructibleKind.Column => new(time, chunk, kind, element, 0, item[2] >> 2, 0, initial),
            DestructibleKind.Tree => new(time, chunk, kind, element, 0,
                item[4] >> 2, item[2] << 8 | item[3], initial),
            _ => new(time, chunk, kind, element, 0, 0, 0, initial),
        };
    }

    /// <summary>The radian angle of a packed value: the value times two pi over 2^bits, minus pi.</summary>
    public static float UnpackAngle(int value, int bits)
        => value * (2 * MathF.PI / (1 << bits)) - MathF.PI;

    /// <summary>The chunk of a world position: the column in the high byte, the row in the low one.</summary>
    public static int ChunkOf(float x, float z)
        => (int)MathF.Floor(x / ChunkSize) + ChunkOffset << 8
           | (int)MathF.Floor(z / ChunkSize) + ChunkOffset & 0xFF;

    private sealed class Area(int chunk)
    {
        public int Chunk { get; } = chunk;
        /// <summary>
        /// Holds the current length of each list, which sets the bit widths of later changes.
        /// </summary>
        public int[] Counts { get; } = new int[Lists];
    }
}
