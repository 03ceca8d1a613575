/*
 * Estimates direct-drive progress at a replay time. The constructor measures a rise rate from
 * pairs of neighbouring records. NoteAt extrapolates the latest record's progress along its
 * direction at that rate, unless the record is in the full state.
 */
using System.Globalization;
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

/// Direct drive: the progress rises or falls at a rate measured from the
/// records; in the full state it runs at full power.
public readonly record struct PowerState(byte State, float Progress, float At, float Direction)
{
    public const byte Full = 3;
}

public sealed class PowerModeTimeline : IShotChargeTimeline
{
    private const float DefaultRate = 0.06666667f;
    private readonly List<(float t, PowerState)> records;
    private readonly float rate;

    public PowerModeTimeline(List<(float, PowerState)> records)
    {
        this.records = records;
        var rates = new List<float>();
        // Only a rising pair counts: same state, Direction 1, and more than one second apart.
        // Example: progress 0.2 at t=10 and 0.5 at t=15 gives 0.06 per second.
        for (var i = 1; i < records.Count; i++)
        {
            var a = records[i - 1];
            var b = records[i];
            if (a.Item2.Direction == 1 &&
                b.Item2.State == a.Item2.State &&
                b.Item1 - a.Item1 > 1 &&
                b.Item2.Progress > a.Item2.Progress)
            {
                rates.Add((b.Item2.Progress - a.Item2.Progress) / (b.Item1 - a.Item1));
            }
        }
        // The default rate is used when no pair qualifies, and so also for fewer than two records.
        rate = rates.Count > 0 ? ShotChargeReader.Offset(rates) : DefaultRate;
    }

    public IReadOnlyList<float> Resets { get; } = [];

    public GunNote? NoteAt(float time)
    {
        var i = Timelines.LastAtOrBefore(records, time, r => r.Item1);
        if (i < 0) return null;

        var (at, f) = records[i];
        if (f.State == PowerState.Full)
            return new GunNote(Tr.L("Direktantrieb, volle Leistung"), true);
        var shown = Math.Clamp(
            f.Progress + f.Direction * rate * (time - at), 0, 1);
        // Progress below half a percent gives no note at all.
        if (shown < 0.005f) return null;
        // The percentage is floored, so 0.999 shows as 99.
        return new GunNote(
            Tr.L("Direktantrieb {0} %", MathF.Floor(shown * 100f).ToString("0", CultureInfo.CurrentCulture)),
            false);
    }
}
