using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using System.Text.Json;
using WoTFileReader.ReplayData;

namespace WoTFileReader.Replay;

/// <summary>
/// Builds the movement of one replay: the vehicles from the first JSON block, their tracks from the position
/// packets, and whatever the packet readers find that <see cref="ReplayParts"/> asks for.
/// </summary>
public static class ReplayMovementReader
{
    // Position packet: [i32 entity][i32 vehicle][f32 x, y, z][f32 error x, y, z][f32 yaw, pitch, roll][u8 volatile].
    private const uint PositionPacket = 10;
    /// <summary>
    /// The layout adds up to 45 bytes, but only bytes 0 to 43 are read, up to roll. The trailing
    /// volatile byte is not required.
    /// </summary>
    private const int PositionLength = 44;
    private const uint MethodPacket = 8;
    /// <summary>
    /// The last four header bytes, at offset 8, hold the length of the arguments that follow the
    /// header.
    /// </summary>
    private const int MethodHeader = 12;
    // Arena update kind 3 carries the pickled (period, end time, length, info).
    private const byte PeriodUpdate = 3;

    // Device bits of the crits value, in the results' order; the chassis and the gun (null) are
    // reported per shot instead.
    private static readonly CritPart?[] Devices =
        [CritPart.Engine, CritPart.AmmoBay, CritPart.FuelTank, CritPart.Radio, null, null, CritPart.TurretRotator, CritPart.SurveyingDevice];
    /// <summary>
    /// Crew bits 24 to 28, in this order.
    /// </summary>
    private static readonly CritPart[] Crew =
        [CritPart.Commander, CritPart.Driver, CritPart.Radioman, CritPart.Gunner, CritPart.Loader];

