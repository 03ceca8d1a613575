namespace WoTFileReader.Replay;

/// <summary>
/// The draw range, maximum view range and minimum spotting range of an arena, with the
/// defaults used when the replay does not state them.
/// </summary>
public readonly record struct ArenaRanges(float DrawRange, float MaxView, float MinSpot)
{
    /// <summary>
    /// Fallbacks in draw, view and spotting order, for replays that state no ranges.
    /// </summary>
    public static readonly ArenaRanges Default = new(565f, 445f, 50f);
}
