using System.Buffers.Binary;

namespace WoTFileReader.Replay;

/// <summary>The accumulated base-capture path of a replay.</summary>
public sealed record BaseCaptureLog(
    IReadOnlyList<BaseCaptureState> States, IReadOnlyList<BaseCaptured> Captured);

/// <summary>
/// Extracts base-capture feedback messages from the controller packet stream. Each feedback message is a call
/// method packet whose argument body carries the message kind, the pickle length and a small pickled tuple.
/// The messages are not compressed, so they are found straight in the packet stream. The numeric tuple is
/// parsed directly from the pickle opcodes rather than through a general unpickler.
/// </summary>
public static class BaseCaptureReader
{
    private const uint MethodPacket = 8;

    // The two message kinds that carry base capture feedback: a live capture state and a finished capture.
    private const byte BasePoints = 8;
    private const byte BaseCapturedType = 9;

    private const int Header = 12; // 8 byte clock + 4 byte argument length

    /// <summary>
    /// Reads all base-capture feedback messages from the packets. Live states keep packet order; captured
    /// events are collected separately.
    /// </summary>
    public static BaseCaptureLog Read(IEnumerable<ReplayPacket> packets)
    {
        var states = new List<BaseCaptureState>();
        var captured = new List<BaseCaptured>();

        foreach (var packet in packets)
        {
            // Eighteen bytes is the smallest payload that can hold a message: 12 header bytes, a
            // kind byte, a length byte and a 4 byte pickle (protocol header, one tuple opcode,
            // STOP).
            if (packet.Type != MethodPacket || packet.Payload.Length < 18)
                continue;

            var span = packet.Payload.Span;
            // The argument length at offset 8 must cover exactly the rest of the payload; any
            // other method call with a different layout is skipped here.
            if (BinaryPrimitives.ReadInt32LittleEndian(span[8..]) != span.Length - Header)
                continue;

            var body = span[Header..];
            if (body[0] != BasePoints && body[0] != BaseCapturedType)
                continue;
            // The second body byte is the pickle length and must match the remaining bytes
            // exactly, so the pickle can be at most 255 bytes.
            if (body[1] != body.Length - 2)
                continue;

            var tuple = readIntTuple(body[2..]);
            if (tuple is null)
                continue;

            // The range checks reject tuples that parse but cannot be capture states; points
            // remaining is a percentage, so it is capped at 100.
            if (body[0] == BasePoints && tuple.Count == 6 && tuple.All(v => v >= 0 && v < 100000) && tuple[2] <= 100)
            {
                // team, baseID, points remaining (0..100), rateA, rateB, flag
                states.Add(new BaseCaptureState(packet.Time, tuple[0], tuple[1], tuple[2],
                    tuple[3], tuple[4], tuple[5] != 0));
                continue;
            }

            // Both values must stay below 100 for the tuple to count as a finished capture.
            if (body[0] == BaseCapturedType && tuple.Count == 2 && tuple.All(v => v >= 0 && v < 100))
                captured.Add(new BaseCaptured(packet.Time, tuple[0], tuple[1]));
        }

        return new BaseCaptureLog(states, captured);
    }

    /// <summary>
    /// Parses a pickled Python tuple of non-negative integers — the shape the base capture feedback uses.
    /// Returns null for anything else.
    /// </summary>
    internal static List<int>? readIntTuple(ReadOnlySpan<byte> pickle)
    {
        // A pickle needs the protocol 2 header (0x80 0x02) and must end with the STOP opcode.
        if (pickle.Length < 4 || pickle[0] != 0x80 || pickle[1] != 0x02 || pickle[^1] != (byte)'.')
            return null;

        var values = new List<int>();
        var position = 2;

        // An optional mark opcode may precede the tuple items.
        if (pickle[position] == (byte)'(')
            position++;

        // The loop stops before STOP; running into it without a tuple opcode means no tuple was
        // built, so the result is null.
        while (position < pickle.Length - 1)
        {
            switch (pickle[position])
            {
                case (byte)'K':
                    values.Add(pickle[position + 1]);
                    position += 2;
                    break;
                case (byte)'M':
                    values.Add(BinaryPrimitives.ReadUInt16LittleEndian(pickle[(position + 1)..]));
                    position += 3;
                    break;
                case (byte)'J':
                    values.Add(BinaryPrimitives.ReadInt32LittleEndian(pickle[(position + 1)..]));
                    position += 5;
                    break;
                // NEWTRUE and NEWFALSE are read as 1 and 0.
                case 0x88:
                    values.Add(1);
                    position++;
                    break;
                case 0x89:
                    values.Add(0);
                    position++;
                    break;
                case (byte)'t':
                case 0x85:
                case 0x86:
                case 0x87:
                    // The tuple opcode must be followed only by STOP.
                    return position == pickle.Length - 2 ? values : null;
                default:
                    return null;
            }
        }

        return null;
    }
}

/// <summary>Timeline view over base-capture feedback: which points are where at a given time.</summary>
public sealed class BaseCaptureTimeline
{
    private readonly BaseCaptureLog log;

    public BaseCaptureTimeline(BaseCaptureLog log)
    {
        this.log = log;
    }

    /// <summary>
    /// The state of every capture point at a given time: the latest capture state per (team, base) pair that has
    /// happened by then, restricted to points that are still contested and not yet captured.
    /// </summary>
    public IReadOnlyList<BaseCaptureState> ActiveAt(float time)
    {
        var latest = new Dictionary<(int Team, int BaseId), BaseCaptureState>();
        foreach (var state in log.States)
        {
            // Stopping early assumes states are in non-decreasing time order, which packet order
            // gives.
            if (state.Time > time)
                break;
            // A later state for the same team and base replaces the earlier one.
            latest[(state.Team, state.BaseId)] = state;
        }

        // A point with zero points remaining is left out, as is one already captured by then.
        return latest.Values
            .Where(s => s.Points > 0 && !IsCaptured(s.Team, s.BaseId, time))
            .OrderBy(s => s.Team)
            .ThenBy(s => s.BaseId)
            .ToList();
    }

    /// <summary>Whether a point had been fully captured by a team at a given time.</summary>
    public bool IsCaptured(int team, int baseId, float time) =>
        log.Captured.Any(c => c.Team == team && c.BaseId == baseId && c.Time <= time);

    /// <summary>All points captured up to and including a given time.</summary>
    public IReadOnlyList<BaseCaptured> CapturedUntil(float time) =>
        log.Captured.Where(c => c.Time <= time).ToList();
}
