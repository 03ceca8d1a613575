/*
 * Turns property packets into per-id gun mechanic timelines. Read hands each payload of the
 * matching type to scan, which copies out every candidate value and files it under its byte
 * length. Each later pass takes one length bucket, keeps the records a validator accepts, groups
 * them by id and emits a ShotChargeSource once a group is large enough. The paired pillbox pass
 * marks the two-byte ids it consumes, so it must run before the pass that reports the remaining
 * two-byte groups alone.
 */
using System.Buffers.Binary;
using System.Globalization;

namespace WoTFileReader.Replay;

/// <summary>
/// Reads gun mode states from the vehicle property stream (packet 55). Its frames carry no length, so keys are
/// scanned on every byte and each value of a known length is checked against the state layout it may hold.
/// </summary>
public static class GunModeReader
{
    private const uint PropertyPacket = 55u;
    private const int KeyLength = 3;
    private const int PillboxLength = 9;
    private const int PillboxPublicLength = 2;
    private const int BustleLength = 11;
    private const int BustleReloadLength = 13;
    private const int SurgeLength = 12;
    private const int StanceLength = 41;
    private const int ConcentrationLength = 10;
    private const int SwitcherLength = 5;
    private const int SupportLength = 11;
    /// <summary>
    /// Reload cutoff in seconds: a state-3 record whose duration exceeds it sets the rocket
    /// launcher flag and qualifies a support weapon group.
    /// </summary>
    private const float LongReload = 25f;

