/*
 * Extracts gun temperature samples by scanning property packet payloads for a fixed-layout record
 * and groups them by a three-byte key into sources. Read aligns each record's update clock to
 * packet time with a single median offset and drops records far from it. Assign then matches
 * sources to entities by comparing the rising steps found by Jumps with each entity's shot times,
 * pairing them greedily by match count.
 */
using System.Buffers.Binary;

namespace WoTFileReader.Replay;

public static class GunTemperatureReader
{
    private const uint PropertyPacket = 55;
    private const int KeyLength = 3;
    /// <summary>
    /// After the key come a length byte equal to this value, a marker byte of 1, state and thermal
    /// state bytes, and four little-endian floats: update time, rate per tick, temperature and
    /// factor.
    /// </summary>
    private const int FieldLength = 1 + 2 + 4 + 4 + 4 + 4;
    /// <summary>
    /// 23 bytes: 3 key, 1 length, 1 marker, 2 state bytes and 16 float bytes.
    /// </summary>
    private const int RecordLength = KeyLength + FieldLength + 1;
    private const float TickLength = 0.1f;
    private const float MaxTemperature = 1000f;
    private const float MaxRatePerTick = 100f;
    private const float MaxFactor = 10f;
    private const float OffsetTolerance = 2f;
    private const int MinRecords = 2;
    private const float ShotWindow = 0.5f;
    private const float JumpThreshold = 0.5f;
    private const int MinMatches = 2;

    public static IReadOnlyList<GunTemperatureSource> Read(IEnumerable<ReplayPacket> packets)
    {
        var raws = new List<Raw>();
        foreach (var packet in packets)
            if (packet.Type == PropertyPacket)
                readPacket(packet.Time, packet.Payload.Span, raws);

        if (raws.Count == 0)
            return [];

        // The median of packet time minus update time is the clock offset; with offsets 3, 4 and
        // 40 the middle value 4 is chosen, and the record at 40 falls outside the 2-second
        // tolerance.
        var offsets = raws.Select(static r => r.PacketTime - r.UpdateTime).Order().ToList();
        var offset = offsets[offsets.Count / 2];
        return raws
            .Where(r => Math.Abs(r.PacketTime - r.UpdateTime - offset) <= OffsetTolerance)
            .GroupBy(static r => r.Key)
            .Where(static g => g.Count() >= MinRecords)
            .Select(g => new GunTemperatureSource(
                g.Key,
                g.Select(r => new GunTemperatureRecord(
                        r.UpdateTime + offset, r.State, r.ThermalState, r.Temperature,
                        r.RatePerTick / TickLength))
                    .OrderBy(static r => r.Time)
                    .ToList()))
            .ToList();
    }

    private static void readPacket(float time, ReadOnlySpan<byte> data, List<Raw> raws)
    {
        // Scanning starts at byte 4 and advances one byte at a time, using the length and marker
        // bytes as a signature.
        for (var i = 4; i + RecordLength <= data.Length; i++)
        {
            if (data[i + KeyLength] != FieldLength || data[i + KeyLength + 1] != 1)
                continue;

            var value = data.Slice(i + KeyLength + 2);
            var state = value[0];
            var thermalState = value[1];
            var updateTime = BinaryPrimitives.ReadSingleLittleEndian(value[2..]);
            var ratePerTick = BinaryPrimitives.ReadSingleLittleEndian(value[6..]);
            var temperature = BinaryPrimitives.ReadSingleLittleEndian(value[10..]);
            var factor = BinaryPrimitives.ReadSingleLittleEndian(value[14..]);
            // Range checks reject byte runs that merely happen to match the signature.
            if (state <= 3 && thermalState <= 16 && updateTime > 0 && float.IsFinite(updateTime) && temperature >= 0 && temperature <= MaxTemperature
                && Math.Abs(ratePerTick) < MaxRatePerTick && factor > 0 && factor < MaxFactor)
            {
                raws.Add(new Raw(
                    Convert.ToHexString(data.Slice(i, KeyLength)), time, updateTime, state, thermalState,
                    temperature, ratePerTick));
                // An accepted record is skipped as a whole; the loop's i++ supplies the last step.
                i += RecordLength - 1;
            }
        }
    }

    public static IReadOnlyDictionary<int, IReadOnlyList<GunTemperatureRecord>> Assign(
        IReadOnlyList<GunTemperatureSource> sources, IEnumerable<int> entities, Func<int, IReadOnlyList<float>> shotsOf)
    {
        var result = new Dictionary<int, IReadOnlyList<GunTemperatureRecord>>();
        if (sources.Count == 0)
            return result;

        var jumps = sources.Select(static s => Jumps(s.Records)).ToList();
        var pairs = new List<(int Source, int Entity, int Matches)>();
        foreach (var entity in entities)
        {
            var shots = shotsOf(entity);
            if (shots.Count == 0)
                continue;

            for (var s = 0; s < sources.Count; s++)
            {
                // A source fits an entity when at least two of its jumps lie within 0.5 s of a
                // shot and those matches make up at least half of its jumps: with 5 jumps, 3
                // matches qualify but 2 do not.
                var matches = jumps[s].Count(t => shots.Any(shot => Math.Abs(shot - t) <= ShotWindow));
                if (matches >= MinMatches && matches * 2 >= jumps[s].Count)
                    pairs.Add((s, entity, matches));
            }
        }

        var taken = new HashSet<int>();
        // Strongest matches are taken first, so each entity gets at most one source and each
        // source goes to at most one entity.
        foreach (var (s, entity, _) in pairs.OrderByDescending(static p => p.Matches))
        {
            if (result.ContainsKey(entity) || !taken.Add(s))
                continue;
            result[entity] = sources[s].Records;
        }
        return result;
    }

    public static List<float> Jumps(IReadOnlyList<GunTemperatureRecord> records)
    {
        var times = new List<float>();
        for (var i = 0; i < records.Count; i++)
        {
            // The previous record is evaluated at this record's time; the first record is compared
            // against 0, so a first reading above 0.5 always counts as a jump.
            var previous = i > 0 ? records[i - 1].At(records[i].Time, float.MaxValue) : 0;
            if (records[i].Temperature > previous + JumpThreshold)
                times.Add(records[i].Time);
        }
        return times;
    }

    /// <summary>
    /// Key is the hex string of the three key bytes.
    /// </summary>
    private readonly record struct Raw(
        string Key, float PacketTime, float UpdateTime, byte State, byte ThermalState, float Temperature,
        float RatePerTick);
}
