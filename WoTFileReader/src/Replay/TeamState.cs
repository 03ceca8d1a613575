namespace WoTFileReader.Replay;

/// <summary>Ein Mitglied eines Teams: sein Fahrzeug sowie sein Leben, soweit bekannt.</summary>
public sealed record TeamMember(ReplayVehicle Vehicle, bool Alive, int? Health, int? MaxHealth);

/// <summary>
/// Der Zustand eines Teams: seine Mitglieder, Lebenspunkte, höchste Lebenspunkte und Abschüsse.
/// </summary>
public sealed record TeamState(IReadOnlyList<TeamMember> Members, int Health, int MaxHealth, int Kills);
