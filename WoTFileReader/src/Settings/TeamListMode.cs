/*
 * Display modes for the team list, from Off to Players.
 */
using System.Text.Json.Serialization;
namespace WoTFileReader.Settings;
public enum TeamListMode
{
    Off,
    Symbols,
    Tanks,
    TanksHealth,
    Players,
}
