/*
 * Immutable records holding one player's per-battle statistics; PlayerTank derives display names
 * from its optional vehicle info.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using WoTFileReader.Localization;

namespace WoTFileReader.Storage;

/// <summary>
/// Every field defaults to zero, so callers set only known values.
/// </summary>
public record PlayerBattleExtras(
	int DamageReceived = 0,
	int Shots = 0,
	int DirectHits = 0,
	int Piercings = 0,
	int CapturePoints = 0,
	int DefensePoints = 0,
	int Mileage = 0,
	int LifeTime = 0,     	// time in seconds
	int DeathCount = 0);

public record PlayerTank(
	int TankId,
	VehicleInfo? Vehicle,
	int Index,
	int Damage,
	int Assist,
	int Blocked,
	int Kills,
	int Spotted,
	int Xp,
	int LifeTime,							//	in seconds
	int DeathCount,
	bool Survived)
{
	/// <summary>
	/// Without Vehicle, the name comes from Tr.L with TankId.
	/// </summary>
	public string Name => Vehicle?.Name ?? Tr.L("Panzer {0}", TankId);
	/// <summary>
	/// Falls back to Name when no short name exists.
	/// </summary>
	public string ShortName => Vehicle?.ShortName ?? Name;
}
