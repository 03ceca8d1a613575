/*
 * A bit set of optional replay parts to read, where each named part adds one bit.
 */
using System;
namespace WoTFileReader.Replay;
[Flags]
public enum ReplayParts
{
    /// <summary>
    /// Zero means no optional parts beyond the basic data.
    /// </summary>
    Basic = 0,
    Turrets = 1,
    Spotting = 2,
    RecorderDetails = 4,
    ResultDamage = 8,
    DeathNotices = 16,
    MinimapPositions = 32,
    Impacts = 64,
    ShotResults = 128,
    Chat = 256,
    SeenHealth = 512,
    All = 895,
    /// <summary>
    /// 192 is 64 + 128, that is Impacts | ShotResults.
    /// </summary>
    Heat = 192,
}
