namespace WoTFileReader.Replay;

using System.Buffers.Binary;

/// <summary>
/// Liest die Stufen-Zeitleiste des BattleFury-Buffs aus den Property-Paketen eines Replays.
/// Jede Instanz ist ein 3-Byte-Schlüssel, ein Längenbyte (10) und die Feldbytes
/// {level, maxLevel, start(f32), end(f32)}. Instanzen werden nach Schlüssel gruppiert,
/// je Gruppe über den Median-Versatz von Paketzeit und Startzeit ausgerichtet; die
/// größte Gruppe liefert die Zeitleiste. Fehlender Buff: leere Zeitleiste.
/// </summary>
public static class BattleFuryReader
{
    private const uint PropertyPacket = 55;
    private const int KeyLength = 3;        // Schlüssel, als Hex-Text geführt
    private const int FieldLength = 10;     // 2 Byte (level, maxLevel) + 2 × f32
    private const int MaxLevels = 10;
    private const float MinDuration = 5f;
    private const float MaxDuration = 15f;
    private const float DurationTolerance = 0.05f; // start+duration ist einfache f32-Arithmetik
    private const float OffsetTolerance = 2f;
    private const int MinRecords = 2;

    private readonly record struct Raw(string Key, float PacketTime, float Start, byte Level, byte MaxLevel, float Duration);

    public static IReadOnlyList<BattleFuryRecord> Read(IEnumerable<ReplayPacket> packets)
    {
        List<Raw> raws = new();
        foreach (ReplayPacket packet in packets)
            if (packet.Type == PropertyPacket)
                readPacket(packet.Time, packet.Payload.Span, raws);

        // Groups are filtered after alignment, because withOffset can drop outliers or empty a
        // group, and a group needs at least two surviving records.
        List<(List<Raw> Raws, float Offset)> groups = raws.GroupBy(r => r.Key)
            .Select(g => withOffset(g.ToList())).Where(g => g.Raws.Count >= MinRecords).ToList();
        if (groups.Count == 0)
            return Array.Empty<BattleFuryRecord>();

        (List<Raw> group, float offset) = groups.MaxBy(g => g.Raws.Count);
        // Adding the offset to Start moves buff times onto the packet clock. The result is sorted
        // because At does a binary search over Time.
        return group.Select(r => new BattleFuryRecord(r.Start + offset, r.Level, r.MaxLevel, r.Duration))
            .OrderBy(r => r.Time).ToList();
    }

    /// <summary>
    /// Versatz der Gruppe: Median aus Paketzeit minus Startzeit. Weichen die Längen der Instanzen
    /// voneinander ab, bleibt die Gruppe leer; sonst zählen nur Instanzen nahe am Median.
    /// </summary>
    private static (List<Raw> Raws, float Offset) withOffset(List<Raw> group)
    {
        List<float> offsets = group.Select(r => r.PacketTime - r.Start).Order().ToList();
        // For an even count this is the upper median. Offsets 1, 2, 3 and 10 give index 2 and
        // offset 3, and the 10 is then dropped by the ±2 tolerance.
        float offset = offsets[offsets.Count / 2];
        float duration = group[0].Duration;
        // Durations are compared with the first record's, so a single outlier empties the whole
        // group.
        if (group.Any(r => Math.Abs(r.Duration - duration) > DurationTolerance))
            return (new List<Raw>(), offset);
        return (group.Where(r => Math.Abs(r.PacketTime - r.Start - offset) <= OffsetTolerance).ToList(),
            offset);
    }

    /// <summary>
    /// Durchsucht ein Paket ab Byte 4 nach Schlüssel + Längenbyte + Feldblock mit plausiblen Werten
    /// (little-endian).
    /// </summary>
    private static void readPacket(float time, ReadOnlySpan<byte> data, List<Raw> raws)
    {
        // Scanning starts at byte 4 and stops once a 14-byte candidate (key, length byte, ten
        // field bytes) no longer fits.
        for (int i = 4; i + KeyLength + 1 + FieldLength <= data.Length; i++)
        {
            if (data[i + KeyLength] != FieldLength) continue;
            ReadOnlySpan<byte> fields = data.Slice(i + KeyLength + 1, FieldLength);
            byte level = fields[0], max = fields[1];
            float start = BinaryPrimitives.ReadSingleLittleEndian(fields[2..]);
            float end = BinaryPrimitives.ReadSingleLittleEndian(fields[6..]);
            float duration = end - start;
            // This filters out byte runs that only happen to have a 10 at the length position. A
            // NaN start fails start > 0, and a NaN duration fails the range checks.
            if (!(max >= 2 && max <= MaxLevels && level <= max && start > 0f && float.IsFinite(end)
                && duration >= MinDuration && duration <= MaxDuration))
                continue;
            raws.Add(new Raw(Convert.ToHexString(data.Slice(i, KeyLength)), time, start, level, max, duration));
            // Treffer überspringen
            i += KeyLength + 1 + FieldLength - 1;
        }
    }

    /// <summary>
    /// Zustand an <paramref name="time"/>: Stufe nach Abzug der abgelaufenen Takte, Maximalstufe und
    /// Rest des laufenden Takts. Kein Eintrag vor <paramref name="time"/> oder Stufe aufgebraucht: null.
    /// </summary>
    public static BattleFuryState? At(IReadOnlyList<BattleFuryRecord> records, float time)
    {
        int lo = 0, hi = records.Count - 1, found = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            // Records must be sorted by Time. This finds the last record at or before time, since
            // each later record replaces the earlier state.
            if (records[mid].Time <= time) { found = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        if (found < 0) return null;

        BattleFuryRecord record = records[found];
        float elapsed = time - record.Time;
        // Records from Read have a duration of at least 5. Example: level 3, duration 10, elapsed
        // 25 gives two finished steps, level 1 and 5 remaining.
        int finished = (int)Math.Floor(elapsed / record.Duration);
        int level = record.Level - finished;
        if (level <= 0) return null;
        return new BattleFuryState(level, record.MaxLevel, record.Duration - (elapsed - finished * record.Duration));
    }
}
