/*
 * Splits a packet stream into segments, one for each time the viewpoint moves onto a vehicle other
 * than the recorder's, and collects that vehicle's ammunition, device, reload and health events
 * per segment. Read walks the packets in order and moves through every viewpoint whose time has
 * passed. Each move closes the previous segment and opens the next. A segment stays inactive until
 * readSnapshot, run on a create packet, finds the vehicle's health and sets the segment's key.
 * From then on, property packets are scanned by readChanges for fields at fixed offsets from that
 * key. At looks up the segment covering an entity at a moment.
 */
using System.Buffers.Binary;

namespace WoTFileReader.Replay;

/// Own-vehicle events carried by another player's property messages: ammunition, devices,
/// reloads and health of the vehicle being watched. Read from record version 2 on.
public static class ObservedVehicleReader
{
    const uint CreatePacket = 0x32, PropertyPacket = 0x37, VersionPacket = 0x18;
    const int FirstVersion = 2;            // first record version that carries these events
    const int MinSnapshot = 40;
    const int MaskAt = 14, FieldsAt = 19;  // the property mask, then the fields it selects
    /// <summary>
    /// A create packet is taken as the snapshot only up to this many seconds after its segment
    /// starts: with From = 100, a packet at 103 is read and one at 103.5 is not.
    /// </summary>
    const float SnapshotWindow = 3f;       // seconds after the viewpoint change

    /// <summary>Property offsets from the vehicle's key, and the field lengths.</summary>
    const int AmmoOffset = 2, ReloadOffset = 3, DamageOffset = 7, HealthOffset = 20,
              ReloadLength = 17, HealthLength = 11, AmmoEntry = 18;

    sealed class Segment(int entity, float from)
    {
        public int Entity { get; } = entity;
        public float From { get; } = from;
        /// <summary>
        /// Stays -1 until a snapshot with health is read; while negative, property packets are
        /// ignored and close drops the segment.
        /// </summary>
        public int Key = -1;
        public int ViewRange;
        public readonly List<OwnAmmoChange> Ammo = [];
        public readonly List<OwnDeviceChange> Devices = [];
        public readonly List<GunReloadChange> Reloads = [];
        public readonly List<(float time, int health)> Health = [];
    }

    public static IReadOnlyList<ObservedVehicle> Read(IEnumerable<ReplayPacket> packets,
        IReadOnlyList<ViewpointChange> viewpoints, int recorder)
    {
        var result = new List<ObservedVehicle>();
        if (viewpoints.Count == 0) return result;

        int version = 0, v = 0;
        Segment? segment = null;
        foreach (var packet in packets)
        {
            if (packet.Type == VersionPacket) version = OwnVehicleReader.majorVersion(packet.Payload.Span);
            // Several viewpoints can pass before one packet. Each closes the segment before it at
            // its own time, so a segment that got no packets ends with no key and is dropped.
            while (v < viewpoints.Count && viewpoints[v].Time <= packet.Time)
            {
                close(segment, viewpoints[v].Time, result);
                // The version checked here includes this packet's own version, because that is
                // read just above.
                segment = viewpoints[v].EntityId == recorder || version < FirstVersion
                    ? null : new Segment(viewpoints[v].EntityId, viewpoints[v].Time);
                v++;
            }
            if (segment is null) continue;

            var d = packet.Payload.Span;
            if (packet.Type == CreatePacket && segment.Key < 0 && packet.Time <= segment.From + SnapshotWindow)
                readSnapshot(packet.Time, d, segment);
            else if (packet.Type == PropertyPacket && segment.Key >= 0)
                readChanges(packet.Time, d, segment);
        }
        // The last segment ends at the next viewpoint not yet reached, or never if all were
        // passed.
        close(segment, v < viewpoints.Count ? viewpoints[v].Time : float.PositiveInfinity, result);
        return result;
    }

    static void close(Segment? segment, float to, List<ObservedVehicle> result)
    {
        if (segment is { Key: >= 0 })
            result.Add(new(segment.Entity, segment.From, to,
                new(segment.Ammo, segment.Devices, [], true, true),
                segment.Reloads, segment.Health, segment.ViewRange));
    }

