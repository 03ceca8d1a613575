namespace WoTFileReader.Replay;

/// <summary>
/// One event of a battle at a given time: its kind, its target and an amount.
/// </summary>
public readonly record struct BattleEvent(float Time, BattleEventKind Kind, int Target, int Amount);

/// <summary>The assist and blocked totals of a battle.</summary>
public readonly record struct AssistTotals(int Assist, int Blocked);
