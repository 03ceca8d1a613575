/*
 * Declares two interfaces used by replay playback and two enumerations. IShotChargeTimeline gives
 * a GunNote for a point in time together with a read-only list of float reset times.
 * IInstancePlacement returns a Matrix4x4 for a batch and slot pair. ShotChargeKind names gun and
 * vehicle mechanics, and HitFlags is a bit set describing the outcome of a hit.
 */
using System;
using System.Collections.Generic;
namespace WoTFileReader.Replay;
public interface IShotChargeTimeline
{
    /// <summary>
    /// Returns null when there is no note for the given time.
    /// </summary>
    GunNote? NoteAt(float time);

    IReadOnlyList<float> Resets { get; }

}
public interface IInstancePlacement
{
    /// <summary>
    /// Takes a batch index and a slot within it, and gives back the transform for that pair.
    /// </summary>
    System.Numerics.Matrix4x4 CurrentOf(int batch, int slot);
}
public enum ShotChargeKind
{
    AccuracyStacks,
    ChargeShot,
    Propellant,
    Preheat,
    PillboxSiege,
    BustleFeed,
    AutoreloaderSurge,
    StanceDance,
    ConcentrationMode,
    ShellParamsSwitcher,
    SupportWeapon,
    RocketLauncher,
    Nitro,
    RocketBoosters,
    PowerMode,
    WheeledDash,
    SightPointer,
    TargetDesignator,
}
/// <summary>
/// Each member is a single bit, so the flags combine. For example, ArmorPierced | FireStarted is
/// 0x10 + 0x4 = 0x14, and HasFlag or a mask test finds each part again.
/// </summary>
[Flags]
public enum HitFlags : uint
{
    None = 0u,
    VehicleKilled = 1u,
    WasDeadBeforeAttack = 2u,
    FireStarted = 4u,
    Ricochet = 8u,
    ArmorPierced = 0x10u,
    ArmorNotPierced = 0x20u,
    SpacedPierced = 0x40u,
    SpacedNotPierced = 0x80u,
    DevicePierced = 0x100u,
    DeviceNotPierced = 0x200u,
    DeviceDamaged = 0x400u,
    ChassisDamaged = 0x800u,
    GunDamaged = 0x1000u,
    ArmorPiercedByExplosion = 0x2000u,
    SpacedPiercedByExplosion = 0x4000u,
    DevicePiercedByExplosion = 0x8000u,
    DeviceDamagedByExplosion = 0x10000u,
    ChassisDamagedByExplosion = 0x20000u,
    GunDamagedByExplosion = 0x40000u,
    ChassisDamagedByRamming = 0x80000u,
    DirectProjectile = 0x100000u,
    ExternalExplosion = 0x200000u,
    StunStarted = 0x400000u,
    RicochetProjectile = 0x800000u,
    Compression = 0x1000000u,
    ArmorNotPiercedWithDamage = 0x2000000u,
    DestructibleTarget = 0x4000000u,
}
