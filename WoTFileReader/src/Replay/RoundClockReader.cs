namespace WoTFileReader.Replay;

/// <summary>The arena period at a moment and the seconds left in it; <see cref="Left"/> is null when the
/// period is open-ended.</summary>
public readonly record struct RoundClockState(ArenaPeriod Period, float? Left);

/// <summary>How much of the round is left, from the arena's period changes.</summary>
public static class RoundClockReader
{
    /// <summary>The period the last change at or before <paramref name="time"/> began, with the time left
    /// until its length runs out (never below 0); null before the first change. The changes must be in
    /// ascending time.</summary>
    public static RoundClockState? At(IReadOnlyList<ArenaPeriodChange> periods, float time)
    {
        ArenaPeriodChange? current = null;
        foreach (var change in periods)
        {
            if (change.Time > time) break;
            current = change;
        }
        return current is { } c
            ? new RoundClockState(c.Period, c.Length > 0 ? Math.Max(0, c.Time + c.Length - time) : null)
            : null;
    }
}
