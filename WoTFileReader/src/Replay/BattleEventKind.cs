/*
 * Byte-sized codes for battle events, each given an explicit number rather than one implied by
 * position.
 */
using System.Collections.Immutable;
using System.Numerics;
namespace WoTFileReader.Replay;
public enum BattleEventKind : byte
{
    Spotted = 0,
    RadioAssist = 1,
    TrackAssist = 2,
    /// <summary>
    /// StunAssist = 11 comes before Tanking = 5, so declaration order and numeric order differ, and
    /// codes 3, 4 and 12 to 17 have no member.
    /// </summary>
    StunAssist = 11,
    Tanking = 5,
    Crit = 6,
    Damage = 7,
    Kill = 8,
    ReceivedCrit = 9,
    ReceivedDamage = 10,
    SmokeAssist = 18,
    InspireAssist = 19,
}
