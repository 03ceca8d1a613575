/*
 * Turns raw propellant samples into a fill-state timeline. From moves each sample's module clock
 * onto the battle's time axis by one shared offset, drops samples whose clock difference lies away
 * from that offset, sorts them, estimates a fill rate and collects shot times as resets. NoteAt
 * takes the latest sample at or before a time and extrapolates its charge at that rate, capped at
 * the limit.
 */
namespace WoTFileReader.Replay;

/// <summary>The propellant enhancement module's recorded fill state over a battle's own time axis.</summary>
public sealed class PropellantTimeline : IShotChargeTimeline
{
    /// <summary>
    /// Charge caps: 70 % normally, 100 % when overcharge is enabled.
    /// </summary>
    private const float NormalLimit = 70f;
    private const float OverchargeLimit = 100f;
    private const float DefaultRate = 4f;

    private readonly List<(float Time, PropellantRecord Record)> records;

    // Fill rate in percent per second.
    private readonly float rate;

    private PropellantTimeline(List<(float Time, PropellantRecord Record)> records, float rate, List<float> resets) { this.records = records; this.rate = rate; this.Resets = resets; }

    public IReadOnlyList<float> Resets { get; }

    public static PropellantTimeline? From(List<(float Time, PropellantRecord Record)> raw)
    {
        float offset = ShotChargeReader.Offset(raw.Select(r => r.Time - r.Record.Updated));
        var records = raw.Where(r => ShotChargeReader.NearOffset(r.Time - r.Record.Updated, offset))
            .Select(r => (Time: r.Record.Updated + offset, r.Record)).OrderBy(r => r.Time).ToList();
        // With fewer than two aligned samples, or none of them charging, there is no timeline.
        if (records.Count < 2 || !records.Any(r => r.Record.State == PropellantRecord.Charging)) return null;

        // The fill rate is estimated from rising stretches between charging samples of the same shot;
        // without any, the default rate applies.
        var slopes = new List<float>();
        for (int i = 1; i < records.Count; i++)
        {
            var earlier = records[i - 1];
            var later = records[i];
            // Pairs from different shots or less than 0.5 s apart are skipped, so a shot's drop or
            // a tiny divisor cannot skew the slope.
            if (earlier.Record.State == PropellantRecord.Charging && later.Record.State == PropellantRecord.Charging
                && earlier.Record.LastShot == later.Record.LastShot && later.Time - earlier.Time > 0.5f
                && later.Record.Charge > earlier.Record.Charge)
            {
                slopes.Add((later.Record.Charge - earlier.Record.Charge) / (later.Time - earlier.Time));
            }
        }
        float rate = slopes.Count > 0 ? ShotChargeReader.Offset(slopes) : DefaultRate;

        // Each distinct shot time above zero, moved onto the battle axis, counts as a reset.
        var resets = records.Select(r => r.Record.LastShot).Where(t => t > 0).Distinct().Select(t => t + offset).ToList();
        return new PropellantTimeline(records, rate, resets);
    }

    public GunNote? NoteAt(float time)
    {
        int i = Timelines.LastAtOrBefore(records, time, r => r.Time);
        if (i < 0) return null;
        var (updated, record) = records[i];
        float limit = record.OverchargeEnabled ? OverchargeLimit : NormalLimit;
        float charge = record.Charge;
        // Example: charge 40 at rate 4 gives 60 when read 5 s after the sample, and 80 after 10 s,
        // which is capped at 70 without overcharge.
        if (record.State == PropellantRecord.Charging && charge < limit)
            charge = MathF.Min(limit, charge + ((time - updated) * rate));
        string text = MathF.Floor(charge).ToString("0", System.Globalization.CultureInfo.CurrentCulture);
        // The second value is true within 0.5 of the limit, so a charge of 69.6 counts as full.
        return charge > NormalLimit
            ? new(Localization.Tr.L("Treibladung {0} %, überladen", text), charge >= limit - 0.5f)
            : new(Localization.Tr.L("Treibladung {0} %", text), charge >= limit - 0.5f);
    }
}
