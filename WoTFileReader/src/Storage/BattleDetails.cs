using System.Collections.Generic;
using System.Linq;
using WoTFileReader.ReplayData;

namespace WoTFileReader.Storage;

/// A complete replay entry: row from <c>replays</c> + per-vehicle rows
/// from <c>replay_players</c> + per-step outcomes from
/// <c>replay_missions</c> (limited to this replay's ID).
public record BattleDetails(
    long ReplayId,
    long ArenaUniqueId,
    string Map,
    string MapName,
    string DateTime,
    int Duration,
    int WinnerTeam,
    int FinishReason,
    int RecorderTeam,
    string Mode,
    string RecorderName,
    AchievementInfo Mastery,
    WoTFileReader.ReplayData.RecorderStats Recorder,
    string ServerName,
    string ClientVersion,
    IReadOnlyList<BattlePlayerRow> Players,
    IReadOnlyList<MissionInfo> Missions)
{
    /// <summary>
    /// Null when no player row is flagged as the recorder; if several are flagged, the first in
    /// list order is returned and the rest are ignored.
    /// </summary>
    public BattlePlayerRow? RecorderRow => Players.FirstOrDefault(p => p.IsRecorder);
}