    /// <summary>The create snapshot of the tank: view range, ammunition, reload and devices,
    /// then the current health that follows the state. Without the health, the snapshot is
    /// not taken.</summary>
    static void readSnapshot(float time, ReadOnlySpan<byte> d, Segment segment)
    {
        // Byte 8 must equal FirstVersion.
        if (d.Length < MinSnapshot || d[8] != FirstVersion) return;
        try
        {
            byte mask = d[MaskAt];
            // i walks the fields in mask-bit order; each present field moves i, so every later
            // field's position depends on the earlier ones.
            int i = FieldsAt, viewRange = 0;
            var ammo = new List<OwnAmmoChange>();
            var devices = new List<OwnDeviceChange>();
            GunReloadChange? reload = null;
            if ((mask & 1) != 0) { viewRange = BinaryPrimitives.ReadUInt16LittleEndian(d[i..]); i += 10; }
            if ((mask & 2) != 0)
                for (int n = d[i++]; n-- > 0;)
                {
                    if (d[i] != 1) { i++; continue; }
                    // The slice begins one byte before the 01 marker and is 19 bytes long; i then
                    // moves 18 bytes past the marker.
                    if (OwnVehicleReader.readAmmo(time, d.Slice(i - 1, 19), true) is { } at)
                        ammo.Add(at);
                    i += AmmoEntry;
                }
            if ((mask & 4) != 0)
            {
                if (d[i] == 1) { reload = reloadOf(time, d.Slice(i, ReloadLength)); i += ReloadLength; }
                else i++;
            }
            // Bits 8, 16 and 32 are only skipped: 23 bytes for a marked entry, otherwise one byte.
            if ((mask & 8) != 0) i += d[i] == 1 ? 23 : 1;
            if ((mask & 16) != 0) i = skipList(d, i, 10);
            if ((mask & 32) != 0) i = skipList(d, i, 12);
            if ((mask & 64) != 0)
                for (int n = d[i++]; n-- > 0;)
                {
                    if (d[i] != 1) { i++; continue; }
                    if (OwnVehicleReader.readDevice(time, d.Slice(i - 1, 11)) is { } dv)
                        devices.Add(dv);
                    i += 10;
                }

            // The current health: 01, the entity id (int32), the health (int16), then an FF flag.
            int? health = null;
            // Scans byte by byte from where the fields end; the first 01, matching entity id, FF
            // pattern wins, and the 8-byte bound covers the marker, id, health and flag.
            for (int p = i; p + 8 <= d.Length; p++)
                if (d[p] == 1 && BinaryPrimitives.ReadInt32LittleEndian(d[(p + 1)..]) == segment.Entity
                    && d[p + 7] == 0xFF)
                { health = BinaryPrimitives.ReadInt16LittleEndian(d[(p + 5)..]); break; }
            if (health is null) return;

            // Big-endian key from bytes 4 and 5. It is set only after every field parsed without
            // an exception, so a truncated snapshot leaves the segment unchanged.
            segment.Key = d[4] << 8 | d[5];
            segment.ViewRange = viewRange;
            segment.Ammo.AddRange(ammo);
            segment.Devices.AddRange(devices);
            if (reload is { } value) segment.Reloads.Add(value);
            segment.Health.Add((time, Math.Max(0, health.Value)));
        }
        catch (Exception exception) when (exception is ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            // A truncated snapshot is ignored.
        }
    }

    /// <summary>Skips a list: a count byte, then per entry either a present entry of the given
    /// length (marked 01) or a single byte.</summary>
    static int skipList(ReadOnlySpan<byte> d, int i, int entry)
    {
        // With count 2, a marked 10-byte entry and then an unmarked one, i advances 1 + 10 + 1 =
        // 12.
        for (int n = d[i++]; n-- > 0;) i += d[i] == 1 ? entry : 1;
        return i;
    }

    static GunReloadChange? reloadOf(float time, ReadOnlySpan<byte> body)
    {
        float max = BinaryPrimitives.ReadSingleLittleEndian(body[5..]), left = BinaryPrimitives.ReadSingleLittleEndian(body[9..]);
        // Accepts only a 01 marker, a max in (0, 1000) and a remaining time in [0, max + 0.01]:
        // with max 7.5, a left of 7.51 passes and 7.52 does not.
        return body[0] == 1 && float.IsFinite(max) && float.IsFinite(left) && max is > 0 and < 1000
               && left >= 0 && left <= max + 0.01f
            ? new(time, left, max) : null;
    }

    /// <summary>The other tank's property changes: ammunition, reload, device damage and
    /// health, found by their offset from the segment's key.</summary>
    static void readChanges(float time, ReadOnlySpan<byte> d, Segment segment)
    {
        // Looks at every position for a 4-byte header: a big-endian property id, a flag byte of at
        // most 2, a nonzero length, and a body that fits.
        for (int i = 4; i + 4 <= d.Length; i++)
        {
            // With key 300 and id bytes 01 2F (303), off is 3, the reload field.
            int off = (d[i] << 8 | d[i + 1]) - segment.Key;
            int len = d[i + 3];
            if (off is AmmoOffset or ReloadOffset or DamageOffset or HealthOffset
                && d[i + 2] <= 2 && len != 0 && i + 4 + len <= d.Length)
            {
                var body = d.Slice(i + 4, len);
                bool handled = false;
                switch (off)
                {
                    // The flag byte equal to 1 is passed to readAmmo as its third argument.
                    case AmmoOffset when OwnVehicleReader.readAmmo(time, body, d[i + 2] == 1) is { } ammo:
                        segment.Ammo.Add(ammo);
                        handled = true;
                        break;
                    case ReloadOffset when len == ReloadLength:
                        if (reloadOf(time, body) is { } reload)
                            segment.Reloads.Add(reload);
                        handled = true;
                        break;
                    case DamageOffset when OwnVehicleReader.readDevice(time, body) is { } device:
                        segment.Devices.Add(device);
                        handled = true;
                        break;
                    case HealthOffset when len == HealthLength && body[0] == 1
                        && BinaryPrimitives.ReadInt32LittleEndian(body[1..]) == segment.Entity:
                        segment.Health.Add((time, Math.Max(0, (int)BinaryPrimitives.ReadInt16LittleEndian(body[5..]))));
                        handled = true;
                        break;
                }
                // Together with the loop's i++, this lands on the byte after the body. Unhandled
                // matches move only one byte, so their bytes are scanned again.
                if (handled) i += 3 + len;
            }
        }
    }

    /// <summary>The segment in which an observed vehicle was being watched at a moment.</summary>
    public static ObservedVehicle? At(IReadOnlyList<ObservedVehicle> observed, int entity, float time)
    {
        // Returns the first segment for the entity whose span holds the time; To itself is
        // excluded.
        foreach (var vehicle in observed)
            if (vehicle.EntityId == entity && vehicle.From <= time && time < vehicle.To)
                return vehicle;
        return null;
    }
}
