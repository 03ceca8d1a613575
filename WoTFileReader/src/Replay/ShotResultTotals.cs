/*
 * Carries eight plain counters with no logic of its own: each init property is set from its
 * positional parameter, so values such as Pierced or Fires are only what the constructing code
 * passes in.
 */
namespace WoTFileReader.Replay;

/// <summary>Counts of a shot's hits by outcome and by effect.</summary>
public readonly record struct ShotResultTotals(
    int Hits, int Pierced, int Ricochets, int NotPierced, int NoArmorHit,
    int Chassis, int Modules, int Fires) {
    public int Hits { get; init; } = Hits;
    public int Pierced { get; init; } = Pierced;
    public int Ricochets { get; init; } = Ricochets;
    public int NotPierced { get; init; } = NotPierced;
    public int NoArmorHit { get; init; } = NoArmorHit;
    public int Chassis { get; init; } = Chassis;
    public int Modules { get; init; } = Modules;
    public int Fires { get; init; } = Fires;
}
