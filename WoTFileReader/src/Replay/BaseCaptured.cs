namespace WoTFileReader.Replay;

/// <summary>
/// A capture base being captured by a team at a moment.
/// </summary>
public readonly record struct BaseCaptured(float Time, int Team, int BaseId);
