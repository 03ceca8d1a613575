using System.Buffers.Binary;

namespace WoTFileReader.Replay;

/// <summary>A designation mark: the marked tank and the span it was active.</summary>
public readonly record struct DesignatorMark(int Target, float From, float To, int Creator = 0);

/// <summary>
/// Reads the kill-cam / SPG designation marks.
/// </summary>
/// <remarks>
/// Marks are read from property packets that name the recorder's tank, grouped by their three-byte key,
/// and each key is given the enemy nearest the recorder's aim at the times it was sent.
/// </remarks>
public static class DesignatorMarkReader
{
    private const uint PropertyPacket = 55;
    private const int KeyLength = 3;
    private const int FieldLength = 13;
    private const float PositionAge = 5;
    private const float MaxDistance = 25;

    public static IReadOnlyList<DesignatorMark> Read(
        IEnumerable<ReplayPacket> packets, ReplayMovement movement)
    {
        if (movement.Vehicles.FirstOrDefault(v => v.IsRecorder) is not { } me)
            return Array.Empty<DesignatorMark>();

        var view = movement.View;
        var found = new List<(string Key, float Sent, float From, float To, int Creator)>();
        foreach (var packet in packets)
        {
            if (packet.Type != PropertyPacket) continue;

            var data = packet.Payload.Span;
            // Each match is a 3-byte key, a length byte of 13, a flag byte of 1, then the target
            // id and two floats. That makes 13 bytes after the length byte.
            for (int i = 4; i + KeyLength + 1 + FieldLength <= data.Length; i++)
            {
                if (data[i + KeyLength] != FieldLength || data[i + KeyLength + 1] != 1) continue;

                int target = BinaryPrimitives.ReadInt32LittleEndian(data[(i + KeyLength + 2)..]);
                if (target != me.EntityId) continue;

                float from = BinaryPrimitives.ReadSingleLittleEndian(data[(i + KeyLength + 6)..]);
                float to = BinaryPrimitives.ReadSingleLittleEndian(data[(i + KeyLength + 10)..]);
                // A start at or below one second, or a span that is empty, not finite or longer
                // than 60 seconds, is taken as a false match.
                if (from > 1 && float.IsFinite(to) && to > from && to - from <= 60)
                    found.Add((Convert.ToHexString(data.Slice(i, KeyLength)), packet.Time, from, to, target));

                // Past this one, so its bytes are never re-read as marks.
                i += KeyLength + FieldLength;
            }
        }

        if (found.Count == 0) return Array.Empty<DesignatorMark>();

        // The offset is derived from how far each packet's time lies from its mark's start. It is
        // added to every span below.
        var offset = ShotChargeReader.Offset(found.Select(r => r.Sent - r.From));

        var targets = new Dictionary<string, int>();
        foreach (var group in found.GroupBy(r => r.Key))
        {
            // The tank named most often near the aim at the times the key was sent.
            var granted = group.Select(r => nearestEnemy(movement, me, view?.AimAt(r.Sent)?.Target, r.Sent))
                .Where(t => t != null).Select(t => t!.Value)
                .GroupBy(t => t).MaxBy(t => t.Count());
            // A key whose send times never find an enemy near the aim gets no target. Its marks
            // are dropped below.
            if (granted != null) targets[group.Key] = granted.Key;
        }

        // The list is sorted by start, which ActiveOn relies on to stop early.
        return found.Where(r => targets.ContainsKey(r.Key))
            .Select(r => new DesignatorMark(targets[r.Key], r.From + offset, r.To + offset, r.Creator))
            .OrderBy(m => m.From).ToList();
    }

    /// <summary>The enemy tank nearest the aim point, within range and with a recent position.</summary>
    private static int? nearestEnemy(ReplayMovement movement, ReplayVehicle me,
        System.Numerics.Vector3? aim, float time)
    {
        if (aim is not { } look) return null;

        int? best = null;
        // Starting at MaxDistance means only tanks strictly closer than 25 units qualify. On a tie
        // the earlier track is kept.
        float bestDistance = MaxDistance;
        foreach (var track in movement.Tracks)
        {
            if (track.Vehicle is not { } other || other.Team == me.Team
                || movement.IsDestroyedAt(track.EntityId, time)) continue;

            int index = Timelines.LastAtOrBefore(track.Samples, time, s => s.Time);
            // A tank with no sample in the last five seconds is skipped.
            if (index < 0 || track.Samples[index].Time < time - PositionAge) continue;

            float distance = System.Numerics.Vector3.Distance(track.Samples[index].Position, look);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = track.EntityId;
            }
        }

        return best;
    }

    /// <summary>The mark active on a tank at a time, if any.</summary>
    public static DesignatorMark? ActiveOn(IReadOnlyList<DesignatorMark> marks, int target, float time)
    {
        DesignatorMark? active = null;
        foreach (var mark in marks)
        {
            // Marks are sorted by start, so none after this can have begun. Among overlapping
            // marks, the last one to start wins.
            if (mark.From > time) break;
            if (mark.Target == target && mark.To > time) active = mark;
        }

        return active;
    }

    /// <summary>Seconds until the tank's mark on it ends, where it still has one.</summary>
    public static float? LeftAt(IReadOnlyList<DesignatorMark> marks, int target, float time)
        => ActiveOn(marks, target, time) is { } mark ? mark.To - time : null;
}
