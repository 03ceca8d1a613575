using System.Collections.Generic;
using System.Numerics;
using WoTFileReader.Armor;

namespace WoTFileReader.Replay;

/// <summary>Ein Trefferpunkt in Weltkoordinaten. <see cref="Component"/>: 1 Wanne, 2 Turm,
/// 3 Geschützrohr, sonst Fahrwerk.</summary>
public readonly record struct ImpactPoint(byte Component, HitEffect Effect, Vector3 From, Vector3 To)
{
  /// <summary>
  /// Only 1, 2 and 3 name hull, turret and gun; every other value, including 0, maps to chassis.
  /// </summary>
  public ArmorPart Part => Component switch
  {
    1 => ArmorPart.Hull,
    2 => ArmorPart.Turret,
    3 => ArmorPart.Gun,
    _ => ArmorPart.Chassis,
  };

  public bool HasBox => Component <= 3;

  /// <summary>
  /// Both ricochet kinds count here.
  /// </summary>
  public bool IsRicochet => Effect is HitEffect.Ricochet or HitEffect.IntermediateRicochet;

  /// <summary>
  /// A critical hit and a pierce with device damage count as pierced too.
  /// </summary>
  public bool IsPierced => Effect is HitEffect.Pierced or HitEffect.CriticalHit or HitEffect.PiercedDeviceDamaged;
}

/// <summary>Ein Panzertreffer aus dem Replay mit seinen Trefferpunkten.</summary>
public sealed record ShotImpact(float Time, int Target, int Attacker, IReadOnlyList<ImpactPoint> Points, int? Damage = null, ShellKind? Shell = null, float Caliber = 0)
{
  /// <summary>Ergebnis und Geometrie des Schusses am Bauteil (letzter Punkt).</summary>
  public ImpactPoint Final => Points[^1];
}
