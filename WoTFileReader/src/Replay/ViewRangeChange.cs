namespace WoTFileReader.Replay;

/// <summary>
/// A change of the view radius at a moment of the replay.
/// </summary>
public readonly record struct ViewRangeChange(float Time, int Radius);
