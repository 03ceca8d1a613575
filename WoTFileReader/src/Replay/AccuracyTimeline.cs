namespace WoTFileReader.Replay;

using System.Globalization;
using Localization;

/// <summary>The accuracy module's reconstructed effect state over a battle's own time axis.</summary>
public sealed class AccuracyTimeline : IShotChargeTimeline
{
    private readonly List<(float Time, AccuracyRecord Record)> records;
    private readonly float offset;

    private AccuracyTimeline(List<(float, AccuracyRecord)> records, float offset, List<float> resets)
    {
        this.records = records;
        this.offset = offset;
        this.Resets = resets;
    }

    public IReadOnlyList<float> Resets { get; }

    /// <summary>Builds the timeline; the clock offset is taken from samples at the start of a gain.</summary>
    public static AccuracyTimeline From(List<(float Time, AccuracyRecord Record)> records)
    {
        // At a sample with Elapsed 0 a gain has just begun, so Time − NextStart is the shift from
        // the module clock to battle time. For example, a sample at 130 with NextStart 100 gives
        // an offset of 30.
        float offset = ShotChargeReader.Offset(records.Where(r => r.Record.Gaining && r.Record.Elapsed == 0f).Select(r => r.Time - r.Record.NextStart));

        // A drop in level counts as a reset.
        var resets = new List<float>();
        for (int i = 1; i < records.Count; i++)
        {
            // The reset is placed at the time of the lower sample.
            if (records[i].Record.Level < records[i - 1].Record.Level) resets.Add(records[i].Time);
        }

        return new AccuracyTimeline(records, offset, resets);
    }

    public GunNote? NoteAt(float time)
    {
        int i = Timelines.LastAtOrBefore(records, time, r => r.Time);
        if (i < 0) return null;
        var record = records[i].Record;

        int level = record.Level;
        // The pending stage is credited once battle time passes its shifted end, and never beyond
        // MaxLevel.
        if (record.Gaining && level < record.MaxLevel && time >= record.NextEnd + offset) level++;
        // At level 0 there is no reduction to show. The note is never marked as at the limit,
        // because MaxLevel is at least 2.
        if (level == 0) return new(Tr.L("Genauigkeit {0}/{1}", level, record.MaxLevel), false);

        // For example, level 3 with a Bonus of 0.05 shows "15".
        string reduction = (level * record.Bonus * 100f).ToString("0", CultureInfo.CurrentCulture);
        return new(Tr.L("Genauigkeit {0}/{1}, Streuung −{2} %", level, record.MaxLevel, reduction),
                   level >= record.MaxLevel);
    }
}
