using System.Buffers.Binary;

namespace WoTFileReader.Replay;

/// A key's timeline together with how many records back it, so the entity can be picked
/// by corroboration among entities that agree on the value.
public sealed record ShotChargeSource(ShotChargeKind Kind, string Key, IShotChargeTimeline Timeline,
    int Records = 0, bool KeyOnly = false);

/// Recovers shot-charge timelines from a replay's property packets. The key scan is
/// shape-blind, so the set must not be relied on to cover every key.
public static class ShotChargeReader
{
    private const uint PropertyPacket = 55;
    private const int KeyLength = 3;
    private const int MinRecords = 2;
    private const float OffsetTolerance = 2f;

    /// Every timeline the session carries, kept apart by their key.
    public static IReadOnlyList<ShotChargeSource> Read(IEnumerable<ReplayPacket> packets)
    {
        // Timelines smaller than MinRecords are dropped.
        var accuracy = new List<(string Key, float Time, AccuracyRecord Value)>();
        var charge = new List<(string Key, float Time, byte Kind, byte State, float Charge)>();
        var propellant = new List<(string Key, float Time, PropellantRecord Value)>();
        var captured = new List<(float Time, byte[] Data)>();

        foreach (var packet in packets)
            if (packet.Type == PropertyPacket)
            {
                var data = packet.Payload.Span;
                readDicts(packet.Time, data, accuracy, charge, propellant);
                // The payload is copied because the captured list outlives the packet and is read
                // again by the readers below.
                captured.Add((packet.Time, data.ToArray()));
            }

        var sources = new List<ShotChargeSource>();

        foreach (var group in accuracy.GroupBy(r => r.Key).Where(g => g.Count() >= MinRecords))
            sources.Add(new ShotChargeSource(ShotChargeKind.AccuracyStacks, group.Key,
                AccuracyTimeline.From(group.Select(r => (r.Time, r.Value)).ToList())));

        // The key needs the bit set in at least one record.
        foreach (var group in charge.GroupBy(r => r.Key).Where(g => g.Count() >= MinRecords
                                                                    && g.Any(r => (r.Kind & 1) != 0)))
            sources.Add(new ShotChargeSource(ShotChargeKind.ChargeShot, group.Key,
                new ChargeShotTimeline(group.Select(r => (r.Time, r.Kind, r.State, r.Charge)).ToList())));

        foreach (var group in propellant.GroupBy(r => r.Key).Where(g => g.Count() >= MinRecords))
        {
            var timeline = PropellantTimeline.From(group.Select(r => (r.Time, r.Value)).ToList());
            // From can return null, and such groups add no source.
            if (timeline != null)
                sources.Add(new ShotChargeSource(ShotChargeKind.Propellant, group.Key, timeline));
        }

        sources.AddRange(PreheatReader.Read(captured));
        // Captured payloads are rewrapped as property packets, so these readers see only that
        // packet type.
        sources.AddRange(GunModeReader.Read(captured.Select(p =>
            new ReplayPacket(PropertyPacket, p.Time, p.Data))));
        sources.AddRange(AbilityReader.Read(captured.Select(p =>
            new ReplayPacket(PropertyPacket, p.Time, p.Data))));

        return sources;
    }

    private static void readDicts(float time, ReadOnlySpan<byte> data,
        List<(string Key, float Time, AccuracyRecord Value)> accuracy,
        List<(string Key, float Time, byte Kind, byte State, float Charge)> charge,
        List<(string Key, float Time, PropellantRecord Value)> propellant)
    {
        // Each position is read as a 3-byte key, a length byte, then the field. The loop stops
        // while the length byte would still be past the end.
        for (var i = 4; i + KeyLength + 1 < data.Length; i++)
        {
            var length = data[i + KeyLength];
            // A length running past the payload is skipped rather than sliced, since Slice would
            // throw.
            if (i + KeyLength + 1 + length > data.Length)
                continue;

            var field = data.Slice(i + KeyLength + 1, length);

            // Only field lengths 8, 22 and 26 are tried. A failed parse leaves found false, so the
            // scan moves one byte and can still find a key that overlaps this one.
            var found = length switch
            {
                8 => tryChargeShot(field) is { } c1 && add(charge, (key(data, i), time, c1.Kind, c1.State, c1.Charge)),
                22 => PropellantRecord.TryRead(field) is { } p && add(propellant, (key(data, i), time, p)),
                26 => AccuracyRecord.TryRead(field) is { } a && add(accuracy, (key(data, i), time, a)),
                _ => false,
            };

            // Skips the whole record once it parses; with the loop's own increment, i lands on the
            // byte after the field. For a key at 10 with length 8, i becomes 21 and then 22, which
            // is 10 + 3 + 1 + 8.
            if (found)
                i += KeyLength + length;
        }
    }

    private static bool add<T>(List<T> list, T item)
    {
        list.Add(item);
        return true;
    }

    /// The three type bytes that lead a record, before its value, for the caller's
    /// by-key lookup.
    private static string key(ReadOnlySpan<byte> data, int at) =>
        Convert.ToHexString(data.Slice(at, KeyLength));

