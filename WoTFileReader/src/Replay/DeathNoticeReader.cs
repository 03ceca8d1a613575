using System.Buffers.Binary;
using System.Text;

namespace WoTFileReader.Replay;

/// <summary>
/// Reads the <c>VehicleKilled</c> radio message that drives the clients kill list.
/// </summary>
/// <remarks>
/// A notice is read from a method packet whose arguments start with method 6 and hold an integer tuple,
/// or from a component packet, after the "deathOrder" marker.
/// </remarks>
public static class DeathNoticeReader
{
    private const uint ComponentPacket = 55;        // vehicle component update
    private const uint MethodPacket = 8;            // ArenaInfo method call
    private const byte VehicleKilled = 6;           // ArenaInfo method 6
    private const int MethodHeader = 12;            // entity, method, body length

    private static readonly byte[] Marker = Encoding.ASCII.GetBytes("deathOrder");

    /// <returns>The destroyed tank and, where there was an aggressor, its id.</returns>
    public static List<(float Time, int Victim, int Killer)> Read(
        IEnumerable<ReplayPacket> packets, IReadOnlySet<int> vehicles)
    {
        var notices = new List<(float, int, int)>();
        foreach (var packet in packets)
        {
            // A method packet that yields a kill is recorded and never scanned again as a
            // component packet.
            if (packet.Type == MethodPacket
                && arenaKill(packet.Payload.Span, vehicles) is { } kill)
            {
                notices.Add((packet.Time, kill.Victim, kill.Killer));
                continue;
            }

            if (packet.Type != ComponentPacket) continue;

            // A tank is named here twice, the destroyed one then the aggressor.
            var data = packet.Payload.Span;
            var at = data.IndexOf(Marker);
            if (at < 0) continue;

            // Each candidate is a flag byte of 1 followed by two little-endian int32 ids, so it
            // needs nine bytes.
            for (int i = at + Marker.Length; i + 9 <= data.Length; i++)
            {
                if (data[i] != 1) continue;

                var victim = BinaryPrimitives.ReadInt32LittleEndian(data[(i + 1)..]);
                // The first flagged id that is a known tank is taken as the victim.
                if (!vehicles.Contains(victim)) continue;

                var killer = BinaryPrimitives.ReadInt32LittleEndian(data[(i + 5)..]);
                notices.Add((packet.Time, victim, vehicles.Contains(killer) ? killer : 0));
                // Only one notice is taken from each component packet.
                break;
            }
        }

        return notices;
    }

    /// <returns>The destroyed tank and, where the method names one, its aggressor.</returns>
    private static (int Victim, int Killer)? arenaKill(ReadOnlySpan<byte> payload, IReadOnlySet<int> vehicles)
    {
        // Eighteen bytes is the 12-byte header, the method and length bytes and at least four
        // tuple bytes. The int32 at offset 8 must equal the bytes after the header.
        if (payload.Length < 18
            || BinaryPrimitives.ReadInt32LittleEndian(payload[8..]) != payload.Length - MethodHeader)
            return null;

        var args = payload[MethodHeader..];
        // The second byte gives the length of the rest of the arguments.
        if (args[0] != VehicleKilled || args[1] != args.Length - 2) return null;

        var ids = BaseCaptureReader.readIntTuple(args[2..]);
        if (ids is not { Count: 4 or 5 } || !vehicles.Contains(ids[0])) return null;

        // An unknown aggressor is reported as 0.
        return (ids[0], vehicles.Contains(ids[1]) ? ids[1] : 0);
    }

    /// <summary>Deaths the notices record and the events do not show.</summary>
    public static List<ReplayEvent> Missing(
        IReadOnlyList<(float Time, int Victim, int Killer)> notices,
        IReadOnlyCollection<ReplayEvent> events, float window = 5)
    {
        var added = new List<ReplayEvent>();
        foreach (var (time, victim, killer) in notices)
        {
            // Notices already added are searched too, so repeats of one death within the window
            // add one event only. A death counts as shown from `window` seconds before the notice
            // to half a second after it.
            var shown = events.Concat(added)
                .Any(e => e.Kind == ReplayEventKind.Destroyed && e.Target == victim
                          && e.Time <= time + 0.5f && e.Time >= time - window);
            if (!shown)
                added.Add(new ReplayEvent(time, ReplayEventKind.Destroyed, killer, victim, 0, null));
        }

        return added;
    }
}
