namespace WoTFileReader.Storage;

/// <summary>
/// One row of the battle's player list, with the account's <see cref="Name"/>/<see
/// cref="Clan"/> when known.
/// </summary>
public record BattlePlayerRow(
    long VehicleId,
    long AccountDbid,
    int? TankId,
    string? Name,
    string? FakeName,
    string? Clan,
    int Team,
    VehicleInfo Vehicle,
    int Damage,
    int AssistRadio,
    int AssistTrack,
    int AssistStun,
    int Blocked,
    int Kills,
    int Spotted,
    int Xp,
    bool Survived,
    bool IsRecorder,
    IReadOnlyList<AchievementInfo> Achievements) {
    /// <summary>The battle-scoped extra values for this player.</summary>
    public PlayerBattleExtras Extras { get; init; } = new(0, 0, 0, 0, 0, 0, 0, 0, 0);

    /// <summary>The player's per-tank instances.</summary>
    public IReadOnlyList<PlayerTank> Tanks { get; init; } = [];

    /// <summary>This player runs more than one tank in the battle.</summary>
    public bool HasSeveralTanks => Tanks.Count > 1;
}
