/*
 * Finds ability records inside the property packets of a replay and turns each vehicle id whose
 * records look like a genuine ability into a shot-charge source. Read sends every packet of type
 * 0x37 through scan, which collects candidate records by their length. Each ability kind then
 * decodes its length's records, drops those that fail its range checks, and groups the rest by id.
 * A source is emitted only when the group passes that kind's count and content rule. Length-10
 * records are decoded twice, as sight pointer and as designator, so one id can yield both.
 */
using System.Buffers.Binary;
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

/// <summary>
/// Reads the states of vehicle abilities from the property packets of a replay. An ability
/// is only reported when its records look like a real use of it, so records this reader does
/// not recognise report nothing instead of a wrong number.
/// </summary>
public static class AbilityReader
{
    private const uint PropertyPacket = 0x37;
    /// <summary>
    /// Two id bytes plus the zero byte; the length byte follows at offset KeyLength.
    /// </summary>
    private const int KeyLength = 3;

    private const int NitroLength = 13;
    private const int RocketLength = 9;
    private const int PowerLength = 14;
    private const int DashLength = 11;
    private const int SightLength = 10;

    public static IReadOnlyList<ShotChargeSource> Read(IEnumerable<ReplayPacket> packets)
    {
        // Keyed by record length; each list keeps packet order, and GroupBy below preserves that
        // order inside every id group.
        var found = new Dictionary<int, List<Raw>>();
        foreach (var packet in packets)
        {
            if (packet.Type == PropertyPacket)
                scan(packet.Time, packet.Payload.Span, found);
        }

        // A length that was never seen gives an empty list, so its loop simply does nothing.
        List<Raw> of(int length) => found.GetValueOrDefault(length) ?? [];
        var sources = new List<ShotChargeSource>();

        foreach (var g in of(NitroLength).Where(r => nitro(r.Data) is not null).GroupBy(r => r.Id))
        {
            // Each record is decoded twice, once in Where and once here; the ! cannot meet null
            // because Where already dropped those records.
            var timeline = g.Select(r => (r.Time, State: nitro(r.Data)!.Value)).ToList();
            // Needs three records and at least one burning one; an id whose records are all in
            // state 3 is skipped.
            if (timeline.Count < 3 || !timeline.Any(r => r.State.IsBurning)) continue;
            sources.Add(source(ShotChargeKind.Nitro, g.Key, new NitroTimeline(timeline), timeline.Count));
        }

        foreach (var g in of(RocketLength).Where(r => rocket(r.Data) is not null).GroupBy(r => r.Id))
        {
            var timeline = g.Select(r => (r.Time, State: rocket(r.Data)!.Value)).ToList();
            // A charging pattern is a state-1 record with a real end, a Length of 1 to 30 and
            // charges left, together with some state-3 record.
            bool charging = timeline.Any(r => r.State is { State: 1, End: > 1f, Length: > 0 and <= 30, ChargesLeft: > 0 })
                && timeline.Any(r => r.State.State == 3);
            if (timeline.Count < 2 || !(timeline.Any(r => r.State.State == 4) || charging)) continue;
            sources.Add(source(ShotChargeKind.RocketBoosters, g.Key, new RocketBoosterTimeline(timeline), timeline.Count));
        }

        foreach (var g in of(PowerLength).Where(r => power(r.Data) is not null).GroupBy(r => r.Id))
        {
            var timeline = g.Select(r => (r.Time, State: power(r.Data)!.Value)).ToList();
            if (timeline.Count < 3 || !timeline.Any(r => r.State.State == 3)) continue;
            sources.Add(source(ShotChargeKind.PowerMode, g.Key, new PowerModeTimeline(timeline), timeline.Count));
        }

        // The pattern also rejects null, and byte 10 must be 0 or 1.
        foreach (var g in of(DashLength).Where(r => phased(r.Data) is { State: <= 4 } && r.Data[10] <= 1).GroupBy(r => r.Id))
        {
            var timeline = g.Select(r => (r.Time, State: phased(r.Data)!.Value)).ToList();
            // Requires a state-4 record whose Duration lies above 0 and up to 10.
            if (timeline.Count < 2 || !timeline.Any(r => r.State.State == 4 && r.State.Duration is > 0f and <= 10f)) continue;
            sources.Add(source(ShotChargeKind.WheeledDash, g.Key, new PhasedAbilityTimeline(timeline), timeline.Count));
        }

        foreach (var g in of(SightLength).Where(r => sight(r.Data) is not null).GroupBy(r => r.Id))
        {
            var timeline = g.Select(r => (r.Time, State: sight(r.Data)!.Value)).ToList();
            // Needs three records, one in state 2 or 3, and at least one that is not in state 1.
            if (timeline.Count < 3 || !timeline.Any(r => r.State.State is 2 or 3) || !timeline.Any(r => r.State.State != 1)) continue;
            sources.Add(source(ShotChargeKind.SightPointer, g.Key, new SightPointerTimeline(timeline), timeline.Count));
        }

        foreach (var g in of(SightLength).Where(r => designator(r.Data) is not null).GroupBy(r => r.Id))
        {
            var timeline = g.Select(r => (r.Time, State: designator(r.Data)!.Value)).ToList();
            // The marking window must span 10 to 60 s; start 120 and end 150 gives 30 and passes.
            if (timeline.Count < 2 || !timeline.Any(r => r.State.State == 2 && r.State.End - r.State.Start is >= 10f and <= 60f)) continue;
            // A state-0 record must also appear.
            if (!timeline.Any(r => r.State.State == 0)) continue;
            sources.Add(source(ShotChargeKind.TargetDesignator, g.Key, new DesignatorTimeline(timeline), timeline.Count));
        }

        return sources;
    }

