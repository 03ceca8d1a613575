/*
 * Turns recorded external ammunition supply states into a note for any battle time. The
 * constructor estimates a clock offset once, and NoteAt takes the last record at or before the
 * time and adds that offset to End to count down the remaining seconds.
 */
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

/// <summary>External ammunition supply state with its duration and end time.</summary>
public readonly record struct BustleStatus(byte State, float Duration, float End);

/// <summary>External ammunition supply state over the course of a battle.</summary>
public sealed class BustleTimeline : IShotChargeTimeline
{
    private readonly List<(float Time, BustleStatus Status)> records;
    private readonly float offset;

    public BustleTimeline(List<(float Time, BustleStatus Status)> records)
    {
        this.records = records;
        // Each record with a positive duration contributes Time minus its start (End minus
        // Duration). Records without a duration have no usable start and are skipped.
        offset = ShotChargeReader.Offset(records.Where(static r => r.Status.Duration > 0).Select(r => r.Time - (r.Status.End - r.Status.Duration)));
    }
    public IReadOnlyList<float> Resets { get; } = Array.Empty<float>();
    public GunNote? NoteAt(float time)
    {
        int i = Timelines.LastAtOrBefore(records, time, static r => r.Time);
        if (i < 0) return null;
        var (_, status) = records[i];
        string eta = GunModeReader.Seconds(status.End + offset - time);
        // State 2 is ready with no countdown. States 1 and 3 need a positive Duration for their
        // countdowns, and any other state gives no note.
        return status.State switch
        {
            1 when status.Duration > 0 => new(Tr.L("Externe Munitionszufuhr in {0} s", eta), false),
            2 => new(Tr.L("Externe Munitionszufuhr"), Ready: true),
            3 when status.Duration > 0 => new(Tr.L("Externe Munitionszufuhr endet in {0} s", eta), Ready: true),
            _ => null,
        };
    }
}
