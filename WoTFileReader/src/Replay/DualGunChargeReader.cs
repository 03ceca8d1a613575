using System.Buffers.Binary;

namespace WoTFileReader.Replay;

/// <summary>One reading of the left-gun charge timer of a dual-gun tank, taken at <paramref name="Time"/>.
/// While <paramref name="Charging"/> holds, <paramref name="Left"/> is the charge time still to run;
/// otherwise it is 0. <paramref name="Total"/> is the timer's full value.</summary>
public readonly record struct DualGunChargeChange(float Time, bool Charging, float Left, float Total);

/// <summary>Reads the left-gun charge timer from the packet stream.</summary>
public static class DualGunChargeReader {
    /// <summary>
    /// Only packets of this type are scanned; all others are skipped whole.
    /// </summary>
    private const uint PropertyPacket = 0x37;
    // The key bytes ahead of each record's length byte.
    private const int KeyLength = 3;
    // 0x01, the state byte, 0x01, then three floats.
    private const int FieldLength = 3 + 3 * 4;
    // Bytes at the start of the packet that precede any record.
    private const int PreambleLength = 4;
    /// <summary>
    /// State bytes run from 0 to 2. Anything higher rejects the record, and only 2 counts as
    /// charging.
    /// </summary>
    private const byte Charging = 2;
    // Upper bound, exclusive, for a plausible timer value.
    private const float MaxTime = 30f;

    /// <summary>Every plausible charge timer record, grouped by the key that carries it. The group with
    /// the most charging records, needing at least two, is returned ordered by time; an empty list when
    /// no group qualifies.</summary>
    public static IReadOnlyList<DualGunChargeChange> Read(IEnumerable<ReplayPacket> packets) {
        var found = new List<(string Key, DualGunChargeChange Change)>();
        foreach (var p in packets) {
            if (p.Type != PropertyPacket) continue;
            var data = p.Payload.Span;
            // Every offset is tried as a record start, so records need no alignment. The bound
            // keeps the key, the length byte and all fields inside the payload.
            for (int i = PreambleLength; i + KeyLength + 1 + FieldLength <= data.Length; i++) {
                var record = data.Slice(i + KeyLength + 1, FieldLength);
                if (data[i + KeyLength] != FieldLength || record[0] != 0x01 || record[1] > Charging
                    || record[2] != 0x01) continue;

                float full = BinaryPrimitives.ReadSingleLittleEndian(record[3..]);
                float left = BinaryPrimitives.ReadSingleLittleEndian(record[7..]);
                float window = BinaryPrimitives.ReadSingleLittleEndian(record[11..]);
                // Written as a negation so that a NaN fails a comparison and is rejected too. The
                // second float may exceed the first by at most 0.5.
                if (!(full >= 0 && full < MaxTime && left >= 0 && left <= full + 0.5f && window >= 0
                    && float.IsFinite(window))) continue;

                // A charging record needs a positive time and window.
                bool charging = record[1] == Charging;
                if (charging && (full <= 0 || window <= 0)) continue;
                // The first float becomes Total and the second becomes Left. The three key bytes
                // become six hex digits.
                found.Add((Convert.ToHexString(data.Slice(i, KeyLength)),
                    new DualGunChargeChange(p.Time, charging, charging ? left : 0, full)));
                // Continue after the record just read.
                i += KeyLength + 1 + FieldLength - 1;
            }
        }

        // GroupBy keeps first-seen order and the sort is stable, so on a tie the key seen earliest
        // wins.
        var changes = found
            .GroupBy(f => f.Key)
            .Select(g => g.ToList())
            .Where(g => g.Count(f => f.Change.Charging) >= 2)
            .OrderByDescending(g => g.Count(f => f.Change.Charging))
            .FirstOrDefault();
        return changes?.Select(f => f.Change).OrderBy(c => c.Time).ToList() ?? [];
    }

    /// <summary>The left gun's remaining charge at a time, counted down at one unit per second from the
    /// last change at or before it; <c>null</c> when there is no such change, it is not charging, or the
    /// count has run out.</summary>
    public static float? LeftAt(IReadOnlyList<DualGunChargeChange> changes, float time) {
        DualGunChargeChange? at = null;
        foreach (var change in changes) {
            // The list must be sorted by time, as Read returns it. At equal times the last change
            // wins.
            if (change.Time > time) break;
            at = change;
        }
        if (at is not { Charging: true } c) return null;
        // Left 5 at time 10, asked at time 12, gives 3.
        float remaining = c.Left - (time - c.Time);
        return remaining > 0 ? remaining : null;
    }
}
