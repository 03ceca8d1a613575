/*
 * The columns shown in a team table, from player to experience.
 */
using System.Text.Json;
using WoTFileReader.Replay;
namespace WoTFileReader.Storage;
public enum TeamColumn { Player, Damage, Assist, Blocked, Kills, Xp }
