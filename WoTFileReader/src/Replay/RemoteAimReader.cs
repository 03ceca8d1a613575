using System.Buffers.Binary;
using System.Numerics;

namespace WoTFileReader.Replay;

/// <summary>One absolute aim state from the avatar channel.</summary>
public readonly record struct RemoteAim(float Time, Vector3 Target, byte Zoom, byte Mode);

/// <summary>Reads the 22-byte aim states carried in property packets.</summary>
public static class RemoteAimReader
{
    private const uint PropertyPacket = 7;
    private const int Length = 22;
    private const float MaxCoordinate = 20_000f;

    /// <summary>
    /// Every aim state after the recording player's death with a positive finite time and a
    /// finite target at sane coordinates, from senders other than the header vehicles; the
    /// sender and argument pair with the most states wins.
    /// </summary>
    public static IReadOnlyList<RemoteAim> Read(IEnumerable<ReplayPacket> packets, ICollection<int> headerVehicles, float? died)
    {
        if (died is not { } deathTime)
            return Array.Empty<RemoteAim>();

        var candidates = new Dictionary<(int Entity, int Argument), List<RemoteAim>>();
        foreach (var packet in packets)
        {
            var payload = packet.Payload.Span;
            // Payload layout: sender, argument id, declared length, double time, three target
            // floats, zoom byte, mode byte.
            if (packet.Type != PropertyPacket || payload.Length != 34 ||
                BinaryPrimitives.ReadInt32LittleEndian(payload[8..]) != Length)
                continue;

            var entity = BinaryPrimitives.ReadInt32LittleEndian(payload);
            var argumentId = BinaryPrimitives.ReadInt32LittleEndian(payload[4..]);
            var time = BinaryPrimitives.ReadDoubleLittleEndian(payload[12..]);
            var target = new Vector3(BinaryPrimitives.ReadSingleLittleEndian(payload[20..]),
                BinaryPrimitives.ReadSingleLittleEndian(payload[24..]),
                BinaryPrimitives.ReadSingleLittleEndian(payload[28..]));
            // Unlike viewpoints, the target is bounded by its distance from the origin, not per
            // axis.
            if (headerVehicles.Contains(entity) || packet.Time < deathTime - 1 ||
                !double.IsFinite(time) || time <= 0 || !float.IsFinite(target.X) ||
                !float.IsFinite(target.Y) || !float.IsFinite(target.Z) || target.Length() > MaxCoordinate)
                continue;

            if (!candidates.TryGetValue((entity, argumentId), out var list))
                candidates[(entity, argumentId)] = list = new List<RemoteAim>();
            // The stored time is the packet's; the payload's own time only filters.
            list.Add(new RemoteAim(packet.Time, target, payload[32], payload[33]));
        }

        // No accepted states give an empty list.
        return candidates.Values.MaxBy(static samples => samples.Count) ?? new List<RemoteAim>();
    }

    /// <summary>
    /// Null when no state is at or before the time, or the latest one is older than maxAge.
    /// Example: state at 10.0, time 11.2, maxAge 1 gives null.
    /// </summary>
    public static RemoteAim? At(IReadOnlyList<RemoteAim> aims, float time, float maxAge = 1f)
    {
        int low = 0, high = aims.Count - 1, found = -1;
        while (low <= high)
        {
            var middle = (low + high) / 2;
            if (aims[middle].Time <= time) (found, low) = (middle, middle + 1); else high = middle - 1;
        }
        return found >= 0 && time - aims[found].Time <= maxAge ? aims[found] : null;
    }
}
