using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace WoTFileReader.Replay;

/// <summary>
/// Recovers the in-battle props that the server describes to every client, each with its world
/// transform. An entity is alive between its create packet (type 5) and its leave packet (type 4).
///
/// The create payload is located by its shape: the prefab path it references is length-prefixed,
/// and the transform block in front of it holds a translate and a direction.
/// </summary>
public static class PrefabEntityReader
{
    const uint EntityLeavePacket = 4;
    const uint EntityCreatePacket = 5;

    const int PlacementSize = 24;  // translate vector + direction vector
    const float MaxCoordinate = 12000;

    /// <summary>Every prefab entity in the replay, with its world-space transform.</summary>
    public static IReadOnlyList<PrefabEntity> Read(string path)
    {
        using ReplayStream stream = ReplayStream.Read(path);
        return Read(stream);
    }

    /// <summary>Every prefab entity in the replay, with its world-space transform.</summary>
    public static IReadOnlyList<PrefabEntity> Read(ReplayStream stream)
    {
        List<PrefabEntity> all = new();
        // Maps an entity id to the index of its still-open record in all.
        Dictionary<int, int> alive = new();

        foreach (ReplayPacket packet in stream.Packets())
        {
            ReadOnlySpan<byte> payload = packet.Payload.Span;
            if (payload.Length < 4) continue;

            int entity = BinaryPrimitives.ReadInt32LittleEndian(payload);
            if (packet.Type == EntityLeavePacket)
            {
                // A leave for an id that was never created, or is already closed, is ignored.
                if (alive.Remove(entity, out int index))
                    all[index] = all[index] with { Removed = packet.Time };
                continue;
            }
            if (packet.Type != EntityCreatePacket || !payload.EndsWith(".prefab"u8))
                continue;

            (string path, Vector3 position, Vector3 direction)? parsed = parse(payload);
            if (parsed is not (string modelPath, Vector3 position, Vector3 direction))
                continue;

            // A reused id names a new entity, so the old one has gone even if its leave packet was missed
            if (alive.Remove(entity, out int previous))
                all[previous] = all[previous] with { Removed = packet.Time };
            // Taken before Add, so it is the new record's index.
            alive[entity] = all.Count;
            all.Add(new PrefabEntity(entity, modelPath, position, packet.Time, null, direction));
        }

        return all;
    }

    /// <summary>
    /// The create payload's prefab path, translate and direction, at whatever offset they happen to sit,
    /// or null when not found (payloads whose translate is not finite or lies too far out fail the checks).
    /// </summary>
    static (string Path, Vector3 Position, Vector3 Direction)? parse(ReadOnlySpan<byte> payload)
    {
        int pathEnd = payload.Length;
        // Stops at index 1, so the i - 1 read below stays in range.
        while (pathEnd > 1 && payload[pathEnd - 1] is >= 32 and < 127)
            pathEnd--;
        string? path = null;
        // The first byte, scanning forward, that equals the number of bytes after it is taken as
        // the path's length, so the longest match wins. A 20-character path needs the value 20
        // right before it.
        for (int i = Math.Max(pathEnd, 1); i < payload.Length; i++)
            if (payload[i - 1] == payload.Length - i)
            {
                path = Encoding.ASCII.GetString(payload[i..]);
                break;
            }
        if (path is null) return null;

        // The block holding the prefab path is prefixed by its length as a little-endian int; the
        // translate sits PlacementSize bytes in front of that prefix and the direction in the last
        // twelve bytes before it.
        for (int i = payload.Length - path.Length - 5; i >= 28; i--)
        {
            if (BinaryPrimitives.ReadInt32LittleEndian(payload[i..]) != payload.Length - i - 4)
                continue;

            Vector3 position = new(
                BinaryPrimitives.ReadSingleLittleEndian(payload[(i - PlacementSize)..]),
                BinaryPrimitives.ReadSingleLittleEndian(payload[(i - PlacementSize + 4)..]),
                BinaryPrimitives.ReadSingleLittleEndian(payload[(i - PlacementSize + 8)..]));
            // An unrelated int that matches the length by chance is rejected here by an
            // implausible translate, and the search moves further back.
            if (!float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z) ||
                MathF.Abs(position.X) > MaxCoordinate || MathF.Abs(position.Y) > MaxCoordinate || MathF.Abs(position.Z) > MaxCoordinate)
                continue;

            Vector3 direction = new(
                BinaryPrimitives.ReadSingleLittleEndian(payload[(i - 12)..]),
                BinaryPrimitives.ReadSingleLittleEndian(payload[(i - 8)..]),
                BinaryPrimitives.ReadSingleLittleEndian(payload[(i - 4)..]));
            return (path, position, direction);
        }

        return null;
    }
}