    public static IReadOnlyList<ShotChargeSource> Read(IEnumerable<ReplayPacket> packets)
    {
        // Maps each value length to every record of that length, across all packets in arrival
        // order.
        var found = new Dictionary<int, List<Raw>>();
        foreach (var packet in packets)
            if (packet.Type == PropertyPacket) scan(packet.Time, packet.Payload.Span, found);

        var result = new List<ShotChargeSource>();
        // A two-byte record counts only if both bytes are 0, 2 or 4; a lookup yields an empty
        // sequence for unknown ids, so the lookups below need no key checks.
        var publics = found.GetValueOrDefault(PillboxPublicLength, new List<Raw>()).Where(r =>
            isPillboxState(r.Data[0]) && isPillboxState(r.Data[1])).ToLookup(r => r.Id);
        var usedPublics = new HashSet<int>();
        foreach (var group in found.GetValueOrDefault(PillboxLength, new List<Raw>()).Where(r =>
            pillboxStatus(r.Data) is not null).GroupBy(r => r.Id))
        {
            // The paired two-byte record sits one to three ids below the status id; the candidate
            // with the most non-zero records wins, and on a tie MaxBy keeps the first, id minus 1.
            // For key 0x0105 the candidates are 0x0104, 0x0103 and 0x0102.
            int headerId = Enumerable.Range(1, 3).Select(d => group.Key - d)
                .MaxBy(id => publics[id].Count(r => r.Data[0] != 0 || r.Data[1] != 0));
            var siege = publics[headerId].Select(r => (r.Time, r.Data[0], r.Data[1])).ToList();
            // Needs at least one non-zero siege record and at least two status records, otherwise
            // the group is dropped and its header id stays free for the unpaired pass.
            if (siege.Count < 1 || !siege.Any(s => s.Item2 != 0 || s.Item3 != 0) || group.Count() < 2) continue;
            usedPublics.Add(headerId);
            var statuses = group.Select(r => (r.Time, pillboxStatus(r.Data)!.Value)).ToList();
            result.Add(new ShotChargeSource(ShotChargeKind.PillboxSiege, group.Key.ToString("X4"),
                new PillboxTimeline(siege, statuses), siege.Count + statuses.Count, false));
        }

        // Two-byte groups not paired above are reported with no status list and the last argument
        // true.
        foreach (var group in publics.Where(g => !usedPublics.Contains(g.Key)))
        {
            var siege = group.Select(r => (r.Time, r.Data[0], r.Data[1])).ToList();
            // Needs two records and one whose two bytes differ.
            if (siege.Count < 2 || !siege.Any(s => s.Item2 != s.Item3)) continue;
            if (!siege.Any(s => s.Item2 != 0 || s.Item3 != 0)) continue;
            result.Add(new ShotChargeSource(ShotChargeKind.PillboxSiege, group.Key.ToString("X4"), new PillboxTimeline(siege, []),
                siege.Count, true));
        }

        // Ids of valid 13-byte reload records; an 11-byte record is kept only if one of these lies
        // 1 to 8 ids above its own.
        var policyIds = found.GetValueOrDefault(BustleReloadLength, new List<Raw>()).Where(r =>
            isBustleReload(r.Data)).Select(r => r.Id).ToHashSet();
        foreach (var group in found.GetValueOrDefault(BustleLength, new List<Raw>())
            .Where(r => bustle(r.Data) is not null && Enumerable.Range(1, 8).Any(d => policyIds.Contains(r.Id + d)))
            .GroupBy(r => r.Id))
        {
            var events = group.Select(r => (r.Time, bustle(r.Data)!.Value)).ToList();
            if (events.Count >= 2)
                result.Add(new ShotChargeSource(ShotChargeKind.BustleFeed, group.Key.ToString("X4"), new BustleTimeline(events),
                    events.Count, false));
        }

        foreach (var group in found.GetValueOrDefault(SurgeLength, new List<Raw>()).Where(r => surge(r.Data) is not null).GroupBy(r => r.Id))
        {
            var marks = group.Select(r => (r.Time, surge(r.Data)!.Value)).ToList();
            // Needs three or more valid records, at least one of them charging.
            if (marks.Count >= 3 && marks.Any(r => r.Item2.Charging))
                result.Add(new ShotChargeSource(ShotChargeKind.AutoreloaderSurge, group.Key.ToString("X4"), new SurgeTimeline(marks),
                    marks.Count, false));
        }

        foreach (var group in found.GetValueOrDefault(StanceLength, new List<Raw>()).Where(r => stance(r.Data) is not null).GroupBy(r => r.Id))
        {
            var instants = group.Select(r => (r.Time, stance(r.Data)!.Value)).ToList();
            if (instants.Count >= 2)
                result.Add(new ShotChargeSource(ShotChargeKind.StanceDance, group.Key.ToString("X4"), new StanceTimeline(instants),
                    instants.Count, false));
        }

        foreach (var group in found.GetValueOrDefault(ConcentrationLength, new List<Raw>())
            .Where(r => concentration(r.Data) is not null).GroupBy(r => r.Id))
        {
            var instants = group.Select(r => (r.Time, concentration(r.Data)!.Value)).ToList();
            // A group with no positive duration is skipped entirely.
            if (instants.Count < 2 || !instants.Any(r => r.Item2.Duration > 0f)) continue;
            bool isRocketLauncher = instants.Any(r => r.Item2.State == 1 && r.Item2.Duration < 0f
                                                      || r.Item2.State == 3 && r.Item2.Duration > LongReload);
            // A rocket launcher group that also contains state 4 is added as neither kind.
            if (isRocketLauncher && !instants.Any(r => r.Item2.State == 4))
                result.Add(new ShotChargeSource(ShotChargeKind.RocketLauncher, group.Key.ToString("X4"),
                    new SecondaryWeaponTimeline(instants.Select(r => (r.Time, r.Item2.State, r.Item2.Duration, r.Item2.End)).ToList(), true),
                    instants.Count, false));
            else if (!isRocketLauncher)
                result.Add(new ShotChargeSource(ShotChargeKind.ConcentrationMode, group.Key.ToString("X4"),
                    new ConcentrationTimeline(instants), instants.Count, false));
        }

        // The 11-byte value is a 10-byte concentration layout plus a final byte that must be 3 or
        // less; a layout that fails to parse gives a null State, and the lifted comparison then
        // rejects the record.
        foreach (var group in found.GetValueOrDefault(SupportLength, new List<Raw>())
            .Where(r => r.Data[ConcentrationLength] <= 3 && concentration(r.Data[..ConcentrationLength])?.State <= 3).GroupBy(r => r.Id))
        {
            var instants = group.Select(r => (Status: concentration(r.Data[..ConcentrationLength])!.Value, Raw: r))
                .Select(r => (r.Raw.Time, r.Status.State, r.Status.Duration, r.Status.End)).ToList();
            if (instants.Count >= 2 && instants.Any(r => r.State == 3 && r.Duration > LongReload))
                result.Add(new ShotChargeSource(ShotChargeKind.SupportWeapon, group.Key.ToString("X4"),
                    new SecondaryWeaponTimeline(instants, false), instants.Count, false));
        }

        foreach (var group in found.GetValueOrDefault(SwitcherLength, new List<Raw>())
            .Where(r => switcherShot(r.Data) is not null).GroupBy(r => r.Id))
        {
            // Alive is true only when the first byte is exactly 1; the reload float comes from
            // offset 1.
            var shots = group.Select(r => (r.Time, Alive: r.Data[0] == 1, Reload: switcherShot(r.Data)!.Value)).ToList();
            if (shots.Any(r => r.Alive && r.Reload > 0f))
                result.Add(new ShotChargeSource(ShotChargeKind.ShellParamsSwitcher, group.Key.ToString("X4"),
                    new SwitcherTimeline(shots), shots.Count, false));
        }

        return result;
    }

