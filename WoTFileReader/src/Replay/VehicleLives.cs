using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;

namespace WoTFileReader.Replay;

/// <summary>Finds the seconds an entity spends dead from its death reports and tank changes, and
/// from its own position records.</summary>
public static class VehicleLives
{
    /// <summary>Alive between two position samples, a hull cannot move faster than this.</summary>
    private const float MaxSpeed = 60f;

    /// <summary>A move must cover more than this distance to count as a jump.</summary>
    private const float MinJump = 40f;

    /// <summary>How far a hull may move from its last position and still be the same wreck.</summary>
    private const float WreckRadius = 30f;

    /// <summary>A position older than this at the moment of death is not taken as the wreck's.</summary>
    private const float StaleBeforeDeath = 2f;

    /// <summary>True where the hull moved farther and faster between the two samples than it could
    /// have driven.</summary>
    public static bool IsJump(in PositionSample from, in PositionSample to) =>
        Vector3.Distance(from.Position, to.Position) is var d
        && d > MinJump && d > MaxSpeed * (to.Time - from.Time);

    /// <summary>One interval per death, from the death to the next death, the next tank change, or
    /// the first position that leaves the wreck, whichever comes first.</summary>
    public static List<DeadInterval> Compute(
        IReadOnlyList<PositionSample> samples, IReadOnlyList<float> deaths,
        IReadOnlyList<TankSpawn> spawns, bool respawnBattle = false)
    {
        var intervals = new List<DeadInterval>();
        var ordered = deaths.Order().ToList();
        for (var death = 0; death < ordered.Count; death++)
        {
            var from = ordered[death];
            // The last death stays open to infinity unless a tank change or a move ends it.
            var to = death + 1 < ordered.Count ? ordered[death + 1] : float.PositiveInfinity;

            // a change of tank ends the dead interval
            foreach (var spawn in spawns)
                if (spawn.Time > from && spawn.Time < to)
                {
                    to = spawn.Time;
                    break;
                }

            Vector3? last = null;
            foreach (var sample in samples)
            {
                if (sample.Time <= from)
                {
                    // Only the latest sample before the death can mark the wreck's spot. Outside
                    // respawn battles with no tank changes, a coarse sample, or one more than two
                    // seconds before the death, is dropped, and the first sample after the death
                    // becomes the reference instead.
                    last = respawnBattle || spawns.Count != 0 || (!sample.Coarse && from - sample.Time <= StaleBeforeDeath)
                        ? sample.Position : null;
                    continue;
                }
                if (sample.Time >= to) break;
                // Each sample is compared with the one before it, not with the spot of death, so
                // slow drift never ends the interval. For example, a death at 100 s, the next
                // death at 150 s and a tank change at 130 s give 100..130; a sample at 120 s lying
                // 35 units from the previous one cuts this to 100..120.
                if (last is { } previous
                    && Vector3.Distance(sample.Position, previous) > WreckRadius)
                {
                    to = sample.Time;
                    break;
                }
                last = sample.Position;
            }
            intervals.Add(new DeadInterval(from, to));
        }
        return intervals;
    }
}

/// <summary>Reads tanks, health and names of entities from the creation and keyframe packets of a
/// replay.</summary>
public static class TankSpawnReader
{
    /// <summary>The tank changes of every named entity, read from the tank index that follows one
    /// of its names in creation and keyframe packets. A tank outside the entity's known set is
    /// skipped, as is a keyframe within a second of the last change.</summary>
    public static Dictionary<int, IReadOnlyList<TankSpawn>> Read(
        ReplayStream stream, IReadOnlyDictionary<int, IReadOnlyList<byte[]>> names, IReadOnlyDictionary<int, IReadOnlySet<int>> tanks)
    {
        const uint KeyframePacket = 7;
        var found = new Dictionary<int, List<TankSpawn>>();
        foreach (var packet in stream.Packets())
        {
            var keyframe = packet.Type == KeyframePacket;
            if (!keyframe && packet.Type != EntityCreatePacket) continue;
            // Shorter payloads are skipped before the entity id at offset 0 is read.
            if (packet.Payload.Length < 20) continue;
            var payload = packet.Payload.Span;
            var entity = BinaryPrimitives.ReadInt32LittleEndian(payload);
            if (!names.TryGetValue(entity, out var nameList)) continue;
            var tank = tankIn(payload, nameList);
            if (tank is not { } tankId) continue;
            // An entity with no set, or an empty one, accepts any tank.
            if (tanks.TryGetValue(entity, out var availability) && availability.Count > 0 && !availability.Contains(tankId)) continue;
            if (!found.TryGetValue(entity, out var history)) found[entity] = history = [];
            // A keyframe within a second of the last entry is dropped whatever its tank. A
            // creation packet is dropped only when it repeats the last tank.
            if (history.Count > 0 && (keyframe
                    ? packet.Time - history[^1].Time <= 1f
                    : history[^1].TankId == tankId))
                continue;
            history.Add(new TankSpawn(packet.Time, tankId));
        }
        return found.ToDictionary(s => s.Key, s => (IReadOnlyList<TankSpawn>)s.Value);
    }

