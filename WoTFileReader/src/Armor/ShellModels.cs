/*
 * Enumerations for shell types and the result of a shell hitting armor.
 */
namespace WoTFileReader.Armor;
public enum ShellKind { AP, APCR, HEAT, HE }
public enum HitResult { Penetrates, Possible, Blocked, Ricochet }
