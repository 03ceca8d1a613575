/*
 * Four results for a single shot, including one where no armor was hit.
 */
namespace WoTFileReader.Replay;
public enum ShotOutcome
{
    Pierced,
    Ricochet,
    NotPierced,
    NoArmorHit,
}
