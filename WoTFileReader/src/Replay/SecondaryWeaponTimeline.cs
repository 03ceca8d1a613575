/*
 * Reports the state of rockets or auxiliary guns at a battle time, and the rocket flag picks the
 * wording. The clock offset comes only from reload records that have a positive duration and an
 * End above 1.
 */
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

/// <summary>Ready, firing and reloading states of rockets and auxiliary mounted guns.</summary>
public sealed class SecondaryWeaponTimeline : IShotChargeTimeline
{
    private const byte Ready = 1, Firing = 2, Reloading = 3;
    private readonly List<(float Time, byte State, float Duration, float End)> records;
    private readonly bool rocket;
    private readonly float offset;

    public SecondaryWeaponTimeline(List<(float Time, byte State, float Duration, float End)> records, bool rocket)
    {
        this.records = records; this.rocket = rocket;
        offset = ShotChargeReader.Offset(records.Where(static r => r.State == Reloading && r.Duration > 0 && r.End > 1).Select(r => r.Time - (r.End - r.Duration)));
    }
    public IReadOnlyList<float> Resets { get; } = Array.Empty<float>();
    public GunNote? NoteAt(float time)
    {
        int i = Timelines.LastAtOrBefore(records, time, static r => r.Time);
        if (i < 0) return null;
        var (_, state, dur, end) = records[i];
        // Example: End 50, offset 2 and time 45 leave 7 seconds.
        float left = end + offset - time;
        // A reload shows a countdown only while time remains. Once left reaches zero, or its
        // timing is unusable, Reloading reads as ready just like state 1.
        return state switch
        {
            Reloading when dur > 0 && end > 1 && left > 0
                => new(rocket ? Tr.L("Rakete lädt, noch {0} s", GunModeReader.Seconds(left)) : Tr.L("Zusatzwaffen laden, noch {0} s", GunModeReader.Seconds(left)), false),
            Ready or Reloading => new(rocket ? Tr.L("Rakete bereit") : Tr.L("Zusatzwaffen bereit"), true),
            Firing => new(rocket ? Tr.L("Rakete feuert") : Tr.L("Zusatzwaffen feuern"), true),
            _ => null,
        };
    }
}
