using System.Buffers.Binary;
using System.Text;

namespace WoTFileReader.Replay;

/// <summary>
/// Finds vision and view ranges in a replay by reading raw packets. The arena-wide ranges come
/// from the setup packet. The player's own vision radius comes from entity property packets.
/// </summary>
public static class VisionRangeReader
{
    /// <summary>Arena setup packet, which carries the full attribute dictionary.</summary>
    private const uint SetupPacket = 0;

    /// <summary>Per-tick entity property delta.</summary>
    private const uint PropertyPacket = 55;

    /// <summary>
    /// The ten-byte attribute block holds a uint16 radius and then two float32 factors at offsets 2
    /// and 6 (2 + 4 + 4 = 10).
    /// </summary>
    private const int AttrsLength = 10;

    /// <summary>Bounds on a plausible vision radius, in metres.</summary>
    private const int MinRadius = 50, MaxRadius = 1000;

    /// <summary>
    /// The byte between 'K' and 'G' picks how the double that follows is combined with the default
    /// value.
    /// </summary>
    private const byte OpSet = 4, OpMultiply = 8, OpAdd = 12;

    /// <summary>How far past an attribute's name its value may start.</summary>
    private const int MaxGap = 24;

    /// <summary>Engine-determined ranges, final from the setup packet onward.</summary>
    public static ArenaRanges ReadArena(IEnumerable<ReplayPacket> packets)
    {
        foreach (var p in packets)
        {
            if (p.Type != SetupPacket)
            {
                // Only packets at time 0 are searched for the setup packet, so a setup packet
                // arriving later leaves the defaults in place.
                if (p.Time > 0) break;
                continue;
            }
            var data = p.Payload.Span;
            var defaults = ArenaRanges.Default;
            return new ArenaRanges(
                Apply(data, "vehicleAoIRadius", defaults.DrawRange),
                Apply(data, "visionMaxRadius", defaults.MaxView),
                Apply(data, "visionMinRadius", defaults.MinSpot));
        }
        return ArenaRanges.Default;
    }

    /// <summary>Applies a named attribute's opcode to <paramref name="value"/>: set, multiply or
    /// add. The default stays when the attribute is missing or the result is out of range.</summary>
    private static float Apply(ReadOnlySpan<byte> data, string name, float value)
    {
        var i = data.IndexOf(Encoding.ASCII.GetBytes(name));
        if (i < 0) return value;
        // The length byte immediately before marks the entry's name as opposed to the tail of
        // another name that happens to contain these bytes.
        if (i == 0 || data[i - 1] != name.Length) return value;

        var start = i + name.Length;
        // The upper bound keeps the 'G' byte and the eight-byte double at j + 3 inside the span,
        // since j + 11 <= data.Length.
        for (var j = start; j < Math.Min(data.Length - AttrsLength, start + MaxGap); j++)
        {
            // A value is laid out as 'K', then an opcode byte, then 'G', then a big-endian double.
            if (data[j] != 'K' || data[j + 2] != 'G') continue;
            var x = BinaryPrimitives.ReadDoubleBigEndian(data.Slice(j + 3));
            if (!double.IsFinite(x)) return value;
            var result = data[j + 1] switch
            {
                OpSet => x,
                OpMultiply => value * x,
                OpAdd => value + x,
                _ => value,
            };
            // A multiply by 0, a negative add or a huge set falls outside (0, 5000) and keeps the
            // default.
            return result is > 0 and < 5000 ? (float)result : value;
        }
        return value;
    }

    /// <summary>A player's own vision range as it changes, from the viewed vehicle's property
    /// packets. The viewed vehicle is whichever one sent the most such packets with all of the
    /// period's factors valid.
    /// </summary>
    public static IReadOnlyList<ViewRangeChange> ReadOwn(IEnumerable<ReplayPacket> packets)
    {
        var changes = new Dictionary<(byte Entity, byte Offset), List<ViewRangeChange>>();
        var counts = new Dictionary<(byte Entity, byte Offset), int>();
        foreach (var pkt in packets)
        {
            if (pkt.Type != PropertyPacket) continue;
            var data = pkt.Payload.Span;
            // Each candidate needs a four-byte header of entity, offset, zero and length 10,
            // followed by the ten-byte block.
            for (var i = 4; i + 4 + AttrsLength <= data.Length; i++)
            {
                if (data[i + 2] != 0 || data[i + 3] != AttrsLength) continue;
                var attrs = data.Slice(i + 4, AttrsLength);
                var radius = BinaryPrimitives.ReadUInt16LittleEndian(attrs);
                if (radius < MinRadius || radius > MaxRadius) continue;
                if (!Factor(attrs.Slice(2)) || !Factor(attrs.Slice(6))) continue;
                var key = (data[i], data[i + 1]);
                if (!changes.TryGetValue(key, out var list)) changes[key] = list = [];
                counts[key] = counts.GetValueOrDefault(key) + 1;
                // Only radius changes are stored, but every matching packet adds to the count, so
                // the vehicle with the most packets wins.
                if (list.Count == 0 || list[^1].Radius != radius) list.Add(new(pkt.Time, radius));
                // Together with the loop's own increment this skips the 14 bytes of the header and
                // block just matched.
                i += 13;
            }
        }
        // On a tie, MaxBy keeps the first key enumerated.
        return changes.Count == 0 ? [] : changes[counts.MaxBy(p => p.Value).Key];
    }

    /// <summary>Vision factors sit around 1; a wide margin leaves room for installed equipment
    /// while still rejecting coordinates and other floats that happen to be in range.</summary>
    private static bool Factor(ReadOnlySpan<byte> bytes)
    {
        var v = BinaryPrimitives.ReadSingleLittleEndian(bytes);
        return v > 0.2f && v < 5f;
    }

    /// <summary>The change in effect at <paramref name="time"/>, with nothing before the first.</summary>
    public static int? At(IReadOnlyList<ViewRangeChange> changes, float time)
    {
        int? result = null;
        foreach (var c in changes)
        {
            // Changes must be in time order, and a change at exactly the given time is already in
            // effect.
            if (c.Time > time) break;
            result = c.Radius;
        }
        return result;
    }
}
