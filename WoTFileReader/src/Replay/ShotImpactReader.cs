/*
 * Picks out, from replay method packets, those describing shot impact points on known vehicles and
 * turns them into ShotImpact values. Read filters packets by type, target and declared block
 * length, hands each block to parse, and pools the parsed impacts by sequence number and detected
 * layout. parse tries a 16-byte point record first and an 8-byte one second, keeping the first
 * layout whose tail length and field ranges all fit. Read returns the largest pool only when it
 * covers at least 90% of the candidate packets for its sequence and targets.
 */
using System.Buffers.Binary;
using System.Numerics;
using WoTFileReader.Armor;

namespace WoTFileReader.Replay;

public static class ShotImpactReader {
    const int MaxPoints = 16;
    const int MaxTail = 16;
    /// <summary>
    /// Exact tail length the 16-byte layout needs, and also the shortest block parse accepts.
    /// </summary>
    const int NewTail = 13;
    const int MaxEffect = 6;
    const int MaxComponent = 40;
    const double MinValidShare = 0.9;
    const int MaxDamage = 30_000;

    static readonly ShellKind?[] ShellKinds = [
        ShellKind.HEAT, ShellKind.HE, ShellKind.AP, ShellKind.HE, ShellKind.APCR,
    ];

    public static IReadOnlyList<ShotImpact> Read(
        IEnumerable<ReplayPacket> packets, ICollection<int> vehicles) {
        var groups = new Dictionary<(uint Sequence, int Size, int Tail), List<ShotImpact>>();
        // Counts every candidate packet per sequence and target, including ones parse rejects, so
        // Read can measure how much of the stream the winning group explains.
        var records = new Dictionary<(uint Sequence, int Target), int>();
        foreach (var packet in packets) {
            var data = packet.Payload.Span;
            if (packet.Type != ReplayEventReader.MethodPacket || data.Length < 12)
                continue;

            var target = BinaryPrimitives.ReadInt32LittleEndian(data);
            var effectLength = BinaryPrimitives.ReadInt32LittleEndian(data[8..]);
            if (!vehicles.Contains(target) || effectLength < 0
                || 12 + effectLength > data.Length) {
                continue;
            }

            var sequence = BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);
            records[(sequence, target)] = records.GetValueOrDefault((sequence, target)) + 1;
            // The hitter is read from the block.
            if (parse(data.Slice(12, effectLength), packet.Time, target, vehicles) is not (
                var impact, var size, var tail)) {
                continue;
            }

            // Size and tail are part of the key, so blocks parsed under different layouts are
            // never pooled together.
            var key = (sequence, size, tail);
            if (!groups.TryGetValue(key, out var list))
                groups[key] = list = [];

            list.Add(impact);
        }

        if (groups.Count == 0)
            return [];

        var best = groups.MaxBy(group => group.Value.Count);
        var targets = best.Value.Select(impact => impact.Target).ToHashSet();
        var counted = records.Where(c =>
            c.Key.Sequence == best.Key.Sequence && targets.Contains(c.Key.Target)).Sum(c => c.Value);
        // Example: 20 candidate packets for the best sequence and its targets need at least 18
        // impacts in the group; with 17 the result is empty.
        return best.Value.Count >= counted * MinValidShare ? best.Value : [];
    }

    static (ShotImpact, int Size, int Tail)? parse(
        ReadOnlySpan<byte> data, float time, int target, ICollection<int> vehicles) {
        if (data.Length < NewTail)
            return null;

        var hitter = BinaryPrimitives.ReadInt32LittleEndian(data);
        var count = data[4];
        // A hitter of 0 is let through; any other hitter must be a known vehicle other than the
        // target.
        if (count == 0 || count > MaxPoints || hitter == target
            || hitter != 0 && !vehicles.Contains(hitter)) {
            return null;
        }

        foreach (var size in new[] { 16, 8 }) {
            // Tail is what is left after the 4-byte hitter, the count byte and the points; e.g. 2
            // points in a 50-byte block give 50 - 5 - 32 = 13 for size 16.
            var tail = data.Length - 5 - size * count;
            if (tail < 0 || tail > MaxTail || size == 16 && tail != NewTail)
                continue;

            var impacts = new ImpactPoint[count];
            ShellKind? shell = null;
            var caliber = 0f;
            var cleanTails = true;
            for (var i = 0; i < count && cleanTails; i++) {
                var record = data.Slice(5 + i * size, size);
                // In 16-byte records the packed 8 bytes sit at offset 4; in 8-byte records they
                // are the whole record.
                var raw = BinaryPrimitives.ReadUInt64LittleEndian(size == 16
                    ? record[4..]
                    : record);
                var effectCode = (int) (raw & 0xff);
                var componentKind = (int) (raw >> 8 & 0xff);
                cleanTails = effectCode <= MaxEffect && componentKind <= MaxComponent;
                // Each coordinate byte is divided by 255, so both vectors have components from 0
                // to 1.
                impacts[i] = new ImpactPoint(
                    (byte) componentKind, (HitEffect) effectCode,
                    new Vector3(
                        (int) (raw >> 16 & 0xff), (int) (raw >> 24 & 0xff),
                        (int) (raw >> 32 & 0xff)) / 255,
                    new Vector3(
                        (int) (raw >> 40 & 0xff), (int) (raw >> 48 & 0xff),
                        (int) (raw >> 56 & 0xff)) / 255);
                if (size != 16 || i != 0)
                    continue;

                // The 16-byte form keeps the projectile with the first call.
                var head = BinaryPrimitives.ReadUInt32LittleEndian(record[12..]);
                var shellCode = (int) (head >> 4) & 0xf;
                // Codes past the end of the table give no shell kind; the caliber field is in
                // tenths, so 1050 becomes 105.
                shell = shellCode < ShellKinds.Length ? ShellKinds[shellCode] : null;
                caliber = (head >> 8 & 0xffff) / 10f;
            }
            if (!cleanTails)
                continue;

            int? hitPoints = null;
            if (size == 16) {
                // rest is the 13-byte tail, with hit points at its bytes 2 to 5 and armor damage
                // as a float at bytes 8 to 11; a NaN float fails the range pattern and rejects the
                // layout.
                var rest = data[(5 + size * count)..];
                hitPoints = BinaryPrimitives.ReadInt32LittleEndian(rest[2..]);
                var armorDamage = BinaryPrimitives.ReadSingleLittleEndian(rest[8..]);
                if (hitPoints is < 0 or > MaxDamage || armorDamage is not (>= 0 and < 5_000f))
                    continue;
            }

            return (new ShotImpact(
                time, target, hitter, impacts, hitPoints, shell, caliber), size, tail);
        }
        return null;
    }
}
