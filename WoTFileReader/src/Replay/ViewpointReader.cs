using System.Buffers.Binary;

namespace WoTFileReader.Replay;

/// <summary>
/// One moment when the camera moved to a tank.
/// </summary>
public readonly record struct ViewpointChange(float Time, int EntityId);

/// <summary>
/// Reads the camera switches carried as 28-byte packets of type 8.
/// </summary>
public static class ViewpointReader
{
    /// <summary>The argument block length every view packet declares.</summary>
    private const int ArgumentLength = 16;
    /// <summary>
    /// Checked on each axis separately.
    /// </summary>
    private const float MaxCoordinate = 20_000f;

    /// <summary>How long before the recorded death a switch may still be accepted.</summary>
    private const float DeathSlack = 1f;

    /// <summary>
    /// Every switch after the recording player's death, in stream order, gated by an argument
    /// block of the exact length, an allied target, a finite position at sane coordinates, and
    /// the header vehicles excluded as senders.
    /// </summary>
    public static IReadOnlyList<ViewpointChange> Read(IEnumerable<ReplayPacket> packets,
        ICollection<int> headerVehicles, ICollection<int> allies, float? died)
    {
        if (died is not { } deathTime)
            return Array.Empty<ViewpointChange>();

        // Switches are grouped by sender and report id; a report with any rejected switch is
        // dropped as a whole.
        var reports = new Dictionary<(int EntityId, uint ReportId), List<ViewpointChange>>();
        var rejected = new HashSet<(int EntityId, uint ReportId)>();
        foreach (var packet in packets)
        {
            var payload = packet.Payload.Span;
            // Payload layout: sender, report id, argument length, target, then three floats of
            // position.
            if (packet.Type != ReplayEventReader.MethodPacket || payload.Length != 7 * 4)
                continue;

            var entityId = BinaryPrimitives.ReadInt32LittleEndian(payload);
            // Header vehicles are skipped before any check, so they never mark a report rejected.
            if (headerVehicles.Contains(entityId))
                continue;
            // A wrong argument length skips only this packet and leaves its report standing.
            if (BinaryPrimitives.ReadInt32LittleEndian(payload[8..]) != ArgumentLength)
                continue;

            var report = (entityId, BinaryPrimitives.ReadUInt32LittleEndian(payload[4..]));
            var targetId = BinaryPrimitives.ReadInt32LittleEndian(payload[12..]);
            // A switch too early, onto a non-ally or with a bad position rejects every switch of
            // its report.
            if (!allies.Contains(targetId) || packet.Time < deathTime - DeathSlack || !finite(payload[16..]))
                rejected.Add(report);
            else
                (reports.TryGetValue(report, out var list) ? list : reports[report] = new List<ViewpointChange>())
                    .Add(new ViewpointChange(packet.Time, targetId));
        }

        // The recording player's own stream is taken to be the report with the most switches.
        return reports.Where(c => !rejected.Contains(c.Key)).Select(c => c.Value)
            .MaxBy(list => list.Count) ?? new List<ViewpointChange>();
    }

    private static bool finite(ReadOnlySpan<byte> position)
    {
        for (var i = 0; i < 3; i++)
        {
            var value = BinaryPrimitives.ReadSingleLittleEndian(position[(i * 4)..]);
            if (!float.IsFinite(value) || MathF.Abs(value) > MaxCoordinate)
                return false;
        }
        return true;
    }

    /// <summary>The vehicle the camera was on at a moment — no change yet reads back as none.</summary>
    public static int? At(IReadOnlyList<ViewpointChange> changes, float time)
    {
        // Expects changes in time order; the scan stops at the first later one.
        int? current = null;
        foreach (var change in changes)
        {
            if (change.Time > time)
                break;
            current = change.EntityId;
        }
        return current;
    }
}
