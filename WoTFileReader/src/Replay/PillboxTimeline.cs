/*
 * Builds a mode note from two lists. The state list gives the current and next state, and the
 * separate switch list gives a timed countdown only while a transition is pending.
 */
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

/// <summary>
/// Pillbox and siege states plus the siege transition announced through the gun's switch times.
/// </summary>
public sealed class PillboxTimeline : IShotChargeTimeline
{
    private const byte Siege = 2, Pillbox = 4;
    private readonly List<(float Time, byte State, byte NextState)> states;
    private readonly List<(float Time, (float Duration, float End) Timing)> switches;
    private readonly float offset;

    public PillboxTimeline(List<(float Time, byte State, byte NextState)> states, List<(float Time, (float Duration, float End) Timing)> switches)
    {
        this.states = states; this.switches = switches;
        offset = ShotChargeReader.Offset(switches.Where(s => s.Timing.Duration > 0).Select(s => s.Time - (s.Timing.End - s.Timing.Duration)));
    }
    public IReadOnlyList<float> Resets { get; } = Array.Empty<float>();

    /// <summary>
    /// Any state other than 2 or 4 is named as driving mode.
    /// </summary>
    private static string name(byte state) => state == Siege ? Tr.L("Belagerungsmodus") : state == Pillbox ? Tr.L("Bunkermodus") : Tr.L("Fahrmodus");
    public GunNote? NoteAt(float time)
    {
        int i = Timelines.LastAtOrBefore(states, time, static s => s.Time);
        if (i < 0) return null;
        var (_, state, next) = states[i];
        // With no pending transition, state 0 yields no note and any other state shows as ready
        // under its mode name.
        if (state == next) return state == 0 ? null : new(name(state), true);
        var sw = Timelines.LastAtOrBefore(switches, time, static s => s.Time);
        // A countdown needs the latest switch at or before the time to have a positive duration.
        // Otherwise only the target mode is named, and the note is not ready.
        return sw >= 0 && switches[sw].Timing.Duration > 0
            ? new(Tr.L("{0} in {1} s", name(next), GunModeReader.Seconds(switches[sw].Timing.End + offset - time)), false)
            : new(Tr.L("Wechselt zu {0}", name(next)), false);
    }
}
