namespace WoTFileReader.Replay;

/// <summary>
/// The modules and crew of one enemy vehicle that the recorder damaged or destroyed, from the battle results.
/// </summary>
public sealed record EnemyCrits(IReadOnlyList<CritPart> Inner);