    /// kind 1, state up to 6, charge as f32.
    private static (byte Kind, byte State, float Charge)? tryChargeShot(ReadOnlySpan<byte> f)
    {
        // Reads f[1] and f[2]. Requiring the high byte to be zero means f[2] must be 0, and the
        // kind kept is f[1].
        var sub = BinaryPrimitives.ReadUInt16LittleEndian(f.Slice(1));
        var state = f[3];
        var value = BinaryPrimitives.ReadSingleLittleEndian(f.Slice(4));

        // The charge must be finite and either exactly 0 or at least 1. Negatives, NaN, infinities
        // and fractions in (0, 1) are rejected.
        if (f[0] != 1 || (sub & 0xFF00) != 0 || state > 6 || !float.IsFinite(value) || value is < 0
            or > 0 and < 1)
            return null;

        return ((byte)sub, state, value);
    }

    /// Median of the distances.
    internal static float Offset(IEnumerable<float> differences)
    {
        var all = differences.Order().ToList();
        // For an even count this takes the upper middle: {1, 3, 5, 7} gives 5. An empty input
        // gives 0.
        return all.Count == 0 ? 0f : all[all.Count / 2];
    }

    /// <summary>
    /// The tolerance is inclusive, so a difference exactly 2 from the offset still counts.
    /// </summary>
    internal static bool NearOffset(float difference, float offset) =>
        Math.Abs(difference - offset) <= OffsetTolerance;

    /// Each candidate entity maps to the timeline of the source whose reset stamps match
    /// the most of its shots, accepted only when at least half of the resets land within
    /// 0.5s of one of its shots.
    public static IReadOnlyDictionary<int, IShotChargeTimeline> Assign(
        IReadOnlyList<ShotChargeSource> sources, Func<ShotChargeKind, IReadOnlyList<int>> candidates,
        Func<int, IReadOnlyList<float>> shotsOf, int? recorder = null, EntityKeyMap? keys = null)
    {
        var result = new Dictionary<int, IShotChargeTimeline>();

        foreach (var kind in sources.Select(s => s.Kind).Distinct())
        {
            // KeyOnly sources stay in forKind so that the key pass below can still hand them out.
            var forKind = sources.Where(s => s.Kind == kind).ToList();
            // Key-only timelines take no part in the ranking; keyed ones are handed
            // to their entity afterwards.
            var ranked = forKind.Where(s => !s.KeyOnly).ToList();
            var entities = candidates(kind);
            if (entities.Count == 0)
                continue;

            var claims = new List<(ShotChargeSource Source, int Entity, int Matches)>();

            foreach (var entity in entities)
            {
                var shots = shotsOf(entity);
                foreach (var source in ranked)
                {
                    var resets = source.Timeline.Resets;
                    var matches = resets.Count(t => shots.Any(s => Math.Abs(s - t) <= 0.5f));

                    // With 5 resets, 3 matches are needed (3 * 2 >= 5). A timeline with no resets
                    // never claims here.
                    if (matches >= 2 && matches * 2 >= resets.Count)
                        claims.Add((source, entity, matches));
                }
            }

            // When no timeline carries resets, the recorder alone may be assigned the
            // timeline with the most records.
            if (claims.Count == 0 && ranked.All(s => s.Timeline.Resets.Count == 0))
            {
                var remaining = ranked.ToList();
                var given = entities.ToList();
                if (recorder is { } own && given.Remove(own))
                    if (remaining.MaxBy(s => s.Records) is { } best)
                    {
                        // int.MaxValue sorts this claim ahead of every matched claim.
                        claims.Add((best, own, int.MaxValue));
                        remaining.Remove(best);
                    }
            }

            var used = new HashSet<ShotChargeSource>();
            // Greedy assignment by descending matches. Each entity gets one timeline and each
            // source one entity, and ties keep their candidate order.
            foreach (var (source, entity, _) in claims.OrderByDescending(p => p.Matches))
            {
                // The entity check comes first, so a source is not marked used when its entity is
                // already taken. That source can still go to a later entity.
                if (result.ContainsKey(entity) || !used.Add(source))
                    continue;
                result[entity] = source.Timeline;
            }

            // A timeline left unclaimed goes to the entity its key names, when that
            // entity is a candidate and either side has no stamps or half of them match.
            if (keys != null)
                foreach (var source in forKind.Where(s => !used.Contains(s)))
                    if (keys.CertainEntityOf(source.Key) is { } owner
                        && entities.Contains(owner) && !result.ContainsKey(owner))
                    {
                        var stamps = source.Timeline.Resets;
                        var landed = shotsOf(owner);
                        // With 4 stamps and 10 shots, 2 matching stamps are enough.
                        if (stamps.Count <= 0 || landed.Count <= 0
                            || stamps.Count(t => landed.Any(s => Math.Abs(s - t) <= 0.5f))
                                * 2 >= Math.Min(stamps.Count, landed.Count))
                        {
                            result[owner] = source.Timeline;
                            used.Add(source);
                        }
                    }
        }

        return result;
    }
}