    private const uint EntityCreatePacket = 5;

    private const int MinCreateLength = 60, HealthSearchStart = 46, HealthSearchEnd = 80, MaxSearchStart = 80;
    private const byte MinHealthTag = 9, HealthBefore = 13, HealthTag = 14, AfterMax = 33;
    private const int MinMaxHealth = 50;

    private const int MinNameLength = 2, MaxNameLength = 24;

    /// <summary>The tank after the first of <paramref name="names"/> found in the payload behind
    /// its own length byte, or null.</summary>
    private static int? tankIn(ReadOnlySpan<byte> payload, IReadOnlyList<byte[]> names)
    {
        foreach (var name in names)
        {
            var at = payload.IndexOf(name);
            // at < 1 rules out both a missing name and a name at offset 0, which has no length
            // byte before it. Only the first occurrence of each name is tried.
            if (at < 1 || payload[at - 1] != name.Length) continue;
            if (TankAfterName(payload, at + name.Length) is { } tank) return tank;
        }
        return null;
    }

    /// <summary>The tank right after a player's name in a packet, or null.</summary>
    public static int? TankAfterName(ReadOnlySpan<byte> payload, int afterName)
    {
        // [size:1][tag:1][index:1..2]; only low nibbles 1 and 3 are read
        if (afterName + 3 > payload.Length) return null;
        var size = payload[afterName];
        var tag = payload[(afterName + 1)..];
        if (size < 2 || size > tag.Length) return null;
        var first = tag[0];
        var index = (first & 15) switch
        {
            1 => tag[1],
            3 when size >= 3 && tag.Length >= 3 => BinaryPrimitives.ReadUInt16LittleEndian(tag[1..]),
            _ => -1
        };
        // The tag's high nibble joins the index. Tag 0x21 with index 5 gives 5 * 256 + 32 + 1 =
        // 1313.
        return index < 0 ? null : index * 256 + (first & 240) + 1;
    }

    /// <summary>The health of every hull in <paramref name="entities"/> over the battle, one entry
    /// per report, keeping the last cap a packet states.</summary>
    public static Dictionary<int, (int? Max, List<(float Time, int Health)> Series)> ReadHealth(ReplayStream stream, IReadOnlySet<int> entities)
    {
        var result = new Dictionary<int, (int? Max, List<(float Time, int Health)> Series)>();
        foreach (var packet in stream.Packets())
        {
            if (packet.Type is not EntityCreatePacket || packet.Payload.Length < MinCreateLength) continue;
            var payload = packet.Payload.Span;
            var entity = BinaryPrimitives.ReadInt32LittleEndian(payload);
            if (!entities.Contains(entity)) continue;
            var health = currentHealth(payload);
            if (health is not { } current) continue;
            if (!result.TryGetValue(entity, out var stats)) stats = (null, []);
            stats.Series.Add((packet.Time, current));
            // The tuple is a copy, so the cap must be written back; the series list is shared and
            // already holds the new reading. A packet that states no cap keeps the previous one.
            result[entity] = (maxHealth(payload) ?? stats.Max, stats.Series);
        }
        return result;
    }

