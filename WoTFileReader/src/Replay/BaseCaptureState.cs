namespace WoTFileReader.Replay;

/// <summary>
/// One capture base's capture bar at a moment: the team, points, time left, invaders, and whether
/// the capture is stopped.
/// </summary>
public readonly record struct BaseCaptureState(float Time, int Team, int BaseId, int Points,
    int TimeLeft, int Invaders, bool Stopped);
