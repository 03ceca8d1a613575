/*
 * Reads shot result packets, each listing the targets a shot touched with a flag word per target,
 * and exposes per-hit views of those flags. Read skips packets whose first field names a header
 * vehicle, parses the effect block as 9- or 8-byte records, and groups results by attacker,
 * sequence and record size. The group with the most hits wins, and is returned only when at least
 * 90% of its hits carry a direct-projectile or external-explosion flag.
 */
using System.Buffers.Binary;

namespace WoTFileReader.Replay;

/// <summary>What a shot did to one target.</summary>
public readonly record struct ShotHit(int Target, HitFlags Flags) {
    public int Target { get; init; } = Target;
    public HitFlags Flags { get; init; } = Flags;

    public bool TargetWasDead => (Flags & HitFlags.WasDeadBeforeAttack) != 0;
    public bool Direct => (Flags & HitFlags.DirectProjectile) != 0;

    /// <summary>Pierced, ricochet, not pierced, or no armor hit, checked in that
    /// order.</summary>
    public ShotOutcome Outcome => Flags switch {
        var f when (f & (HitFlags.ArmorPierced | HitFlags.ArmorPiercedByExplosion)) != 0
            => ShotOutcome.Pierced,
        var f when (f & HitFlags.Ricochet) != 0 => ShotOutcome.Ricochet,
        var f when (f & (HitFlags.ArmorNotPierced | HitFlags.ArmorNotPiercedWithDamage)) != 0
            => ShotOutcome.NotPierced,
        _ => ShotOutcome.NoArmorHit,
    };

    /// <summary>Any damage to the chassis, by the shot or by an explosion.</summary>
    public bool ChassisDamaged => (Flags & (
        HitFlags.ChassisDamaged | HitFlags.ChassisDamagedByExplosion)) != 0;

    /// <summary>Any damage to the gun, likewise.</summary>
    public bool GunDamaged => (Flags & (
        HitFlags.GunDamaged | HitFlags.GunDamagedByExplosion)) != 0;

    /// <summary>Damage to a device while neither the chassis nor the gun was
    /// damaged.</summary>
    public bool OtherModuleDamaged => (Flags & (
        HitFlags.DeviceDamaged | HitFlags.DeviceDamagedByExplosion)) != 0
        && !ChassisDamaged && !GunDamaged;

    public bool FireStarted => (Flags & HitFlags.FireStarted) != 0;
    public bool Killed => (Flags & HitFlags.VehicleKilled) != 0;
}

/// <summary>One result record: its time and the hits it lists.</summary>
public sealed record ShotResult(float Time, IReadOnlyList<ShotHit> Hits);

public static class ShotResultReader {
    // Flags at or above this are not taken as a hit.
    const uint MaxFlags = 1 << 27;
    const int MaxHits = 32;

    /// <summary>
    /// A hit counts toward the share check when either of these bits is set.
    /// </summary>
    const HitFlags Kind = HitFlags.DirectProjectile | HitFlags.ExternalExplosion;

    const double MinShareWithKind = 0.9;

    public static IReadOnlyList<ShotResult> Read(
        IEnumerable<ReplayPacket> packets, ICollection<int> vehicles,
        ICollection<int> headerVehicles) {
        var groups = new Dictionary<(int Attacker, uint Sequence, int Size), List<ShotResult>>();
        foreach (var packet in packets) {
            var data = packet.Payload.Span;
            if (packet.Type != ReplayEventReader.MethodPacket || data.Length < 13)
                continue;

            var attacker = BinaryPrimitives.ReadInt32LittleEndian(data);
            var length = BinaryPrimitives.ReadInt32LittleEndian(data[8..]);
            // A length under 9 cannot hold even one 8-byte record after its count byte, so such
            // packets are skipped.
            if (headerVehicles.Contains(attacker) || length < 9 || 12 + length > data.Length)
                continue;

            var effects = data.Slice(12, length);
            // The count byte is fixed and parse needs the block length to equal 1 + size × count
            // exactly, so at most one of the two sizes can match a block.
            foreach (var size in new[] { 9, 8 }) {
                if (parse(effects, size, vehicles) is not { } hits)
                    continue;

                var sequence = BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);
                var key = (attacker, sequence, size);
                if (!groups.TryGetValue(key, out var list))
                    groups[key] = list = [];

                list.Add(new(packet.Time, hits));
            }
        }

        // With no groups MaxBy yields null and the result is empty.
        var pick = groups.Values.MaxBy(c => c.Sum(r => r.Hits.Count));
        if (pick == null)
            return [];

        var all = pick.SelectMany(r => r.Hits);
        // Example: a group with 50 hits needs at least 45 carrying a Kind bit; with 44 the whole
        // result is dropped.
        return all.Count(h =>
            (h.Flags & Kind) != 0) >= all.Count() * MinShareWithKind ? pick : [];
    }

    static ShotHit[]? parse(ReadOnlySpan<byte> data, int size, ICollection<int> vehicles) {
        var count = data[0];
        // count must be 1 to 32 and fill the block exactly, with no spare bytes.
        if (count is < 1 or > MaxHits || data.Length != 1 + size * count)
            return null;

        var hits = new ShotHit[count];
        for (var i = 0; i < count; i++) {
            // Only the target and the flag word are read; in the 9-byte form the last byte of each
            // record is skipped.
            var record = data[(1 + i * size)..];
            var target = BinaryPrimitives.ReadInt32LittleEndian(record);
            var flags = BinaryPrimitives.ReadUInt32LittleEndian(record[4..]);
            // One bad record rejects the whole block, so a wrong size guess yields null rather
            // than partial hits.
            if (flags == 0 || flags >= MaxFlags || !vehicles.Contains(target))
                return null;

            hits[i] = new ShotHit(target, (HitFlags) flags);
        }
        return hits;
    }
}
