/*
 * Groups the replay's method packets by method id and argument length, then uses statistics to
 * pick which group holds damage calls and which holds shot calls. No fixed id is assumed. Read
 * buckets each qualifying packet once, then tries the current damage layout, then the older
 * seven-byte layout, then the current layout again with vehicleIds as the named set. It then adds
 * shots from the largest passing shot group and returns every event sorted by time. Spotting works
 * separately, turning gaps in position tracks into Spotted and Lost events while using Destroyed
 * events to suppress losses at deaths.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace WoTFileReader.Replay;

public static class ReplayEventReader
{
    // Method packet payload: [i32 entity][u32 id][i32 length][length bytes of data].
    public const uint MethodPacket = 8;

    /// <summary>
    /// Bound on both int16 values in the current damage layout; values outside it make a call
    /// implausible.
    /// </summary>
    private const int MaxHealthValue = 30000;
    /// <summary>
    /// Fraction of a group's calls that must pass the plausibility check for that group to be used,
    /// in both damage layouts.
    /// </summary>
    private const double MinHealthShare = 0.8;
    /// <summary>
    /// A shot group passes if more than this fraction of its shot ids appear in one 16-byte bucket;
    /// 12 of 100 ids is 0.12 and passes.
    /// </summary>
    private const double MinLinkedShots = 0.1;

    // A relative caliber in the shoot call moves the start of the rest.
    private const int FormatWithCaliber = 12 + 38;
    /// <summary>
    /// The caliber float is read here only when a call holds at least FormatWithCaliber (50) bytes.
    /// </summary>
    private const int CaliberAt = 12;
    /// <summary>
    /// Caliber values outside the open range (5, 500) become 0.
    /// </summary>
    private const float MinCaliber = 5;
    private const float MaxCaliber = 500;

    /// <summary>
    /// vehicleIds limits which entities count. headerVehicles, when given, is the set a damage
    /// group must hit at least once. maxHealth seeds starting health for the older layout only.
    /// </summary>
    public static List<ReplayEvent> Read(ReplayStream stream, ICollection<int> vehicleIds,
        IReadOnlyDictionary<int, int>? maxHealth = null, ICollection<int>? headerVehicles = null)
    {
        var calls = new Dictionary<(uint method, int length), List<Call>>();
        foreach (var packet in stream.Packets())
        {
            // Shorter payloads can't hold the entity, method id and length header.
            if (packet.Type != MethodPacket || packet.Payload.Length < 12) continue;
            var data = packet.Payload.Span;
            var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(data[8..]);
            // Argument lengths must lie in 7..64 and fit in the payload; a 40-byte payload allows
            // at most 28.
            if (length < 7 || length > 64 || 12 + length > data.Length) continue;
            // Lengths 13–15 and 17–19 match no layout read below, which uses 7, 9–12, 16 and 20 or
            // more.
            if (length > 12 && length < 16) continue;
            if (length > 16 && length < 20) continue;
            // Calls with one method id but different lengths land in separate buckets, so each
            // bucket has one fixed layout.
            var key = (BinaryPrimitives.ReadUInt32LittleEndian(data[4..]), length);
            if (!calls.TryGetValue(key, out var bucket)) calls[key] = bucket = [];
            // ToArray copies the argument bytes after the 12-byte header, so each Call owns its
            // data.
            bucket.Add(new Call(BinaryPrimitives.ReadInt32LittleEndian(data), packet.Time, data.Slice(12, length).ToArray()));
        }

        var result = new List<ReplayEvent>();
        // A reader adds events only after choosing a group, so a false return leaves result empty
        // for the next attempt. When headerVehicles is null, the third call repeats the first.
        if (!readDamage(calls, vehicleIds, headerVehicles ?? vehicleIds, result)
            && !readOldDamage(calls, headerVehicles ?? vehicleIds, maxHealth ?? new Dictionary<int, int>(), result))
            readDamage(calls, vehicleIds, vehicleIds, result);
        // Shots are read whether or not any damage group was found.
        readShots(calls, vehicleIds, result);
        // Events from the readers are appended bucket by bucket; this puts them in time order.
        result.Sort((a, b) => a.Time.CompareTo(b.Time));
        return result;
    }

    /// <summary>
    /// Current layout: int16 at 0, int16 at 2, attacker int32 at 4 and a hit-index byte at 8, in
    /// buckets of 9 to 12 bytes.
    /// </summary>
    private static bool readDamage(Dictionary<(uint method, int length), List<Call>> calls, ICollection<int> vehicles,
        ICollection<int> named, List<ReplayEvent> events)
    {
        // A call counts as damage when the entity is ours, the second int16 is positive and the
        // first is lower; (120, 400) is a drop from 400 to 120.
        bool damaged(Call c) => vehicles.Contains(c.Entity)
            && BinaryPrimitives.ReadInt16LittleEndian(c.Data) < BinaryPrimitives.ReadInt16LittleEndian(c.Data.AsSpan(2))
            && BinaryPrimitives.ReadInt16LittleEndian(c.Data.AsSpan(2)) > 0;

        // A looser test than damaged: both values must be in range and not both non-positive, so
        // (0, 0) and (-5, 0) fail.
        bool plausible(Call c)
        {
            if (!vehicles.Contains(c.Entity)) return false;
            var damage = BinaryPrimitives.ReadInt16LittleEndian(c.Data);
            var health = BinaryPrimitives.ReadInt16LittleEndian(c.Data.AsSpan(2));
            return health is >= 0 and <= MaxHealthValue && damage is >= -MaxHealthValue and <= MaxHealthValue
                && (health > 0 || damage > 0);
        }

        bool byVehicle(Call v)
        {
            var by = BinaryPrimitives.ReadInt32LittleEndian(v.Data.AsSpan(4));
            return by == 0 || vehicles.Contains(by);
        }

        // A group qualifies only if more than a quarter of its calls name a known or zero attacker
        // and one damaging call hits a named vehicle. The quarter uses integer division, so 8
        // calls need 3. Larger groups are tried first.
        var candidates = calls.Where(c => c.Key.length >= 9 && c.Key.length <= 12 && c.Value.Count > 0)
            .Select(c => (calls: c.Value,
                scale: (double)c.Value.Count(damaged) / c.Value.Count,
                share: c.Value.Count(plausible) / (double)c.Value.Count,
                linked: c.Value.Count(byVehicle),
                any: c.Value.Any(v => named.Contains(v.Entity) && damaged(v))))
            .Where(c => c.linked > c.calls.Count / 4 && c.any)
            .OrderByDescending(c => c.calls.Count)
            .ToList();
        // A group where most calls are drops wins over any merely plausible group, even a larger
        // one.
        var data = candidates.Where(c => c.scale > 0.5).Select(c => c.calls).FirstOrDefault()
            ?? candidates.Where(c => c.share > MinHealthShare).Select(c => c.calls).FirstOrDefault();
        if (data is null) return false;

        foreach (var call in data.Where(c => vehicles.Contains(c.Entity) && damaged(c)))
        {
            var healthAfter = BinaryPrimitives.ReadInt16LittleEndian(call.Data);
            var healthBefore = BinaryPrimitives.ReadInt16LittleEndian(call.Data.AsSpan(2));
            var by = BinaryPrimitives.ReadInt32LittleEndian(call.Data.AsSpan(4));
            // Always true for these bucket lengths.
            var hitIndex = call.Data.Length > 8 ? call.Data[8] : 0;
            // Negative values are clamped, so dealt runs to zero; (-50, 300) gives 300 dealt, 0
            // remaining and a Destroyed event.
            var dealt = healthBefore - Math.Max(0, (int)healthAfter);
            events.Add(new ReplayEvent(call.Time, ReplayEventKind.Damage, by, call.Entity, dealt, null, hitIndex, Math.Max(0, (int)healthAfter)));
            // healthBefore is always positive here because of the damaged filter.
            if (healthAfter <= 0 && healthBefore > 0)
                events.Add(new ReplayEvent(call.Time, ReplayEventKind.Destroyed, by, call.Entity, 0, null, hitIndex));
        }
        return true;
    }

    /// <summary>
    /// Older layout in seven-byte buckets: int16 at 0, attacker int32 at 2 and hit-index byte at 6.
    /// Damage comes from successive values per entity.
    /// </summary>
    private static bool readOldDamage(Dictionary<(uint method, int length), List<Call>> calls, ICollection<int> vehicles,
        IReadOnlyDictionary<int, int> maxHealth, List<ReplayEvent> events)
    {
        bool plausible(Call c)
        {
            if (!vehicles.Contains(c.Entity)) return false;
            var damage = BinaryPrimitives.ReadInt16LittleEndian(c.Data);
            // The first int16 must lie in -5000..10000.
            if (damage is < -5000 or > 10000) return false;
            var by = BinaryPrimitives.ReadInt32LittleEndian(c.Data.AsSpan(2));
            return by == 0 || vehicles.Contains(by);
        }

        // The largest seven-byte group where more than 80% of calls pass is chosen; with 50 calls,
        // 41 must pass.
        var data = calls.Where(c => c.Key.length == 7 && c.Value.Count > 0)
            .Where(c => c.Value.Count(plausible) > c.Value.Count * MinHealthShare)
            .OrderByDescending(c => c.Value.Count)
            .Select(c => c.Value).FirstOrDefault();
        if (data is null) return false;
        // Working copy holding the last value seen per entity, seeded with maxHealth.
        var health = new Dictionary<int, int>(maxHealth);
        foreach (var call in data.Where(plausible))
        {
            var healthAfter = BinaryPrimitives.ReadInt16LittleEndian(call.Data);
            var by = BinaryPrimitives.ReadInt32LittleEndian(call.Data.AsSpan(2));
            var hitIndex = call.Data[6];
            var seen = health.TryGetValue(call.Entity, out var previous);
            health[call.Entity] = healthAfter;                  // remembered either way
            // Rises and repeats emit nothing but become the new baseline; 800, then 900, then 600
            // yields one event of 300.
            if (seen && healthAfter >= previous) continue;
            // With a seeded 1000, a call of 700 gives 300 dealt; an entity with no prior value
            // gets a Damage event with 0 dealt.
            var dealt = seen ? previous - Math.Max(0, (int)healthAfter) : 0;
            events.Add(new ReplayEvent(call.Time, ReplayEventKind.Damage, by, call.Entity, dealt,
                null, hitIndex, Math.Max(0, (int)healthAfter)));
            // Destroyed fires only when the value crosses from positive to zero or below, or on an
            // entity's first value at zero or below.
            if (healthAfter <= 0 && (!seen || previous > 0))
                events.Add(new ReplayEvent(call.Time, ReplayEventKind.Destroyed, by, call.Entity, 0, null, hitIndex));
        }
        return true;
    }

    // A shooter repeating the same velocity bytes three times or more is an echo, not
    // shots; of the rest, one call per shooter and shot id is kept.
    private static List<Call> gunShots(List<Call> calls)
    {
        // Calls too short for a velocity key are neither counted nor dropped as echoes.
        var counts = new Dictionary<(int shooter, string velocityKey), int>();
        foreach (var c in calls) if (velocityKey(c) is { } a)
            counts[(BinaryPrimitives.ReadInt32LittleEndian(c.Data), a)] = counts.GetValueOrDefault((BinaryPrimitives.ReadInt32LittleEndian(c.Data), a)) + 1;
        var seen = new HashSet<(int shooter, uint packet)>();
        // seen.Add runs in list order during ToList, so the first call per shooter and id
        // survives; echoes are removed before this step.
        return calls.Where(c => velocityKey(c) is not { } a || counts[(BinaryPrimitives.ReadInt32LittleEndian(c.Data), a)] < 3)
            .Where(c => seen.Add((BinaryPrimitives.ReadInt32LittleEndian(c.Data), BinaryPrimitives.ReadUInt32LittleEndian(c.Data.AsSpan(4))))).ToList();
    }

    // Calls in the caliber format start their flight six bytes later.
    private static int startAt(Call call) => call.Data.Length >= FormatWithCaliber ? 10 + 6 : 10;
    private static int velocityAt(Call call) => startAt(call) + 12;
    /// <summary>
    /// Origin floats must be finite and within ±5000, and the velocity magnitude strictly between
    /// 20 and 5000; a NaN speed fails both comparisons.
    /// </summary>
    private static bool looksLikeFlight(Call call)
    {
        float at(int offset) => BinaryPrimitives.ReadSingleLittleEndian(call.Data.AsSpan(offset));
        // Needs start + 24 bytes; a 30-byte call starts at 10, needs 34 and fails.
        if (call.Data.Length < velocityAt(call) + 12) return false;
        var start = startAt(call);
        var origin = new Vector3(at(start), at(start + 4), at(start + 8));
        var speed = new Vector3(at(start + 12), at(start + 16), at(start + 20)).Length();
        return float.IsFinite(origin.X) && float.IsFinite(origin.Y) && float.IsFinite(origin.Z)
            && Math.Abs(origin.X) < 5000 && Math.Abs(origin.Y) < 5000 && Math.Abs(origin.Z) < 5000
            && speed > 20 && speed < 5000;
    }

    // Of all shot call groups fired by our vehicles, the one with the most shots wins,
    // provided its shots are linked to impact calls or mostly look like flights.
    private static void readShots(Dictionary<(uint method, int length), List<Call>> calls, ICollection<int> vehicles, List<ReplayEvent> events)
    {
        // Each 16-byte bucket becomes a map from the uint at offset 0 to the first call with that
        // value.
        var targeted = calls.Where(c => c.Key.length == 16).ToDictionary(c => c.Key,
            c => c.Value.GroupBy(v => BinaryPrimitives.ReadUInt32LittleEndian(v.Data)).ToDictionary(g => g.Key, g => g.First()));
        List<Call>? bestShots = null;
        Dictionary<uint, Call>? targets = null;
        // Shot candidates hold the shooter at offset 0 and the shot id at offset 4.
        foreach (var ((method, length), shots) in calls.Where(c => c.Key.length >= 20))
        {
            var mine = shots.Where(c => vehicles.Contains(BinaryPrimitives.ReadInt32LittleEndian(c.Data))).ToList();
            var loaded = shots.Count(c => BinaryPrimitives.ReadInt32LittleEndian(c.Data) != 0);
            // At least 90% of calls with a nonzero shooter must come from our vehicles; 100 such
            // calls need 90 of ours.
            if (mine.Count < loaded * 0.9 || mine.Count == 0) continue;
            var shells = gunShots(mine);
            if (shells.Count == 0) continue;
            var ids = shells.Select(c => BinaryPrimitives.ReadUInt32LittleEndian(c.Data.AsSpan(4))).ToHashSet();
            // With no 16-byte buckets, the default tuple has share 0 and a null map.
            var guess = targeted.Values.Select(i => (i, share: (double)ids.Count(i.ContainsKey) / ids.Count))
                .OrderByDescending(i => i.share).FirstOrDefault();
            // On equal shell counts, the group met first is kept.
            if (guess.share > MinLinkedShots || shells.Count(looksLikeFlight) >= shells.Count * 0.9)
                if (bestShots is null || shells.Count > bestShots.Count)
                {
                    bestShots = shells;
                    // A zero share links no ids, so no impact map is kept.
                    targets = guess.share > 0 ? guess.i : null;
                }
        }
        if (bestShots is null) return;
        foreach (var shot in bestShots)
        {
            var shooter = BinaryPrimitives.ReadInt32LittleEndian(shot.Data);
            var id = BinaryPrimitives.ReadUInt32LittleEndian(shot.Data.AsSpan(4));
            Vector3? target = null;
            // The linked 16-byte call carries the impact point in its last twelve bytes.
            if (targets != null && targets.TryGetValue(id, out var hit) && hit.Data.Length >= 16)
            {
                var impact = new Vector3(BinaryPrimitives.ReadSingleLittleEndian(hit.Data.AsSpan(4)),
                    BinaryPrimitives.ReadSingleLittleEndian(hit.Data.AsSpan(8)),
                    BinaryPrimitives.ReadSingleLittleEndian(hit.Data.AsSpan(12)));
                // Only X and Z are range-checked; Y is taken as read.
                if (float.IsFinite(impact.X) && float.IsFinite(impact.Z) && Math.Abs(impact.X) < 5000 && Math.Abs(impact.Z) < 5000)
                    target = impact;
            }
            Vector3? origin = null, velocity = null;
            float gravity = 0, range = 0;
            if (looksLikeFlight(shot))
            {
                var start = startAt(shot);
                float at(int offset) => BinaryPrimitives.ReadSingleLittleEndian(shot.Data.AsSpan(offset));
                origin = new Vector3(at(start), at(start + 4), at(start + 8));
                velocity = new Vector3(at(start + 12), at(start + 16), at(start + 20));
                // Gravity and range stay 0 unless eight finite bytes follow the velocity.
                if (shot.Data.Length >= start + 32 && float.IsFinite(at(start + 24)) && float.IsFinite(at(start + 28)))
                    (gravity, range) = (at(start + 24), at(start + 28));
            }
            // A 40-byte call is shorter than the caliber format, so relative stays 0; a NaN at
            // offset 12 also becomes 0 through the negated range test.
            var relative = shot.Data.Length >= FormatWithCaliber ? BinaryPrimitives.ReadSingleLittleEndian(shot.Data.AsSpan(CaliberAt)) : 0;
            if (!(relative > MinCaliber && relative < MaxCaliber)) relative = 0;
            events.Add(new ReplayEvent(shot.Time, ReplayEventKind.Shot, shooter, 0, 0, target, 0, null,
                origin, velocity, gravity, range, relative));
        }
    }

    /// <summary>
    /// Entity is the payload's leading int32, Time is the packet time, and Data holds the argument
    /// bytes without the 12-byte header.
    /// </summary>
    private readonly record struct Call(int Entity, float Time, byte[] Data);

    // A track that starts or resumes after a gap is spotted; one that stops before the
    // battle's end is lost, unless the vehicle died or was dead at that moment.
    public static List<ReplayEvent> Spotting(IEnumerable<VehicleTrack> enemyTracks,
        IReadOnlyCollection<ReplayEvent> destroyed, float duration, float gap = 1.5f)
    {
        // Death times per target entity, passed on to compute each track's lives.
        var deaths = destroyed.Where(e => e.Kind == ReplayEventKind.Destroyed)
            .GroupBy(e => e.Target).ToDictionary(g => g.Key, g => g.Select(e => e.Time).ToList());
        var events = new List<ReplayEvent>();
        foreach (var track in enemyTracks)
        {
            var samples = track.Samples;
            // The returned lives supply the Died and Respawned times tested below.
            var lost = VehicleLives.Compute(samples, deaths.GetValueOrDefault(track.EntityId) ?? [], Array.Empty<TankSpawn>(), false);
            for (var i = 0; i < samples.Count; i++)
            {
                // With gap 1.5 and fine samples at 10, 11 and 14, the 3-second hole gives Spotted
                // at 10 and 14 and Lost at 11.
                if (i == 0 || samples[i].Time - samples[i - 1].Time > step(i - 1))
                    events.Add(new ReplayEvent(samples[i].Time, ReplayEventKind.Spotted, 0, track.EntityId, Point: samples[i].Position));
                // Checking the last index first keeps step from reading past the end. With
                // duration 300, samples at or after 298.5 never yield Lost.
                if ((i == samples.Count - 1 || samples[i + 1].Time - samples[i].Time > step(i)) && samples[i].Time < duration - gap)
                {
                    var time = samples[i].Time;
                    // Lost is dropped if a life ended no later than gap after this sample and the
                    // vehicle had not respawned by then.
                    if (!lost.Any(d => d.Died <= time + gap && time < d.Respawned))
                        events.Add(new ReplayEvent(samples[i].Time, ReplayEventKind.Lost, 0, track.EntityId, Point: samples[i].Position));
                }
            }
            // When either sample of a pair is coarse, the threshold becomes the larger of gap and
            // PositionSample.CoarseGap.
            float step(int i) => !samples[i].Coarse && !samples[i + 1].Coarse ? gap : Math.Max(gap, PositionSample.CoarseGap);
        }
        return events;
    }

    // Hex of the velocity bytes, or null when the call is too short to hold them.
    private static string? velocityKey(Call c) => c.Data.Length < velocityAt(c) + 12 ? null : Convert.ToHexString(c.Data, velocityAt(c), 12);
}
