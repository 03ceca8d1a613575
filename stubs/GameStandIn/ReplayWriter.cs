// Stand-in for the game's replay recorder: writes *.wotreplay files in the game's container format (magic, JSON block 1
// "overview", JSON block 2 "battle results", then the chained-Blowfish-encrypted zlib packet stream) holding made-up
// but consistent 2 v 2 battles on the stand-in map "99_standin" (a square from -200 to 200 in x and z).
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using WoTFileReader.Replay;

namespace GameStandIn;

public static class ReplayWriter
{
	const uint Magic = 0x11343212;
	static readonly byte[] Key = [0xDE, 0x72, 0xBE, 0xA0, 0xDE, 0x04, 0xBE, 0xB1, 0xDE, 0xFE, 0xBE, 0xEF, 0xDE, 0xAD, 0xBE, 0xEF];

	// Packet types, and the method ids of the calls: the readers group calls by (id, length) and know no numbers,
	// so any id works as long as each kind keeps its own.
	const uint EntityCreatePacket = 5, MethodPacket = 8, PositionPacket = 10, ChatPacket = 0x23;
	const uint HealthChanged = 11, DamageFromShot = 12, ShowTracer = 21, StopTracer = 22, ShotResults = 23, UpdateArena = 24;
	const byte PeriodUpdate = 3, VehicleKilledUpdate = 6;

	/// <summary>The avatar's entity id: never one of the vehicles in block 1.</summary>
	public const int Avatar = 1000;
	public const string MapName = "99_standin";
	/// <summary>Countdown until 30 s, battle until <see cref="BattleEnd"/>, when the stream ends.</summary>
	public const float BattleStart = 30, BattleEnd = 110, PositionStep = 0.5f;
	/// <summary>Every shot lands this long after it was fired: shot end, impact, damage and shot result.</summary>
	public const float Flight = 0.3f;
	/// <summary>In a battle with a second tank, the recorder comes back in it at this time.</summary>
	public const float Respawn = 75;
	const float DriveFrom = 31, Speed = 6, ShotDamage = 350;
	static readonly DateTime FirstBattle = new(2025, 12, 13, 20, 15, 0);

	public sealed record Tank(string Tag, int TypeCompDescr, int MaxHealth);
	/// <summary>TypeCompDescr = (list id 99 &lt;&lt; 8) + (nation index &lt;&lt; 4) + 1, nation order ussr 0, germany 1.</summary>
	public static readonly Tank Heavy = new("germany:G99_StandIn_Heavy", (99 << 8) + (1 << 4) + 1, 1400);
	public static readonly Tank Medium = new("ussr:R99_StandIn_Medium", (99 << 8) + (0 << 4) + 1, 950);

	public sealed record Player(int Entity, long Account, string Name, int Team, Tank Tank, Vector2 Start, Vector2 Goal);
	/// <summary>One shot; every shot hits. Old/New are the target's health before and after.</summary>
	public sealed record Hit(float Time, int Shooter, int Target, int ShotId, int Old, int New);

	/// <summary>
	/// Battle <paramref name="Index"/>: even ones are victories of the recorder (Stand_In, entity 1001, team 1) in the
	/// heavy tank, odd ones defeats in the medium tank (the recorder dies), each two days after the one before.
	/// With <paramref name="SecondTank"/> (made for a defeat) the recorder comes back after its death in that tank at
	/// <see cref="Respawn"/>, stays at its wreck's spot with no more hits, and the battle ends by time.
	/// </summary>
	public sealed record Battle(int Index, bool Victory, DateTime Date, Player[] Players, IReadOnlyList<Hit> Hits, Tank? SecondTank = null)
	{
		public Player Recorder => Players[0];
		public string FileName => $"{Date:yyyyMMdd_HHmm}_{Recorder.Tank.Tag.Replace(':', '-')}_{MapName}.wotreplay";
		public float? Death(int entity) => Hits.FirstOrDefault(h => h.Target == entity && h.New == 0)?.Time + Flight;
		public int Dealt(int entity, int? target = null) => Hits.Where(h => h.Shooter == entity && (target ?? h.Target) == h.Target).Sum(h => h.Old - h.New);
		public int Received(int entity, int? shooter = null) => Hits.Where(h => h.Target == entity && (shooter ?? h.Shooter) == h.Shooter).Sum(h => h.Old - h.New);
		public int Kills(int entity) => Hits.Count(h => h.Shooter == entity && h.New == 0);
		public int Spotted(int entity) => Hits.Where(h => h.Shooter == entity).Select(h => h.Target).Distinct().Count();
		public int Damaged(int entity) => Hits.Where(h => h.Shooter == entity && h.New < h.Old).Select(h => h.Target).Distinct().Count();
		public int Shots(int entity, int? target = null) => Hits.Count(h => h.Shooter == entity && (target ?? h.Target) == h.Target);