    /// <summary>
    /// The id is written as four hex digits: 10 becomes "000A" and 0x1A2B becomes "1A2B".
    /// </summary>
    private static ShotChargeSource source(ShotChargeKind kind, int id, IShotChargeTimeline timeline, int count) =>
        new(kind, id.ToString("X4"), timeline, count, false);

    /// <summary>
    /// Every record sits behind its two-byte id, a zero byte and its length:
    ///     [id][id][0x00][length]
    /// Each match is taken only if the claimed length still fits into the packet.
    /// </summary>
    private static void scan(float time, ReadOnlySpan<byte> data, Dictionary<int, List<Raw>> found)
    {
        // The search starts at offset 4. The loop bound keeps the length byte at i+3 inside the
        // packet.
        for (int i = 4; i + KeyLength + 1 < data.Length; i++)
        {
            int l = data[i + KeyLength];
            // Matches can overlap, because the scan does not jump past a found record.
            if (data[i + KeyLength - 1] != 0 || l is not (9 or 10 or 11 or 13 or 14)) continue;
            // For example, a match at 10 in a 20-byte packet with length 9 needs 23 bytes and is
            // skipped.
            if (i + KeyLength + 1 + l > data.Length) continue;

            if (!found.TryGetValue(l, out var group)) found[l] = group = [];
            // The id is read big-endian. ToArray copies the bytes so the record outlives the
            // packet's span.
            group.Add(new((data[i] << 8) | data[i + 1], time, data.Slice(i + KeyLength + 1, l).ToArray()));
        }
    }

    /// <summary>
    /// Every caller's offset plus four stays within its record length. For example, power reads up
    /// to byte 13 of 14.
    /// </summary>
    private static float f(byte[] d, int at) => BinaryPrimitives.ReadSingleLittleEndian(d.AsSpan(at));

    private static NitroState? nitro(byte[] d)
    {
        float end = f(d, 2);
        float fuel = f(d, 6);
        // The negated comparisons also reject NaN. Bytes 10 to 12 must each be 0 or 1.
        if (d[0] != 1 || d[1] > 8 || d[10] > 1 || d[11] > 1 || d[12] > 1
            || !(end > 1f) || !float.IsFinite(end) || !(fuel is >= 0f and <= 60f)) return null;
        return new(d[1], end, fuel);
    }

