/*
 * Byte-sized hit effects numbered 0 to 6, from PiercedNoDamage to PiercedDeviceDamaged.
 */
namespace WoTFileReader.Replay;
public enum HitEffect : byte
{
    PiercedNoDamage,
    IntermediateRicochet,
    Ricochet,
    NotPierced,
    Pierced,
    CriticalHit,
    PiercedDeviceDamaged,
}
