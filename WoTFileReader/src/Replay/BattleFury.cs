namespace WoTFileReader.Replay;

/// <summary>
/// The state of the bonus at a moment: its level, its maximum, and the time
/// left on it.
/// </summary>
public readonly record struct BattleFuryState(
    int Level,
    int MaxLevel,
    float Left);

/// <summary>
/// One reading the replay took of the bonus timer: when, the two levels, and
/// the configured duration.
/// </summary>
public readonly record struct BattleFuryRecord(
    float Time,
    byte Level,
    byte MaxLevel,
    float Duration);
