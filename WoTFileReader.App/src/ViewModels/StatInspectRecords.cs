/*
 * Declares two sealed positional records with value equality: a replay's gun and string-keyed
 * armor collisions, and one battle row.
 */
#nullable disable
namespace WoTFileReader.App.ViewModels;

using System.Collections.Generic;
using WoTFileReader.Armor;
using WoTFileReader.Replay;
public sealed record ReplayScopeData(OwnGunData Gun, IReadOnlyDictionary<string,ArmorCollision> Armor);
/// <summary>
/// Every column except ReplayId is held as a string.
/// </summary>
public sealed record StatBattleRow(long ReplayId,string Date,string Map,string Vehicle,string Outcome,string Damage);
