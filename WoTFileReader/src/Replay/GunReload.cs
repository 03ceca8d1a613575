using System.Buffers.Binary;

namespace WoTFileReader.Replay;

/// <summary>
/// One gun-reload state: when it was seen, the time left and the full reload time.
/// </summary>
public readonly record struct GunReloadChange(float Time, float Remaining, float Total);

/// <summary>
/// The player's gun-reload states, read from 8-byte packets of two floats:
/// the time left (zero or below) and the total reload time. Packets are
/// grouped by type; of the types that show a reload starting and whose
/// states are at least nine in ten plausible, the most frequent one is taken.
/// </summary>
public static class GunReloadReader {
    private const int PayloadLength = 8;     // remaining:4 + total:4
    private const float NoReload = -1;       // total-time sentinel
    private const double MinPlausibleShare = 0.9;
    /// <summary>
    /// A state counts as a reload starting when its time left is within 0.25s of zero and its total
    /// is positive.
    /// </summary>
    private const float StartSlack = 0.25f;

    public static IReadOnlyList<GunReloadChange> Read(IEnumerable<ReplayPacket> packets) {
        var byType = new Dictionary<uint, List<(float Time, float Remaining, float Total)>>();
        foreach (var packet in packets) {
            // Payloads of any other length are ignored, whatever their type.
            if (packet.Payload.Length != PayloadLength) continue;
            var span = packet.Payload.Span;
            if (!byType.TryGetValue(packet.Type, out var changes)) byType[packet.Type] = changes = [];
            changes.Add((packet.Time, BinaryPrimitives.ReadSingleLittleEndian(span),
                         BinaryPrimitives.ReadSingleLittleEndian(span[4..])));
        }
        // A type with 100 states qualifies with 90 plausible ones, not with 89.
        var best = byType.Values.Where(l => l.Any(c => c.Remaining <= 0 && c.Remaining > -StartSlack && c.Total > 0)
                                          && l.Count(PlausibleChange) >= l.Count * MinPlausibleShare)
                                .MaxBy(l => l.Count);
        // Sentinel and zero-total states are dropped. Remaining is the total plus the non-positive
        // raw value, floored at zero: total 8 and -2.5 give 5.5.
        return best is null ? [] : best.Where(c => PlausibleChange(c) && c.Total > 0)
                   .Select(c => new GunReloadChange(c.Time, Math.Max(0, c.Total + c.Remaining), c.Total)).ToList();

        static bool PlausibleChange((float Time, float Remaining, float Total) c) =>
            // The no-reload sentinel, or a finite, non-positive time left that
            // stays within its total (with a small tolerance) under 1000s.
            c.Total == NoReload || float.IsFinite(c.Remaining) && c.Total >= 0 && c.Total < 1000 && c.Remaining <= 0 && -c.Remaining <= c.Total + 0.01f;
    }
}