    public static ReplayMovement Read(ReplayStream stream, Func<int, string?>? tagOf, ReplayParts parts)
    {
        // FromOwnedBytes rejects files with no blocks, so block 0, the overview, always exists.
        var overview = JsonSerializer.Deserialize(stream.Blocks[0].Span, ReplayJsonContext.Default.ReplayOverview)
            ?? throw new InvalidDataException(Localization.Tr.L("Block 1 ist leer"));
        // Packets() walks the stream anew on each enumeration, so every reader below can take the
        // same sequence.
        var packets = stream.Packets();

        // The header vehicles are keyed by entity id; the recorder is the one with the player's name.
        var vehicles = new List<ReplayVehicle>();
        // Keys that are not numbers are skipped. A max health of 0 or less becomes null, to be
        // filled from the stream below.
        foreach (var (key, v) in overview.Vehicles ?? [])
            if (int.TryParse(key, out var id))
                vehicles.Add(new ReplayVehicle(id, v.name ?? "", v.clanAbbrev ?? "", v.team, v.vehicleType ?? "",
                    v.name == overview.PlayerName, v.maxHealth > 0 ? v.maxHealth : null));
        var headerIds = vehicles.Select(v => v.EntityId).ToHashSet();
        // Entities seen in the stream but not in the header join as non-recorders with team 0 and
        // an empty clan.
        foreach (var (id, (name, tank)) in TankSpawnReader.ReadUnlisted(stream, headerIds))
            vehicles.Add(new ReplayVehicle(id, name, "", 0, tagOf?.Invoke(tank) ?? "", false, null, true));
        // ids covers header and stream vehicles. headerIds covers the header ones only.
        var ids = vehicles.Select(v => v.EntityId).ToHashSet();
        // The extra health walk over the stream only happens when some vehicle still lacks a max
        // health.
        if (vehicles.Any(v => v.MaxHealth is null))
        {
            var health = TankSpawnReader.ReadHealth(stream, ids);
            for (var i = 0; i < vehicles.Count; i++)
                if (vehicles[i].MaxHealth is null && health.GetValueOrDefault(vehicles[i].EntityId).Max is { } max)
                    vehicles[i] = vehicles[i] with { MaxHealth = max };
        }
        // Vehicles whose max health stayed unknown are left out of this map.
        var maxHealth = vehicles.Where(v => v.MaxHealth is not null).ToDictionary(v => v.EntityId, v => v.MaxHealth!.Value);
        // Null when no header name equals the player name. The recorder-dependent steps below then
        // treat every vehicle as foreign.
        var recorder = vehicles.FirstOrDefault(v => v.IsRecorder);

        // Positions come first: death notices, minimap positions, lives and spotting all work on
        // these samples.
        var (samples, periods, duration) = readPositions(packets, ids);
        var events = ReplayEventReader.Read(stream, ids, maxHealth, headerIds);
        if (parts.HasFlag(ReplayParts.DeathNotices))
            addSorted(events, DeathNoticeReader.Missing(DeathNoticeReader.Read(packets, ids), events));
        // Must follow the death notices, because samples after a death are dropped using the
        // events. The dropping only runs when ReadInto reports true.
        if (parts.HasFlag(ReplayParts.MinimapPositions)
            && MinimapPositionReader.ReadInto(samples, packets, [.. vehicles.Where(v => !v.FromStream).Select(v => v.EntityId)]))
            MinimapPositionReader.DropAfterDeaths(samples, events);

        // Each vehicle's name and its fake name, without empty or repeated ones, as UTF-8 bytes
        // for matching in the stream.
        var names = vehicles.ToDictionary(v => v.EntityId,
            v => (IReadOnlyList<byte[]>)[.. new[] { v.Name, overview.Vehicles?.GetValueOrDefault(v.EntityId.ToString())?.fakeName }
                .Where(n => !string.IsNullOrEmpty(n)).Distinct().Select(n => Encoding.UTF8.GetBytes(n!))]);
        var spawns = TankSpawnReader.Read(stream, names, new Dictionary<int, IReadOnlySet<int>>());
        // Any entity spawning more than once marks the whole battle as one with respawns.
        var respawnBattle = spawns.Values.Any(s => s.Count > 1);
        var deaths = new Dictionary<int, IReadOnlyList<DeadInterval>>();
        // Lives are computed after the minimap positions are merged, so those samples count too.
        foreach (var group in events.Where(e => e.Kind == ReplayEventKind.Destroyed).GroupBy(e => e.Target))
            deaths[group.Key] = VehicleLives.Compute(samples.GetValueOrDefault(group.Key) ?? [],
                [.. group.Select(e => e.Time)], spawns.GetValueOrDefault(group.Key) ?? [], respawnBattle);

        var byId = vehicles.ToDictionary(v => v.EntityId);
        // Only entities with at least one sample and a known vehicle get a track.
        var tracks = samples.Where(s => s.Value.Count > 0 && byId.ContainsKey(s.Key))
            .Select(s => new VehicleTrack(s.Key, byId[s.Key], s.Value)).ToList();
        // Without a recorder, every track is considered. Otherwise only the other teams' tracks
        // are.
        if (parts.HasFlag(ReplayParts.Spotting))
            addSorted(events, ReplayEventReader.Spotting(
                tracks.Where(t => recorder is null || t.Vehicle.Team != recorder.Team), events, duration));

        var movement = new ReplayMovement(overview.MapName ?? "", overview.GameplayID ?? "", overview.PlayerName ?? "",
            duration, vehicles, tracks, events, spawns, deaths,
            ClientVersion: overview.ClientVersion,
            Periods: periods,
            BaseCaptures: BaseCaptureReader.Read(packets));
        if (parts.HasFlag(ReplayParts.Impacts))
            movement = movement with { Impacts = ShotImpactReader.Read(packets, ids) };
        if (parts.HasFlag(ReplayParts.ShotResults))
            movement = movement with { ShotResults = ShotResultReader.Read(packets, ids, headerIds) };
        if (parts.HasFlag(ReplayParts.Chat))
            movement = movement with { Chat = BattleChatReader.Read(packets, vehicles, id => id == (int)id && ids.Contains((int)id), overview.ClientVersion ?? "") };
        if (parts.HasFlag(ReplayParts.SeenHealth))
            movement = movement with { SeenHealth = TankSpawnReader.ReadSeenHealth(packets, maxHealth)
                .ToDictionary(h => h.Key, h => (IReadOnlyList<(float Time, int Health)>)h.Value) };
        // The results block is only read when present. Otherwise ResultDamage and ResultCrits stay
        // null.
        if (parts.HasFlag(ReplayParts.ResultDamage) && stream.Blocks.Count > 1)
            movement = withResults(movement, stream.Blocks[1].Span);
        if (parts.HasFlag(ReplayParts.RecorderDetails))
            movement = withRecorderDetails(movement, packets, recorder, ids, headerIds);
        return movement;
    }

