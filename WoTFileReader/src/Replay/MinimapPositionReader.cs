/*
 * Recovers per-vehicle minimap positions from replay packets and merges them into decoded position
 * samples. Read handles two payload shapes. Type-8 method payloads list vehicle indices with
 * packed x/z shorts. Type-0x37 payloads are scanned byte by byte for slot-tagged entries, and the
 * matrix and kind to keep are chosen afterwards by vote. ReadInto runs Read once with placeholder
 * ids, tries several id orderings for the slot indices, keeps the one whose positions best agree
 * with existing samples, and passes it to Merge.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace WoTFileReader.Replay;

public static class MinimapPositionReader
{
    private const uint MethodPacket = 8;
    private const uint ComponentPacket = 0x37;
    private const int MethodHeader = 12;
    /// <summary>
    /// Slot bytes start here and step by two, so slot 192 maps to index 0, 194 to 1, and the
    /// highest even byte 254 to 31, below MaxVehicles.
    /// </summary>
    private const byte FirstSlot = 192;
    /// <summary>
    /// Each counter kind has a position kind KindStep below it, so 148 pairs with 144 and 152 with
    /// 148; 148 is therefore both a counter and a position kind.
    /// </summary>
    private const byte OldCounterKind = 148;
    private const byte NewCounterKind = 152;
    private const int KindStep = 4;
    /// <summary>
    /// An x of this value marks a slot with no position, and such entries are never added to a
    /// track.
    /// </summary>
    private const short Unknown = short.MinValue;
    private const int MaxCoordinate = 1500;
    public const int MaxVehicles = 32;
    private const float PreciseNearby = 1f;
    /// <summary>
    /// ReadInto rejects any ordering whose median distance to decoded samples exceeds this.
    /// </summary>
    private const float MaxMedianOffset = 25f;
    private const float MinMove = 3f;
    private const int MinListPacket = 1500;
    private const uint ListPacket = 50;
    /// <summary>
    /// With fewer time-matched pairs than this, medianOffset reports float.MaxValue.
    /// </summary>
    private const int MinComparisons = 3;

    /// <summary>
    /// Returns tracks keyed by order[index] and sorted by time; an empty or oversized order gives
    /// an empty result. senders holds entity ids whose method packets are ignored and defaults to
    /// the ids in order.
    /// </summary>
    public static Dictionary<int, List<(float Time, Vector2 Position)>> Read(IEnumerable<ReplayPacket> packets, IReadOnlyList<int> order, IReadOnlySet<int>? senders = null)
    {
        Dictionary<int, List<(float Time, Vector2 Position)>> result = [];
        if (order.Count == 0 || order.Count > MaxVehicles)
            return result;

        IReadOnlySet<int> vehicles = senders ?? order.ToHashSet();
        // Component entries are buffered because the matrix and kind to keep are known only after
        // every packet has voted in keys.
        List<(float Time, uint Matrix, byte Slot, byte Kind, short X, short Z)> entries = [];
        Dictionary<(uint, byte), int> keys = [];
        foreach (ReplayPacket packet in packets)
        {
            ReadOnlySpan<byte> payload = packet.Payload.Span;
            if (packet.Type == MethodPacket)
                readMethod(packet.Time, payload, order, vehicles, result);
            else if (packet.Type == ComponentPacket)
                readComponent(packet.Time, payload, entries, keys);
        }

        if (keys.Count > 0)
        {
            (uint matrix, byte counterKind) = keys.MaxBy(k => k.Value).Key;
            int positionKind = counterKind - KindStep;
            foreach ((float time, uint entry, byte rawSlot, byte kind, short x, short z) in entries)
            {
                // readComponent admits only even slots from FirstSlot up, so index is never
                // negative; slot 196 gives index 2.
                int index = (rawSlot - FirstSlot) / 2;
                if (entry == matrix && kind == positionKind && x != Unknown && index < order.Count)
                    add(result, order[index], time, x, z);
            }
        }

        // Method and component positions are appended in packet order and can interleave, so each
        // track is sorted here; Merge depends on ascending times.
        foreach (List<(float Time, Vector2 Position)> track in result.Values)
            track.Sort((a, b) => a.Time.CompareTo(b.Time));
        return result;
    }

    /// <summary>
    /// Payload layout: a 12-byte header with a sender id at byte 0 and the block length at byte 8,
    /// then a count, count indices, a byte equal to 2 * count, and count x/z short pairs. Any
    /// mismatch drops the whole packet.
    /// </summary>
    private static void readMethod(float time, ReadOnlySpan<byte> payload, IReadOnlyList<int> order, IReadOnlySet<int> vehicles, Dictionary<int, List<(float, Vector2)>> result)
    {
        if (payload.Length < MethodHeader + 6)
            return;
        if (BinaryPrimitives.ReadInt32LittleEndian(payload[8..]) != payload.Length - MethodHeader)
            return;
        if (vehicles.Contains(BinaryPrimitives.ReadInt32LittleEndian(payload)))
            return;

        ReadOnlySpan<byte> block = payload[MethodHeader..];
        int count = block[0];

        // The index width follows from the block length: with count 3, a 17-byte block means
        // 1-byte indices and a 20-byte block 2-byte ones; any other length yields 0 and rejects
        // the packet.
        int indexWidth = block.Length == 2 + 5 * count ? 1 : block.Length == 2 + 6 * count ? 2 : 0;
        if (count == 0 || indexWidth == 0 || block[1 + indexWidth * count] != 2 * count)
            return;

        Span<int> indices = stackalloc int[count];
        for (int i = 0; i < count; i++)
        {
            indices[i] = indexWidth == 1
                ? block[1 + i]
                : BinaryPrimitives.ReadUInt16LittleEndian(block[(1 + 2 * i)..]);
            // Indices must be strictly ascending and within order, which guards order[indices[i]]
            // and rejects payloads that do not follow this layout.
            if (indices[i] >= order.Count || (i > 0 && indices[i] <= indices[i - 1]))
                return;
        }

        // Positions follow the 2 * count marker byte, four bytes per vehicle.
        ReadOnlySpan<byte> positions = block[(2 + indexWidth * count)..];
        for (int i = 0; i < count; i++)
        {
            short x = BinaryPrimitives.ReadInt16LittleEndian(positions[(4 * i)..]);
            short z = BinaryPrimitives.ReadInt16LittleEndian(positions[(4 * i + 2)..]);
            if (x != Unknown)
                add(result, order[indices[i]], time, x, z);
        }
    }

    /// <summary>
    /// Slides a 10-byte window from byte 4: a uint matrix, a slot byte, a kind byte and x/z shorts.
    /// Since every offset is tried, unrelated bytes can match; the later vote on matrix and kind
    /// filters them.
    /// </summary>
    private static void readComponent(float time, ReadOnlySpan<byte> payload, List<(float Time, uint Matrix, byte Slot, byte Kind, short X, short Z)> entries, Dictionary<(uint, byte), int> keys)
    {
        for (int offset = 4; offset + 10 <= payload.Length; offset++)
        {
            byte slot = payload[offset + 4];
            if (slot < FirstSlot || (slot & 1) != 0)
                continue;
            byte kind = payload[offset + 5];
            bool counter = kind == OldCounterKind || kind == NewCounterKind;
            bool position = kind == OldCounterKind - KindStep || kind == NewCounterKind - KindStep;
            if (!counter && !position)
                continue;
            uint matrix = BinaryPrimitives.ReadUInt32LittleEndian(payload[offset..]);
            // A counter entry votes only when the same matrix value repeats 10 bytes later, at the
            // start of the next window.
            if (counter && offset + 14 <= payload.Length
                && BinaryPrimitives.ReadUInt32LittleEndian(payload[(offset + 10)..]) == matrix)
                keys[(matrix, kind)] = keys.GetValueOrDefault((matrix, kind)) + 1;
            if (!position)
                continue;
            short x = BinaryPrimitives.ReadInt16LittleEndian(payload[(offset + 6)..]);
            short z = BinaryPrimitives.ReadInt16LittleEndian(payload[(offset + 8)..]);
            // Entries with x equal to Unknown pass this range check and are skipped in Read
            // instead.
            if (x != Unknown && (Math.Abs((int)x) > MaxCoordinate || Math.Abs((int)z) > MaxCoordinate))
                continue;
            entries.Add((time, matrix, slot, kind, x, z));
        }
    }

    /// <summary>
    /// Creates the vehicle's track on first use; x and z become the Vector2's X and Y.
    /// </summary>
    private static void add(Dictionary<int, List<(float, Vector2)>> result, int vehicle, float time, short x, short z)
    {
        if (Math.Abs((int)x) > MaxCoordinate || Math.Abs((int)z) > MaxCoordinate)
            return;
        if (!result.TryGetValue(vehicle, out List<(float, Vector2)>? track))
            result[vehicle] = track = [];
        track.Add((time, new Vector2(x, z)));
    }

    /// <summary>
    /// Returns false without changing samples when headerOrder is empty or too large, no positions
    /// are found, or no ordering matches closely enough.
    /// </summary>
    public static bool ReadInto(Dictionary<int, List<PositionSample>> samples, IEnumerable<ReplayPacket> packets, IReadOnlyList<int> headerOrder)
    {
        if (headerOrder.Count == 0 || headerOrder.Count > MaxVehicles)
            return false;

        // Placeholder ids -1, -2, … let the packets be parsed once with the slot index recoverable
        // as -1 - key, so each candidate ordering costs only a dictionary remap. Passing
        // headerOrder as senders ignores method packets sent by any listed vehicle.
        List<int> probe = [.. Enumerable.Range(0, headerOrder.Count).Select(i => -1 - i)];
        Dictionary<int, List<(float Time, Vector2 Position)>> probed = Read(packets, probe, headerOrder.ToHashSet());
        if (probed.Count == 0)
            return false;

        Dictionary<int, List<(float, Vector2)>>? best = null;
        float bestOffset = float.MaxValue;
        // packets is enumerated again here, so it should yield the same sequence as it did for
        // Read.
        IReadOnlyList<int>? sendOrder = VehicleListOrder(packets, headerOrder);
        // With the strict comparison below, an earlier grouping wins ties, so the list-packet
        // order is preferred when present.
        IReadOnlyList<int>[] groupings = sendOrder is null
            ? [headerOrder, [.. headerOrder.Order()]]
            : [sendOrder, headerOrder, [.. headerOrder.Order()]];
        for (int i = 0; i < groupings.Length; i++)
        {
            IReadOnlyList<int> order = groupings[i];
            Dictionary<int, List<(float, Vector2)>> minimap
                = probed.ToDictionary(e => order[-1 - e.Key], e => e.Value);
            float offset = medianOffset(samples, minimap);
            if (offset < bestOffset)
                (best, bestOffset) = (minimap, offset);
        }
        // best stays null when every ordering had too few comparisons, since float.MaxValue never
        // beats the initial bestOffset.
        if (best is null || bestOffset > MaxMedianOffset)
            return false;

        Merge(samples, best);
        return true;
    }

    /// <summary>
    /// Returns ids from the first type-50 packet in which every expected id appears as a
    /// little-endian int followed by a byte of 0 or 1, in first-occurrence order; returns null if
    /// no packet has them all.
    /// </summary>
    public static IReadOnlyList<int>? VehicleListOrder(IEnumerable<ReplayPacket> packets, IReadOnlyList<int> vehicles)
    {
        HashSet<int> expected = [.. vehicles];
        foreach (ReplayPacket packet in packets)
        {
            if (packet.Type != ListPacket || packet.Payload.Length < MinListPacket)
                continue;
            ReadOnlySpan<byte> payload = packet.Payload.Span;
            List<int> order = [];
            HashSet<int> used = [];
            // Offsets advance one byte at a time, so ids are found at any alignment; used keeps a
            // repeated id from being added twice.
            for (int offset = 4; offset + 5 <= payload.Length && order.Count < expected.Count; offset++)
            {
                int id = BinaryPrimitives.ReadInt32LittleEndian(payload[offset..]);
                if (expected.Contains(id) && payload[offset + 4] <= 1 && used.Add(id))
                    order.Add(id);
            }
            if (order.Count == expected.Count)
                return order;
        }
        return null;
    }

    /// <summary>
    /// Pairs each minimap position with the time-nearest decoded sample of the same vehicle within
    /// 0.3 s and measures distance in the X/Z plane. The result is the upper median: offsets 1, 2,
    /// 5, 9 give 5.
    /// </summary>
    private static float medianOffset(Dictionary<int, List<PositionSample>> samples, Dictionary<int, List<(float Time, Vector2 Position)>> minimap)
    {
        List<float> offsets = [];
        foreach ((int id, List<(float, Vector2)> track) in minimap)
        {
            if (!samples.TryGetValue(id, out List<PositionSample>? battle))
                continue;
            foreach ((float time, Vector2 position) in track)
            {
                int j = nearest(battle, time);
                if (j >= 0 && Math.Abs(battle[j].Time - time) < .3f)
                    offsets.Add(Vector2.Distance(new Vector2(battle[j].Position.X, battle[j].Position.Z), position));
            }
        }
        offsets.Sort();
        return offsets.Count >= MinComparisons ? offsets[offsets.Count / 2] : float.MaxValue;
    }

    /// <summary>
    /// Adds minimap samples where the decoder has none within a second. They carry no facing, so the heading comes from the movement.
    /// </summary>
    public static void Merge(Dictionary<int, List<PositionSample>> samples, Dictionary<int, List<(float Time, Vector2 Position)>> minimap)
    {
        foreach ((int id, List<(float Time, Vector2 Position)> positions) in minimap)
        {
            if (!samples.TryGetValue(id, out List<PositionSample>? list))
                samples[id] = list = [];
            // The snapshot keeps the gap test and predecessor lookup on the decoder's own samples,
            // since list is not changed until the end.
            List<PositionSample> reference = [.. list];
            List<PositionSample> added = [];
            foreach ((float time, Vector2 position) in positions)
            {
                int near = nearest(reference, time);
                if (near >= 0 && Math.Abs(reference[near].Time - time) < PreciseNearby)
                    continue;
                int before = Timelines.LastAtOrBefore(reference, time, s => s.Time);
                PositionSample? earlier = before < 0 ? null : reference[before];
                // A sample added earlier in this loop becomes the predecessor when it is later
                // than the nearest original sample, so a gap chains from one minimap point to the
                // next.
                if (added.Count > 0 && (earlier is null || added[^1].Time > earlier.Value.Time))
                    earlier = added[^1];
                float altitude = earlier?.Position.Y ?? 0;
                float yaw = earlier?.HullYaw ?? 0;
                if (earlier is { } p)
                {
                    Vector2 delta = position - new Vector2(p.Position.X, p.Position.Z);
                    // Smaller moves keep the carried heading. Atan2(X, Y) measures from +Z toward
                    // +X: a move of (3, 0) gives π/2, and (0, 4) gives 0.
                    if (delta.Length() >= MinMove)
                        yaw = MathF.Atan2(delta.X, delta.Y);
                }
                added.Add(new PositionSample(time, new Vector3(position.X, altitude, position.Y), yaw, 0, 0, true));
            }
            if (added.Count > 0)
            {
                // Appending then re-sorting keeps list ordered by time for nearest and later
                // lookups.
                list.AddRange(added);
                list.Sort((a, b) => a.Time.CompareTo(b.Time));
            }
        }
    }

    /// <summary>
    /// Removes estimated samples placed after a vehicle's destruction event.
    /// </summary>
    public static void DropAfterDeaths(Dictionary<int, List<PositionSample>> samples, IEnumerable<ReplayEvent> events)
    {
        foreach (ReplayEvent death in events)
        {
            // Only samples with Coarse set are removed, so decoder samples after the death time
            // stay. Several Destroyed events for one vehicle each apply, so the earliest time
            // decides.
            if (death.Kind == ReplayEventKind.Destroyed && samples.TryGetValue(death.Target, out List<PositionSample>? track))
                track.RemoveAll(s => s.Coarse && s.Time > death.Time);
        }
    }

    /// <summary>
    /// Returns the index of the sample closest in time in a list ordered by Time, or -1 for an
    /// empty list; exact ties go to the earlier sample. Times 1 and 3 with a query of 2.5 give the
    /// index of 3.
    /// </summary>
    private static int nearest(List<PositionSample> list, float time)
    {
        int i = Timelines.LastAtOrBefore(list, time, s => s.Time);
        return i + 1 < list.Count && (i < 0 || list[i + 1].Time - time < time - list[i].Time) ? i + 1 : i;
    }
}

/// <summary>
/// A vehicle as the replay observed it.
/// </summary>
public sealed record ObservedVehicle(int EntityId, float From, float To, OwnVehicleLog Log, IReadOnlyList<GunReloadChange> Reloads, IReadOnlyList<(float Time, int)> Health, int ViewRange);
