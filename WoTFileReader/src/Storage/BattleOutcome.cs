/*
 * Battle outcomes, where the zero value Unknown is the default.
 */
namespace WoTFileReader.Storage;
public enum BattleOutcome
{
    Unknown,
    Victory,
    Defeat,
    Draw,
}
