/*
 * Enumerations for consumable state and for which data a heat map shows and how it is drawn.
 */
using WoTFileReader.GameData;
namespace WoTFileReader.Replay;
public enum ConsumableCondition { Ready, Cooling, Used, Unavailable }
public enum HeatLayer
{
    Presence,
    Deaths,
    Shots,
    DamageTaken,
    DamageDealt,
}
public enum HeatDisplay
{
    Smooth,
    Cells,
    LargeCells,
}
