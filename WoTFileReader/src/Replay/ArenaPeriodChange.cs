namespace WoTFileReader.Replay;

/// <summary>
/// One change of the arena period (the arena's period update): from <see cref="Time"/> on the arena is in
/// <see cref="Period"/>, which lasts <see cref="Length"/> seconds (0 when open-ended).
/// </summary>
public readonly record struct ArenaPeriodChange(float Time, ArenaPeriod Period, float Length);
