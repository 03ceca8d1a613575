namespace WoTFileReader.Replay;

using Localization;

/// <summary>The charge shot module's charge state over a battle's own time axis.</summary>
public sealed class ChargeShotTimeline(List<(float Time, byte State, byte Level, float Updated)> records) : IShotChargeTimeline
{
    public const int Length = 8;
    public const byte Charging = 1;

    // Bit: charging is blocked; its rising edge counts as a reset.
    public const byte Blocked = 1 << 6;
    public const int KnownFlags = 0xFF;

    /// <summary>
    /// The offset comes from consecutive charging samples whose level rises by exactly one. It uses
    /// the later sample's time minus the earlier one's Updated, and skips Updated values of 1 or
    /// less.
    /// </summary>
    private readonly float offset = ShotChargeReader.Offset(
        records.Zip(records.Skip(1), static (a, b) => (A: a, B: b))
            .Where(pair => (pair.A.State & Charging) != 0 && (pair.B.State & Charging) != 0 && pair.B.Level == pair.A.Level + 1 && pair.A.Updated > 1f)
            .Select(pair => pair.B.Time - pair.A.Updated));

    /// <summary>
    /// Each sample where Blocked changes from clear to set yields one reset time.
    /// </summary>
    public IReadOnlyList<float> Resets { get; } = records.Zip(records.Skip(1), static (a, b) => (A: a, B: b))
        .Where(pair => (pair.A.State & Blocked) == 0 && (pair.B.State & Blocked) != 0).Select(pair => pair.B.Time).ToList();

    /// <summary>The maximum charge level if known, else inferred from the data.</summary>
    public int MaxLevel { get; set; }

    public GunNote? NoteAt(float time)
    {
        int i = Timelines.LastAtOrBefore(records, time, r => r.Time);
        // There is a note only while the latest sample has the Charging bit set.
        if (i < 0 || (records[i].State & Charging) == 0) return null;
        // A MaxLevel of 0 or less falls back to the highest recorded level. The list is non-empty
        // here because i ≥ 0.
        int maximum = MaxLevel > 0 ? MaxLevel : records.Max(r => (int)r.Level);
        var (_, _, level, since) = records[i];
        float remaining = since + offset - time;
        // For example, since 50, offset 20 and time 65 leave 5 s.
        if (level >= maximum && since > 1f && offset != 0f && remaining > 0f)
            return new(Tr.L("Aufladung {0}/{1}, überhitzt in {2} s", level, maximum, GunModeReader.Seconds(remaining)), true);
        return new(Tr.L("Aufladung {0}/{1}", level, maximum), level >= maximum);
    }
}