    private readonly record struct Raw(int Id, float Time, byte[] Data);

    private static void scan(float time, ReadOnlySpan<byte> data, Dictionary<int, List<Raw>> found)
    {
        // Every offset from 4 is tried as a key start, so overlapping matches are collected and
        // left for the validators to reject; the loop bound keeps the length byte and one value
        // byte inside the payload.
        for (int i = 4; i + KeyLength + 1 < data.Length; i++)
        {
            int length = data[i + KeyLength];
            // The byte before the length must be zero and the length one of the known layouts.
            bool known = data[i + KeyLength - 1] is 0 && length is PillboxPublicLength or PillboxLength
                             or BustleLength or BustleReloadLength or SurgeLength or StanceLength
                             or ConcentrationLength or SwitcherLength or SupportLength;
            // A declared length running past the payload end is skipped, not truncated.
            if (!known || i + KeyLength + 1 + length > data.Length) continue;
            // The first two key bytes form a big-endian id, so bytes 0x01 0x05 give 0x0105, which
            // Read prints as "0105".
            int id = data[i] << 8 | data[i + 1];
            if (!found.TryGetValue(length, out var ids)) found[length] = ids = [];
            // The value is copied so records outlive the packet payload span.
            ids.Add(new Raw(id, time, data.Slice(i + KeyLength + 1, length).ToArray()));
        }
    }

    /// <summary>
    /// Reads four bytes at the given offset as a little-endian float.
    /// </summary>
    private static float f(byte[] d, int at) => BinaryPrimitives.ReadSingleLittleEndian(d.AsSpan(at));

    private static bool isPillboxState(byte b) => b is 0 or 2 or 4;

    private static (float End, float Duration)? pillboxStatus(byte[] d)
    {
        float end = f(d, 1), duration = f(d, 5);
        // Idle means end -1 with duration 0; active means end in (0, 30] and a finite duration
        // above 1. A NaN in either field fails every comparison, so the record is rejected.
        bool idle = end == -1 && duration == 0, active = end > 0 && end <= 30 && duration > 1 && float.IsFinite(duration);
        return d[0] is 1 && (idle || active) ? (end, duration) : null;
    }

