/*
 * Small enumerations used by the replay code for arena phase, camera mode, destructible kind, map
 * ping symbol, event kind and patch fit.
 */
namespace WoTFileReader.Replay;
/// <summary>
/// Numbering starts at 1, so Countdown is 2, Battle is 3 and AfterBattle is 4, and
/// default(ArenaPeriod), which is 0, has no name.
/// </summary>
public enum ArenaPeriod
{
    Waiting = 1,
    Countdown,
    Battle,
    AfterBattle,
}
public enum CameraViewMode
{
    Free,
    Player,
    ThirdPerson,
    Scope,
    None,
}
public enum DestructibleKind
{
    Module,
    Fragile,
    Column,
    Tree,
}
public enum PingSymbol
{
    Attention,
    Attack,
    Defend,
    Help,
    Reload,
    Support,
    TurnBack,
    Thanks,
    Going,
    Artillery,
    Waypoint,
    Generic,
    None,
}
public enum ReplayEventKind
{
    Shot,
    Damage,
    Destroyed,
    Spotted,
    Lost,
    Respawned,
}
/// <summary>
/// Unknown is the zero value, so an unset PatchFit reads as Unknown.
/// </summary>
public enum PatchFit
{
    Unknown,
    Apply,
    Revert,
    Unclear,
}