    /// <summary>
    /// The position of every known vehicle, the arena period changes and the last packet time, in one walk.
    /// </summary>
    private static (Dictionary<int, List<PositionSample>>, List<ArenaPeriodChange>, float) readPositions(
        IEnumerable<ReplayPacket> packets, IReadOnlySet<int> vehicles)
    {
        var samples = new Dictionary<int, List<PositionSample>>();
        var periods = new List<ArenaPeriodChange>();
        float last = 0;
        foreach (var packet in packets)
        {
            // The duration is the largest packet time, not the last one, so an out-of-order packet
            // cannot shorten it.
            last = Math.Max(last, packet.Time);
            var data = packet.Payload.Span;
            // Period changes arrive as method packets, so they are checked before the position
            // filter skips them.
            if (packet.Type == MethodPacket && readPeriod(packet.Time, data) is { } period)
                periods.Add(period);
            if (packet.Type != PositionPacket || data.Length < PositionLength) continue;
            var entity = BinaryPrimitives.ReadInt32LittleEndian(data);
            if (!vehicles.Contains(entity)) continue;
            var position = new Vector3(at(data, 8), at(data, 12), at(data, 16));
            // Samples with a NaN or infinite coordinate are dropped.
            if (!float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z)) continue;
            if (!samples.TryGetValue(entity, out var track)) samples[entity] = track = [];
            track.Add(new PositionSample(packet.Time, position, at(data, 32), at(data, 36), at(data, 40)));
        }
        // Sorted by time for the readers downstream. The sort is not stable, so samples with equal
        // times may swap.
        foreach (var track in samples.Values)
            track.Sort((a, b) => a.Time.CompareTo(b.Time));
        return (samples, periods, last);
    }

    private static float at(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadSingleLittleEndian(data[offset..]);

    /// <summary>
    /// An arena period update: a method call whose arguments are the kind, the pickle length and the pickled
    /// (period, end time, length, info); null for any other call.
    /// </summary>
    private static ArenaPeriodChange? readPeriod(float time, ReadOnlySpan<byte> payload)
    {
        // The int at offset 8 must equal the argument length. For example, a 40-byte payload needs
        // 28 there.
        if (payload.Length < MethodHeader + 4
            || BinaryPrimitives.ReadInt32LittleEndian(payload[8..]) != payload.Length - MethodHeader)
            return null;
        var args = payload[MethodHeader..];
        // args[1] must equal the pickle length. Being one byte, it never matches a pickle over 255
        // bytes. For example, 30 argument bytes need 28.
        if (args[0] != PeriodUpdate || args[1] != args.Length - 2) return null;
        try
        {
            // Element 2 becomes the period length as a float. The end time in element 1 is not
            // kept.
            if (PickleReader.Load(args[2..]) is object[] { Length: >= 3 } tuple && tuple[0] is long period
                && period is >= (long)ArenaPeriod.Waiting and <= (long)ArenaPeriod.AfterBattle
                && tuple[2] is double or long)
                return new ArenaPeriodChange(time, (ArenaPeriod)period, Convert.ToSingle(tuple[2]));
        }
        catch (InvalidDataException)
        {
            // another call of the same shape
        }
        return null;
    }

    /// <summary>
    /// The recorder's damage and critical hits per enemy, from the personal details of the battle results.
    /// </summary>
    private static ReplayMovement withResults(ReplayMovement movement, ReadOnlySpan<byte> json)
    {
        // Without personal results the movement comes back unchanged.
        if (ExtractReplayData.parseBattleResult(json)?.personal is not { } personal) return movement;
        var damage = new Dictionary<int, int>();
        var crits = new Dictionary<int, long>();
        foreach (var (key, tank) in personal)
        {
            // The avatar entry and anything without an object of details is skipped.
            if (key == "avatar" || tank.ValueKind != JsonValueKind.Object
                || !tank.TryGetProperty("details", out var details) || details.ValueKind != JsonValueKind.Object)
                continue;
            // Keys read "(entity, index)".
            foreach (var enemy in details.EnumerateObject())
            {
                // For example, "(12345, 0)" gives entity 12345. Damage against one entity adds up
                // over all keys and vehicles.
                if (!int.TryParse(enemy.Name.TrimStart('(').Split(',')[0], out var entity)) continue;
                if (enemy.Value.TryGetProperty("damageDealt", out var dealt) && dealt.TryGetInt32(out var amount))
                    damage[entity] = damage.GetValueOrDefault(entity) + amount;
                // Crit masks of one entity are OR-ed together. A zero mask leaves no entry.
                if (enemy.Value.TryGetProperty("crits", out var mask) && mask.TryGetInt64(out var bits) && bits != 0)
                    crits[entity] = crits.GetValueOrDefault(entity) | bits;
            }
        }
        return movement with
        {
            ResultDamage = damage,
            ResultCrits = crits.ToDictionary(c => c.Key, c => new EnemyCrits(critParts(c.Value))),
        };
    }

    /// <summary>
    /// The crits value holds the destroyed devices in bits 0–11, the damaged ones in bits 12–23 and the
    /// destroyed crew in bits 24–31.
    /// </summary>
    private static List<CritPart> critParts(long mask)
    {
        var parts = new List<CritPart>();
        // Damaged bits are folded onto the destroyed ones, so a device is listed once either way.
        // For example, mask 0x1000, a damaged engine, gives 0x001 and so Engine. Only bits 0 to 7
        // are checked, and the null slots 4 and 5 are skipped.
        var devices = (mask | mask >> 12) & 0xFFF;
        for (var i = 0; i < Devices.Length; i++)
            if ((devices & 1L << i) != 0 && Devices[i] is { } device)
                parts.Add(device);
        for (var i = 0; i < Crew.Length; i++)
            if ((mask >> 24 & 1L << i) != 0)
                parts.Add(Crew[i]);
        return parts;
    }

    /// <summary>
    /// What the recorder saw and ran: aim and camera, the viewpoints and aims after its death, its own
    /// vehicle, the HUD readings, and the designator marks that need all of these.
    /// </summary>
    private static ReplayMovement withRecorderDetails(ReplayMovement movement, IEnumerable<ReplayPacket> packets,
        ReplayVehicle? recorder, IReadOnlySet<int> ids, IReadOnlySet<int> headerIds)
    {
        // Entity 0 stands for the recorder when none was found.
        var own = recorder?.EntityId ?? 0;
        var view = PlayerView.Read(packets);
        if (view is not null)
        {
            // The time of the recorder's first destruction, or null if it never died.
            float? died = movement.EventList.FirstOrDefault(e => e.Kind == ReplayEventKind.Destroyed && e.Target == own)?.Time;
            var allies = movement.Vehicles.Where(v => v.Team == recorder?.Team && v.EntityId != own).Select(v => v.EntityId).ToList();
            // The viewpoints are stored on view before the Observed reader takes them below.
            view.Viewpoints = ViewpointReader.Read(packets, [.. headerIds], allies, died);
            view.RemoteAims = RemoteAimReader.Read(packets, [.. headerIds], died);
        }
        movement = movement with
        {
            View = view,
            GunReloads = GunReloadReader.Read(packets),
            OwnVehicle = OwnVehicleReader.Read(packets, own),
            BattleEvents = BattleEventReader.Read(packets, own, ids),
            GunTemperatures = GunTemperatureReader.Read(packets),
            DualGunCharges = DualGunChargeReader.Read(packets),
            BattleFury = BattleFuryReader.Read(packets),
            ShotCharges = ShotChargeReader.Read(packets),
            KeyMap = EntityKeyMap.Read(packets, ids),
            Ranges = VisionRangeReader.ReadArena(packets),
            ViewRange = VisionRangeReader.ReadOwn(packets),
            Observed = ObservedVehicleReader.Read(packets, view?.Viewpoints ?? [], own),
        };
        // Read last, because it needs the movement with all the other details already set.
        return movement with { DesignatorMarks = DesignatorMarkReader.Read(packets, movement) };
    }

    private static void addSorted(List<ReplayEvent> events, IEnumerable<ReplayEvent> added)
    {
        events.AddRange(added);
        // Sorted by time. The sort is not stable, so events with equal times may change their
        // order.
        events.Sort((a, b) => a.Time.CompareTo(b.Time));
    }
}