    private static ConcentrationStatus? concentration(byte[] d)
    {
        float end = f(d, 2), duration = f(d, 6);
        // Same scheme as pillbox, but idle needs both floats at -1 and the end limit is 120; the
        // state byte at offset 1 must be 0 to 4.
        bool idle = end == -1 && duration == -1, fired = end > 0 && end <= 120 && duration > 1 && float.IsFinite(duration);
        return d[0] == 1 && d[1] <= 4 && (idle || fired) ? new ConcentrationStatus(d[1], end, duration) : null;
    }

    private static float? switcherShot(byte[] d)
    {
        float time = f(d, 1);
        // Accepts exactly 0 or a finite value above 1, so 0.5 and NaN are both rejected.
        return time == 0 || time > 1 && float.IsFinite(time) ? time : null;
    }

    /// <summary>
    /// For example start 10, end 40, max 60 passes; start 10, end 80 fails because the span is 70.
    /// </summary>
    private static bool isInterval(float start, float end, float max) =>
        start > 1 && float.IsFinite(end) && end > start && end - start <= max;

    /// <summary>
    /// Negative input is clamped to zero and the value rounded to one decimal in the current
    /// culture, so -3 gives 0.0 and 12.34 gives 12.3.
    /// </summary>
    internal static string Seconds(float seconds) =>
        Math.Max(0, seconds).ToString("0.0", CultureInfo.CurrentCulture);

    private static BustleStatus? bustle(byte[] d)
    {
        float end = f(d, 2), delay = f(d, 6);
        bool idle = end == -1 && delay == -1, charging = end > 0 && end <= 30 && delay > 1 && float.IsFinite(delay);
        // The state byte must be 0 to 3 and the last byte 0 or 1; idle needs both floats at -1,
        // charging needs end in (0, 30] and a finite delay above 1.
        return d[0] == 1 && d[1] <= 3 && d[10] <= 1 && (idle || charging) ? new BustleStatus(d[1], end, delay) : null;
    }

    private static bool isBustleReload(byte[] d)
    {
        float normal = f(d, 1), last = f(d, 5);
        // The first reload may exceed the last by up to 0.5, so normal 2.0 with last 1.8 passes
        // because 2.0 is within 2.3.
        bool normalValid = normal == -1 || normal >= 0 && normal <= last + 0.5f;
        // The float at offset 9 must also be finite and above 1.
        return d[0] == 1 && normalValid && last > 0.5f && last <= 60 && f(d, 9) > 1 && float.IsFinite(f(d, 9));
    }

    private static SurgeState? surge(byte[] d)
    {
        float cooldown = f(d, 4), overcharge = f(d, 8);
        // Both leading bytes must be 8 or less, and the two floats either both 0 or an interval of
        // at most 200.
        return d[0] <= 8 && d[1] <= 8 && (cooldown is 0 && overcharge is 0 || isInterval(cooldown, overcharge, 200))
            ? new SurgeState(d[0], d[1], cooldown, overcharge) : null;
    }

    private static StanceState? stance(byte[] d)
    {
        float health = f(d, 1), cooldown = f(d, 5);
        if (!(health >= 0 && health <= 100.5f && cooldown >= 0 && cooldown <= 100.5f)) return null;
        var values = new float[8];
        // Reads four float pairs at offsets 9/13, 17/21, 25/29 and 33/37; the last read ends at
        // byte 40, the final byte of the 41-byte value.
        for (int i = 0; i < 8; i += 2)
        {
            float hard = f(d, 9 + 4 * i), easy = f(d, 13 + 4 * i);
            // A pair is either both -1 or a valid interval of at most 60; one -1 paired with a
            // real value rejects the record.
            if (hard is not -1 || easy is not -1)
            {
                if (!isInterval(hard, easy, 60)) return null;
            }
            values[i] = hard; values[i + 1] = easy;
        }
        return new StanceState(d[0], health, cooldown, values[0], values[4], values[5], values[6], values[7]);
    }
}