		/// <summary>
		/// Where the vehicle is: it waits at its spawn until 31 s, then drives straight to its goal at 6 m/s and
		/// stops there; a destroyed vehicle stays where it died. y is on <see cref="Height"/>.
		/// </summary>
		public Vector3 Position(Player player, float time)
		{
			float until = Math.Min(time, Death(player.Entity) ?? float.MaxValue);
			var way = player.Goal - player.Start;
			var at = player.Start + Vector2.Normalize(way) * Math.Clamp((until - DriveFrom) * Speed, 0, way.Length());
			return new Vector3(at.X, Height(at.X, at.Y), at.Y);
		}
	}

	/// <summary>
	/// The ground height (m) of the stand-in map at (x, z): gentle waves of ±4 m around 20 m. The positions lie on it, so
	/// the terrain stand-in writes its height map from the same function.
	/// </summary>
	public static float Height(float x, float z) => 20 + 4 * MathF.Sin(x / 40) * MathF.Cos(z / 40);

	public static IReadOnlyList<string> WriteBattles(string folder, int count)
	{
		Directory.CreateDirectory(folder);
		return Enumerable.Range(0, count).Select(i => WriteBattle(Path.Combine(folder, Plan(i).FileName), i)).ToList();
	}

	/// <summary>
	/// Writes battle <paramref name="index"/>; unfinished, the file has block 1 only (block count 1). With
	/// <paramref name="secondTank"/> (for an odd index) the recorder drives a second tank, see <see cref="Battle"/>.
	/// </summary>
	public static string WriteBattle(string path, int index, bool finished = true, bool secondTank = false)
	{
		var battle = Plan(index, secondTank);
		byte[][] blocks = finished ? [Overview(battle), Results(battle)] : [Overview(battle)];
		File.WriteAllBytes(path, Container(blocks, Packets(battle).SelectMany(p => p.ToBytes()).ToArray()));
		return path;
	}

	public static Battle Plan(int index, bool secondTank = false)
	{
		bool victory = index % 2 == 0;
		Player[] players = [
			new(1001, 500000001, "Stand_In", 1, victory ? Heavy : Medium, new(-170, -120), new(-50, 0)),
			new(1002, 500000002, "Ally_One", 1, victory ? Medium : Heavy, new(-120, -170), new(0, -50)),
			new(1003, 500000003, "Enemy_One", 2, Medium, new(170, 120), new(50, 0)),
			new(1004, 500000004, "Enemy_Two", 2, Heavy, new(120, 170), new(0, 50))];
		// (time, shooter, target): a victory kills 1003 (third hit at 60 s) and 1004 (fourth hit at 100 s), a defeat
		// kills the recorder (65 s) and 1002 (100 s).
		(float, int, int)[] shots = victory
			? [(40, 1001, 1003), (45, 1003, 1001), (50, 1001, 1003), (60, 1001, 1003), (70, 1001, 1004), (80, 1001, 1004), (90, 1002, 1004), (100, 1002, 1004)]
			: [(40, 1001, 1003), (45, 1003, 1001), (50, 1001, 1003), (55, 1003, 1001), (65, 1003, 1001), (70, 1004, 1002), (80, 1004, 1002), (90, 1003, 1002), (100, 1004, 1002)];
		var health = players.ToDictionary(p => p.Entity, p => p.Tank.MaxHealth);
		var hits = new List<Hit>();
		foreach (var (time, shooter, target) in shots)
		{
			int old = health[target];
			health[target] = (int)Math.Max(0, old - ShotDamage);
			// Shot ids are unique and never a vehicle id.
			hits.Add(new Hit(time, shooter, target, 7001 + hits.Count, old, health[target]));
		}
		return new Battle(index, victory, FirstBattle.AddDays(2 * index), players, hits, secondTank ? (victory ? Medium : Heavy) : null);
	}