    private static RocketState? rocket(byte[] d)
    {
        float end = f(d, 2);
        ushort needed = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(6));
        sbyte charges = (sbyte)d[8];
        // End must be exactly -1 or a finite value above 1. Byte 8 is read as signed and must lie
        // from 0 to 30.
        if (d[0] != 1 || d[1] > 8
            || (end != -1f && (!(end > 1) || !float.IsFinite(end))) || needed > 120 || charges < 0
            || charges > 30) return null;
        return new(d[1], end, needed, charges);
    }

    private static PowerState? power(byte[] d)
    {
        float fraction = f(d, 2);
        float end = f(d, 6);
        float left = f(d, 10);
        // Fraction may exceed 1 only slightly; the last value must be exactly 0, 1 or -1.
        if (d[0] != 1 || d[1] > 4 || !(fraction is >= 0f and <= 1.001f) || !(end > 1f) || !float.IsFinite(end)
            || left != 0 && left != 1 && left != -1) return null;
        return new(d[1], fraction, end, left);
    }

    private static PhasedState? phased(byte[] d)
    {
        float end = f(d, 2);
        float fraction = f(d, 6);
        bool armed = (end == -1f || end == 0f) && fraction == -1f;
        // A record is accepted either armed, with end -1 or 0 and fraction -1, or active, with end
        // up to 60 and fraction a finite value above 1.
        bool active = end is > 0f and <= 60f && fraction > 1f && float.IsFinite(fraction);
        if (d[0] != 1 || !(armed || active)) return null;
        return new(d[1], end, fraction);
    }

    private static SightState? sight(byte[] d)
    {
        float end = f(d, 2);
        float final = f(d, 6);
        // Final must lie from 0 to 60 s after end.
        if (d[0] > 4 || d[1] > 4 || !(end > 1f) || !float.IsFinite(final) || final < end || final - end > 60f) return null;
        return new(d[0], d[1], end, final);
    }

    private static DesignatorState? designator(byte[] d)
    {
        float start = f(d, 2);
        float end = f(d, 6);
        bool idle = start == 0f && end == 0f;
        // Only an all-zero idle pair or a forward window of at most 60 s is accepted.
        bool marking = start > 1f && float.IsFinite(end) && end > start && end - start <= 60f;
        if (d[0] != 1 || d[1] > 2 || !(idle || marking)) return null;
        return new(d[1], start, end);
    }

    internal static string Seconds(float seconds) => GunModeReader.Seconds(seconds);

    /// <summary>
    /// One record as found in a packet: its two-byte id, the packet's time and the record's bytes.
    /// </summary>
    private readonly record struct Raw(int Id, float Time, byte[] Data);
}

/// <param name="End">The moment the current state runs out.</param>
/// <param name="Fuel">While burning, the time subtracted from <see cref="NitroState.End"/> to find
/// when burning started.</param>
public readonly record struct NitroState(byte State, float End, float Fuel)
{
    public const byte Full = 3, BurningHigh = 4, BurningLow = 8, RechargingLow = 2, RechargingHigh = 7;

    public bool IsBurning => State is BurningHigh or BurningLow;
}

/// <summary>
/// The nitro states of one vehicle over time, shifted by the offset between the replay's clock
/// and the times in the records.
/// </summary>
public sealed class NitroTimeline(List<(float Time, NitroState State)> records) : IShotChargeTimeline
{
    /// <summary>
    /// Each burning record gives its time minus End minus Fuel. A record at 100 with End 112 and
    /// Fuel 15 gives 3.
    /// </summary>
    private readonly float offset = ShotChargeReader.Offset(records.Where(r => r.State.IsBurning).Select(r => r.Time - (r.State.End - r.State.Fuel)));

    /// <summary>
    /// This timeline has no reset points.
    /// </summary>
    public IReadOnlyList<float> Resets => [];

    public GunNote? NoteAt(float time)
    {
        int index = Timelines.LastAtOrBefore(records, time, r => r.Time);
        // A negative index means no record exists at or before this time.
        if (index < 0) return null;

        var (_, s) = records[index];
        // With End 112, offset 3 and time 105, the text reads 10 s.
        float left = s.End + offset - time;
        // An expired countdown gives no note, except Full, which shows no time.
        if (left <= 0 && s.State != NitroState.Full) return null;

        string leftText = AbilityReader.Seconds(left);
        // State codes outside the listed ones, such as 1, give no note.
        return s.State switch
        {
            NitroState.BurningHigh or NitroState.BurningLow => new(Tr.L("Booster aktiv, noch {0} s", leftText), true),
            NitroState.RechargingLow => new(Tr.L("Booster lädt, nutzbar in {0} s", leftText), false),
            NitroState.RechargingHigh => new(Tr.L("Booster lädt, voll in {0} s", leftText), true),
            NitroState.Full => new(Tr.L("Booster bereit"), true),
            _ => null,
        };
    }
}