    /// <summary>The health series of every hull with a known cap, read from the field tag that
    /// yields the most readings within the caps; one reading per moment.</summary>
    public static Dictionary<int, List<(float Time, int Health)>> ReadSeenHealth(
        IEnumerable<ReplayPacket> packets, IReadOnlyDictionary<int, int> maxHealth)
    {
        var seen = new List<(int Entity, float Time, byte Tag, int Health)>();
        foreach (var packet in packets)
        {
            if (packet.Type != EntityCreatePacket || packet.Payload.Length < MinCreateLength) continue;
            var payload = packet.Payload.Span;
            var entity = BinaryPrimitives.ReadInt32LittleEndian(payload);
            if (!maxHealth.ContainsKey(entity)) continue;
            for (var i = HealthSearchStart; i + 6 <= Math.Min(payload.Length, HealthSearchEnd); i++)
            {
                var tag = payload[i + 3];
                // The byte three before the tag must be one less than it, as with 13 before 14 in
                // currentHealth.
                if (tag is < MinHealthTag or > HealthTag || payload[i] != tag - 1) continue;
                var health = BinaryPrimitives.ReadInt16LittleEndian(payload[(i + 4)..]);
                seen.Add((entity, packet.Time, tag, health));
            }
        }
        // One tag is chosen for all hulls: the one with the most readings above zero and within
        // that entity's cap. On a tie, the tag seen first wins.
        var match = seen.Where(sighting => sighting.Health > 0 && sighting.Health <= maxHealth[sighting.Entity])
            .GroupBy(sighting => sighting.Tag)
            .MaxBy(g => g.Count());
        var result = new Dictionary<int, List<(float Time, int Health)>>();
        // MaxBy over no groups yields null rather than throwing.
        if (match == null) return result;
        foreach (var (entity, time, _, health) in match)
        {
            if (!result.TryGetValue(entity, out var series)) result[entity] = series = [];
            // Only a reading at the same time as the previous kept one is dropped.
            if (series.Count > 0 && series[^1].Time == time) continue;
            series.Add((time, health));
        }
        return result;
    }

    private static int? currentHealth(ReadOnlySpan<byte> payload)
    {
        for (var i = HealthSearchStart; i + 6 <= Math.Min(payload.Length, HealthSearchEnd); i++)
            if (payload[i] == HealthBefore && payload[i + 3] == HealthTag)
                return BinaryPrimitives.ReadUInt16LittleEndian(payload[(i + 4)..]);
        return null;
    }

    private static int? maxHealth(ReadOnlySpan<byte> payload)
    {
        // Starting at 80 keeps i - 10 inside the payload. The match is a 16-bit cap above 50, four
        // zero bytes, one unchecked byte, three zero bytes, then 33 and a byte of at most 8. The
        // first match wins.
        for (var i = MaxSearchStart; i + 2 <= payload.Length; i++)
            if (payload[i] == AfterMax && payload[i + 1] <= 8 && payload[i - 1] == 0 && payload[i - 2] == 0 && payload[i - 3] == 0
                && BinaryPrimitives.ReadUInt32LittleEndian(payload[(i - 8)..]) == 0
                && BinaryPrimitives.ReadUInt16LittleEndian(payload[(i - 10)..]) is { } max && max > MinMaxHealth)
                return max;
        return null;
    }

    /// <summary>The players named in creation packets of entities not in <paramref name="listed"/>:
    /// a length byte, the name, and a tank right after it.</summary>
    public static Dictionary<int, (string Name, int Tank)> ReadUnlisted(ReplayStream stream, IReadOnlySet<int> listed)
    {
        var unlisted = new Dictionary<int, (string, int)>();
        foreach (var packet in stream.Packets())
        {
            if (packet.Type != EntityCreatePacket || packet.Payload.Length < 20) continue;
            var payload = packet.Payload.Span;
            var entity = BinaryPrimitives.ReadInt32LittleEndian(payload);
            // Each entity is named once, from the first creation packet that yields a name.
            if (listed.Contains(entity) || unlisted.ContainsKey(entity)) continue;
            // Offsets 0..3 hold the entity id. The first length byte followed by a valid name and
            // a tank wins.
            for (var i = 4; i + 1 < payload.Length; i++)
            {
                var size = payload[i];
                if (size is < MinNameLength or > MaxNameLength || i + 1 + size > payload.Length) continue;
                if (!isName(payload.Slice(i + 1, size))) continue;
                if (TankAfterName(payload, i + 1 + size) is not { } tank) continue;
                unlisted[entity] = (Encoding.ASCII.GetString(payload.Slice(i + 1, size)), tank);
                break;
            }
        }
        return unlisted;
    }

    private static bool isName(ReadOnlySpan<byte> text) =>
        !text.ToArray().Any(c => !char.IsAsciiLetterOrDigit((char)c) && c != '_');
}