	// ---------------------------------------------------------------- JSON blocks

	static byte[] Overview(Battle b) => JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
	{
		["playerName"] = b.Recorder.Name, ["playerID"] = b.Recorder.Account,
		["playerVehicle"] = b.Recorder.Tank.Tag.Replace(':', '-'), ["mapName"] = MapName, ["mapDisplayName"] = "Stand-in Field",
		["gameplayID"] = "ctf", ["battleType"] = 1, ["dateTime"] = b.Date.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture),
		["hasMods"] = false, ["serverName"] = "Stand-in", ["clientVersionFromExe"] = "1.25.0.0",
		["clientVersionFromXml"] = "v.1.25.0.0 #1000", ["regionCode"] = "EU",
		["vehicles"] = b.Players.ToDictionary(p => p.Entity.ToString(), p => new
		{
			vehicleType = p.Tank.Tag, name = p.Name, fakeName = p.Name, clanAbbrev = p.Team == 1 ? "STND" : "FOE",
			team = p.Team, maxHealth = p.Tank.MaxHealth, isAlive = 1, isTeamKiller = 0,
			personalMissionIDs = p == b.Recorder ? new[] { 1 } : [],
		}),
	});

	/// <summary>
	/// [battle result, vehicles after the battle, frags]; the numbers follow from the battle's hits. A second tank of
	/// the recorder gets its own entries (index 1) in vehicles and personal, from a life without hits.
	/// </summary>
	static byte[] Results(Battle b)
	{
		int duration = (int)(BattleEnd - BattleStart);
		int lifeTime(Player p) => (int)((b.Death(p.Entity) ?? BattleEnd) - BattleStart);
		int mileage(Player p) => (int)Vector3.Distance(b.Position(p, 0), b.Position(p, BattleEnd));
		// l is the battle with the hits of one tank's life only: the whole battle, or none for a second tank.
		int xp(Battle l, Player p) => l.Dealt(p.Entity) / 2 + 100 * l.Kills(p.Entity) + (b.Victory == (p.Team == 1) ? 200 : 50);
		int[] achievements(Player p) => p == b.Recorder && b.Victory ? [1] : [];
		var enemies = b.Players.Where(p => p.Team != b.Recorder.Team).ToList();
		var r = b.Recorder;
		var later = b with { Hits = [] };
		int afterRespawn = (int)(BattleEnd - Respawn);
		int dealt = b.Dealt(r.Entity), shots = b.Shots(r.Entity);
		object vehicle(Battle l, Player p, Tank tank, int index, int lifeTime, int mileage) => new
		{
			accountDBID = p.Account, team = p.Team, typeCompDescr = tank.TypeCompDescr, damageDealt = l.Dealt(p.Entity),
			damageAssistedRadio = 0, damageAssistedTrack = 0, damageAssistedStun = 0, damageBlockedByArmor = 0,
			damageReceived = l.Received(p.Entity), kills = l.Kills(p.Entity), spotted = l.Spotted(p.Entity),
			shots = l.Shots(p.Entity), directEnemyHits = l.Shots(p.Entity), piercingEnemyHits = l.Shots(p.Entity),
			xp = xp(l, p), credits = 30 * xp(l, p), capturePoints = 0, droppedCapturePoints = 0, mileage,
			lifeTime, health = tank.MaxHealth - l.Received(p.Entity), deathReason = l.Death(p.Entity) is null ? -1 : 0,
			index, deathCount = l.Death(p.Entity) is null ? 0 : 1, achievements = index == 0 ? achievements(p) : [],
		};
		object own(Battle l, Tank tank, int index, int lifeTime, int mileage) => new
		{
			typeCompDescr = tank.TypeCompDescr, index, xp = xp(l, r), originalXP = xp(l, r), freeXP = xp(l, r) / 20,
			credits = 30 * xp(l, r), originalCredits = 30 * xp(l, r), autoRepairCost = 10 * l.Received(r.Entity),
			autoLoadCost = new[] { 400 * l.Shots(r.Entity), 0 }, autoEquipCost = new[] { 0, 0 }, shots = l.Shots(r.Entity),
			directEnemyHits = l.Shots(r.Entity), piercings = l.Shots(r.Entity), damageDealt = l.Dealt(r.Entity),
			damageReceived = l.Received(r.Entity), damageBlockedByArmor = 0, kills = l.Kills(r.Entity), spotted = l.Spotted(r.Entity),
			damaged = l.Damaged(r.Entity), damageAssistedRadio = 0, mileage, lifeTime, deathReason = l.Death(r.Entity) is null ? -1 : 0,
			deathCount = l.Death(r.Entity) is null ? 0 : 1,
			markOfMastery = b.Victory ? 2 : 0, marksOnGun = 1, isPremium = false, achievements = b.Victory ? new[] { 1, 2 } : [],
			details = enemies.ToDictionary(e => $"({e.Entity}, 0)", e => new
			{
				spotted = l.Shots(r.Entity, e.Entity) > 0 ? 1 : 0, damageDealt = l.Dealt(r.Entity, e.Entity), directHits = l.Shots(r.Entity, e.Entity),
				piercings = l.Shots(r.Entity, e.Entity), crits = 0, fire = 0,
				targetKills = l.Hits.Count(h => h.Shooter == r.Entity && h.Target == e.Entity && h.New == 0),
				damageAssistedRadio = 0, damageReceived = l.Received(r.Entity, e.Entity), damageBlockedByArmor = 0, damageRamming = 0,
			}),
		};
		// The mission regular_1_1_1 asks for 1500 damage: only the victories (1650) reach it, and only they carry its progress.
		bool completed = dealt >= 1500;
		int completedBefore = (b.Index + 1) / 2;
		var result = new
		{
			arenaUniqueID = 1234567890123456L + b.Index,
			common = new
			{
				winnerTeam = b.Victory ? 1 : 2, duration, finishReason = b.SecondTank is null ? 1 : 3, bonusType = 1, guiType = 1, arenaTypeID = 99,
				arenaCreateTime = new DateTimeOffset(b.Date, TimeSpan.Zero).ToUnixTimeSeconds(),
			},
			players = b.Players.ToDictionary(p => p.Account.ToString(), p => new { realName = p.Name, name = p.Name, clanAbbrev = p.Team == 1 ? "STND" : "FOE", team = p.Team }),
			vehicles = b.Players.ToDictionary(p => p.Entity.ToString(), p => p == r && b.SecondTank is { } second
				? new[] { vehicle(b, p, p.Tank, 0, lifeTime(p), mileage(p)), vehicle(later, p, second, 1, afterRespawn, 0) }
				: new[] { vehicle(b, p, p.Tank, 0, lifeTime(p), mileage(p)) }),
			personal = new Dictionary<string, object>
			{
				[r.Tank.TypeCompDescr.ToString()] = own(b, r.Tank, 0, lifeTime(r), mileage(r)),
				["avatar"] = new
				{
					questsProgress = completed ? new Dictionary<string, object?[]>
					{
						["regular_1_1_1_main"] = [null, new { battlesCount = b.Index, bonusCount = completedBefore },
							new { battlesCount = b.Index + 1, bonusCount = completedBefore + 1 }],
					} : new(),
					questTokensCount = new Dictionary<string, object>
					{
						["pm1:1:points"] = new { diff = completed ? 1 : 0, total = completedBefore + (completed ? 1 : 0) },
					},
				},
			},
		};
		if (b.SecondTank is { } tank)
			result.personal[tank.TypeCompDescr.ToString()] = own(later, tank, 1, afterRespawn, 0);
		var after = b.Players.ToDictionary(p => p.Entity.ToString(), p => new
		{
			vehicleType = p.Tank.Tag, name = p.Name, team = p.Team, maxHealth = p.Tank.MaxHealth,
			isAlive = b.Death(p.Entity) is null ? 1 : 0, clanAbbrev = p.Team == 1 ? "STND" : "FOE",
		});
		return JsonSerializer.SerializeToUtf8Bytes(new object[] { result, after, new { } });
	}

	// ---------------------------------------------------------------- packets

	/// <summary>One packet of the stream: <c>u32 payload length, u32 type, f32 time, payload</c>.</summary>
	public sealed record Packet(float Time, uint Type, byte[] Payload)
	{
		public byte[] ToBytes() => [.. le((uint)Payload.Length), .. le(Type), .. le(Time), .. Payload];
	}

	/// <summary>The battle's packets in time order (packets of one time keep the order they are made in).</summary>
	public static List<Packet> Packets(Battle b)
	{
		var packets = new List<Packet>
		{
			arena(0, PeriodUpdate, Pickle(2, (double)BattleStart, (double)BattleStart, null)),
			arena(BattleStart, PeriodUpdate, Pickle(3, BattleStart + 900.0, 900.0, null)),
			arena(BattleEnd, PeriodUpdate, Pickle(4, (double)BattleEnd, 0.0, null)),
			new(35, ChatPacket, text("<font color='#80D63A'>Stand_In</font>&nbsp;:<font color='#FFFFFF'>gl hf</font>")),
		};
		// The spawn reader finds the recorder's tanks only in a battle with a second tank.
		if (b.SecondTank is { } second)
			packets.AddRange([spawn(0, b.Recorder, b.Recorder.Tank), spawn(Respawn, b.Recorder, second)]);
		for (int step = 0; step * PositionStep <= BattleEnd; step++)
			foreach (var p in b.Players)
				packets.Add(new(step * PositionStep, PositionPacket, position(b, p, step * PositionStep)));
		foreach (var hit in b.Hits)
		{
			float landed = hit.Time + Flight;
			var origin = b.Position(b.Players.First(p => p.Entity == hit.Shooter), hit.Time) + new Vector3(0, 2, 0);
			// Each shot hits a little higher on the hull: a tank firing twice at the same standing target must not
			// repeat its velocity (three equal ones are dropped as an echo).
			var end = b.Position(b.Players.First(p => p.Entity == hit.Target), landed) + new Vector3(0, 0.8f + 0.05f * (hit.ShotId % 10), 0);
			// The flight takes Flight seconds, so the speed follows the distance.
			var velocity = (end - origin) / Flight;
			packets.Add(call(hit.Time, Avatar, ShowTracer, [.. le(hit.Shooter), .. le(hit.ShotId), 0, 0,
				.. le(origin.X), .. le(origin.Y), .. le(origin.Z), .. le(velocity.X), .. le(velocity.Y), .. le(velocity.Z),
				.. le(9.81f), .. le(720f), 0]));
			packets.Add(call(landed, Avatar, StopTracer, [.. le(hit.ShotId), .. le(end.X), .. le(end.Y), .. le(end.Z)]));
			// One 8-byte hit point: effect 4, component 1 (hull), start and end in 1/255 of the box; then effects
			// index, damage factor, last material is shield.
			packets.Add(call(landed, hit.Target, DamageFromShot, [.. le(hit.Shooter), 1, 4, 1, 128, 200, 40, 128, 100, 200, 1, 100, 0]));
			packets.Add(call(landed, hit.Target, HealthChanged, [.. le((short)hit.New), .. le((short)hit.Old), .. le(hit.Shooter), 0]));
			if (hit.Shooter == b.Recorder.Entity)
				packets.Add(call(landed, Avatar, ShotResults, [1, .. le(hit.Target), .. le(0x100010u | (hit.New == 0 ? 1u : 0))]));
			if (hit.New == 0)
				packets.Add(arena(landed, VehicleKilledUpdate, Pickle(hit.Target, hit.Shooter, 0, 0)));
		}
		return packets.OrderBy(p => p.Time).ToList();
	}

	/// <summary>Type 10: i32 entity, i32 vehicle (the same), f32 x y z, f32 error x y z (0), f32 yaw pitch roll, u8 volatile.</summary>
	static byte[] position(Battle b, Player p, float time)
	{
		var at = b.Position(p, time);
		var way = p.Goal - p.Start;
		// Yaw in radians from +Z toward +X; the tanks face their goal the whole battle. Pitch and roll stay 0.
		float yaw = MathF.Atan2(way.X, way.Y);
		return [.. le(p.Entity), .. le(p.Entity), .. le(at.X), .. le(at.Y), .. le(at.Z), .. new byte[12], .. le(yaw), .. le(0f), .. le(0f), 0];
	}

	/// <summary>
	/// Entity create (type 5): i32 entity, 4 bytes, the player's name behind its length byte, then the tank as u8 size 2,
	/// u8 (nation &lt;&lt; 4) | 1, u8 list id, then 4 bytes (under 60 bytes, so no health is read from it).
	/// </summary>
	static Packet spawn(float time, Player p, Tank tank) => new(time, EntityCreatePacket, [.. le(p.Entity), .. new byte[4],
		(byte)p.Name.Length, .. Encoding.ASCII.GetBytes(p.Name), 2, (byte)(tank.TypeCompDescr & 0xF0 | 1), (byte)(tank.TypeCompDescr >> 8), .. new byte[4]]);

	/// <summary>Method call (type 8): i32 entity, u32 method id, i32 argument length, arguments.</summary>
	static Packet call(float time, int entity, uint method, byte[] args) =>
		new(time, MethodPacket, [.. le(entity), .. le(method), .. le(args.Length), .. args]);

	/// <summary>An arena update on the avatar: u8 kind, u8 pickle length, pickle.</summary>
	static Packet arena(float time, byte kind, byte[] pickle) => call(time, Avatar, UpdateArena, [kind, (byte)pickle.Length, .. pickle]);

	static byte[] text(string html) => [.. le(Encoding.UTF8.GetByteCount(html)), .. Encoding.UTF8.GetBytes(html)];

	/// <summary>
	/// A tuple pickled with protocol 2 as the client's writes it: ints as K/M/J, doubles as G (big-endian), None as N,
	/// one to three items with TUPLE1-3, more after a MARK with TUPLE.
	/// </summary>
	public static byte[] Pickle(params object?[] items)
	{
		var o = new List<byte> { 0x80, 2 };
		if (items.Length is 0 or > 3) o.Add((byte)'(');
		foreach (var item in items)
			switch (item)
			{
				case null: o.Add((byte)'N'); break;
				case int i and >= 0 and <= 0xFF: o.AddRange([(byte)'K', (byte)i]); break;
				case int i and >= 0 and <= 0xFFFF: o.AddRange([(byte)'M', .. le((ushort)i)]); break;
				case int i: o.AddRange([(byte)'J', .. le(i)]); break;
				case double d:
					var bytes = new byte[8];
					BinaryPrimitives.WriteDoubleBigEndian(bytes, d);
					o.AddRange([(byte)'G', .. bytes]);
					break;
				default: throw new ArgumentException(item.GetType().Name);
			}
		o.Add((byte)(items.Length switch { 1 => 0x85, 2 => 0x86, 3 => 0x87, _ => 't' }));
		o.Add((byte)'.');
		return o.ToArray();
	}

	// ---------------------------------------------------------------- container

	/// <summary>Magic, block count, the blocks (i32 length + bytes), u32 packet bytes, u32 zlib bytes, the encrypted zlib stream.</summary>
	static byte[] Container(byte[][] blocks, byte[] packets)
	{
		var zipped = new MemoryStream();
		using (var zlib = new ZLibStream(zipped, CompressionLevel.Optimal, leaveOpen: true))
			zlib.Write(packets);
		int compressed = (int)zipped.Length;
		var data = new byte[(compressed + 7) / 8 * 8];
		zipped.GetBuffer().AsSpan(0, compressed).CopyTo(data);
		EncryptChained(data);
		return [.. le(Magic), .. le(blocks.Length), .. blocks.SelectMany(b => (byte[])[.. le(b.Length), .. b]),
			.. le(packets.Length), .. le(compressed), .. data];
	}

	/// <summary>
	/// Blowfish with the format's key on 8-byte blocks, each XORed with the previous plain block first
	/// (cipher[i] = E(plain[i] ^ plain[i-1]), plain[-1] = 0): what the reader's chained decryption undoes.
	/// </summary>
	public static void EncryptChained(Span<byte> data)
	{
		var blowfish = new Blowfish(Key);
		Span<byte> previous = stackalloc byte[8], block = stackalloc byte[8];
		for (int at = 0; at + 8 <= data.Length; at += 8)
		{
			var chunk = data.Slice(at, 8);
			for (int i = 0; i < 8; i++)
				block[i] = (byte)(chunk[i] ^ previous[i]);
			chunk.CopyTo(previous);
			blowfish.EncryptBlock(block);
			block.CopyTo(chunk);
		}
	}

	static byte[] le<T>(T value) where T : unmanaged
	{
		var bytes = new byte[Unsafe.SizeOf<T>()];
		// Little-endian, as on every machine .NET runs on here.
		MemoryMarshal.Write(bytes, in value);
		return bytes;
	}
}
