namespace WoTFileReader.Armor;
public enum ShellKind { AP, APCR, HEAT, HE }
public enum HitResult { Penetrates, Possible, Blocked, Ricochet }
/// <summary>
/// None is 0, so an unset forecast reads as no forecast.
/// </summary>
public enum ShotForecast { None, Pierces, Uncertain, Blocked }
