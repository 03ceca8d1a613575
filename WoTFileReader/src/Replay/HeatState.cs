/*
 * Snapshot of gun heat: level, lock flag, remaining lock time, optional dispersion.
 */
namespace WoTFileReader.Replay;

public readonly record struct HeatState(float Heat, bool Overheated, float LockRemaining, float? Dispersion = null);
