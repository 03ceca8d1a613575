/*
 * Builds the HUD state of the replay 3D view: the panel, reload, heat and gun notes of the shown
 * vehicle, plus team rows with base capture bars. updateHud picks the shown entity and refreshes
 * the team rows first. It then either clears Hud and OwnState or rebuilds both from timelines.
 * Most timelines are built lazily on first use and cached, either in single fields or in
 * per-entity dictionaries, so later calls at other replay times reuse them. shotChargesOf rebuilds
 * its map only when the number of loaded tank specs changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Avalonia.Input;
using Avalonia;
using Avalonia.OpenGL;
using Avalonia.OpenGL.Controls;
using Avalonia.Platform;
using Avalonia.Rendering;
using Matrix4x4 = System.Numerics.Matrix4x4;
using Silk.NET.OpenGL;
using WoTFileReader.Armor;
using WoTFileReader.App.ViewModels;
using WoTFileReader.Localization;
using WoTFileReader.Replay;
using GL = Silk.NET.OpenGL.GL;

namespace WoTFileReader.App.Controls;

public sealed partial class Replay3DView : OpenGlControlBase, ICustomHitTest
{
    /// <summary>
    /// Any part not listed falls to the default arm, so a new CritPart member would show that last
    /// label.
    /// </summary>
    private static string critPartName(CritPart part) => part switch
    {
        CritPart.Engine => Tr.L("Motor"),
        CritPart.AmmoBay => Tr.L("Munitionslager"),
        CritPart.FuelTank => Tr.L("Kraftstofftank"),
        CritPart.Radio => Tr.L("Funkgerät"),
        CritPart.TurretRotator => Tr.L("Turmdrehkranz"),
        CritPart.SurveyingDevice => Tr.L("Beobachtungsgerät"),
        CritPart.Commander => Tr.L("Kommandant"),
        CritPart.Driver => Tr.L("Fahrer"),
        CritPart.Radioman => Tr.L("Funker"),
        CritPart.Gunner => Tr.L("Richtschütze"),
        _ => Tr.L("Ladeschütze"),
    };

    private void updateHud(ReplayMovement movement, float time, int ownTeam)
    {
        var shown = shownEntity(movement, time);
        updateTeams(movement, time, ownTeam);
        // Teams were already refreshed above, so the team rows stay current even when no vehicle
        // is shown and both HUD states are cleared.
        if (shown is not { } id
            || movement.Vehicles.FirstOrDefault(v => v.EntityId == id) is not { } vehicle)
        {
            Hud = null;
            OwnState = null;
            return;
        }
        var destroyed = movement.IsDestroyedAt(id, time);
        // Observed frames are read only when the entity watched instead of the recorder is the one
        // shown and the movement carries observed records.
        var observed = watchedInstead(movement, time) == id && movement.Observed is { } seen
            ? ObservedVehicleReader.At(seen, id, time) : null;
        (OwnVehicleTimeline Own, ReloadTimeline Reload)? watchedTimelines = null;
        if (observed is not null)
        {
            // Timelines are cached per observed record and built once. The reload timeline exists
            // only when the record has reloads, and it uses only shots at or after the record's
            // From time.
            if (!observedTimelines.TryGetValue(observed, out var kept))
            {
                var reload = Tanks?.GetValueOrDefault(tagAt(movement, vehicle, time))?.Reload;
                observedTimelines[observed] = kept = (
                    new OwnVehicleTimeline(observed.Log, null),
                    observed.Reloads.Count > 0 ? ReloadTimeline.Measured(observed.Reloads,
                        combat.ShotsOf(id).Where(s => s >= observed.From), reload) : null);
            }
            watchedTimelines = kept;
        }
        // The recorder's timeline is built once from the movement log, with the finite respawn
        // times of its deaths passed along.
        if (vehicle.IsRecorder && movement.OwnVehicle is { } log)
        {
            ownTimeline ??= new OwnVehicleTimeline(log,
                movement.Deaths?.GetValueOrDefault(id)?.Select(d => d.Respawned)
                    .Where(float.IsFinite).ToList());
            var own = OwnPanel.Build(ownTimeline.At(time), OwnNames, Tanks?.GetValueOrDefault(
                tagAt(movement, vehicle, time)), destroyed);
            OwnState = withPanel(own, movement, vehicle, time, ownTeam, destroyed);
        }
        else if (watchedTimelines is { } m)
        {
            // Чужой танк — панель собирается из кадров его записи, а не у рекордера.
            var own = OwnPanel.Build(m.Own.At(time), OwnNames, Tanks?.GetValueOrDefault(
                tagAt(movement, vehicle, time)), destroyed) with
            {
                Shells = [],
                Consumables = [],
            };
            OwnState = withPanel(own, movement, vehicle, time, ownTeam, destroyed);
        }
        else OwnState = null;
        // The estimated reload is cached per entity, while a measured observed reload overrides it
        // for this call only and is never stored.
        if (!reloads.TryGetValue(id, out var current))
            reloads[id] = current = reloadOf(movement, vehicle);
        if (watchedTimelines?.Reload is { } committed) current = committed;
        // The heat curve is cached per entity and uses the tank spec at time 0, so a later tank
        // change does not alter it.
        var heatCurve = heats.TryGetValue(id, out var heat) ? heat
            : heats[id] = heatOf(movement,
                vehicle, Tanks?.GetValueOrDefault(tagAt(movement, vehicle, 0))?.Reload);
        var side = vehicle.IsRecorder ? Own : vehicle.Team == ownTeam ? Ally : Enemy;
        // updateTeams has usually built this already, since both share the same health field.
        if (health is null) health = new HealthTimeline(movement);
        var (points, _) = health.At(id, time);
        var events = vehicle.IsRecorder ? movement.BattleEvents : null;
        var assist = events is null ? (AssistTotals?)null : BattleEventReader.TotalsAt(events, time);
        var reloadState = current.At(time);
        var gunSpec = Tanks?.GetValueOrDefault(tagAt(movement, vehicle, time))?.Reload;
        int? burstCharges = null;
        // Burst charges are counted only for the recorder with a burst gun and shot results, and
        // the timeline is built once with the spec's charge count.
        if (vehicle.IsRecorder && gunSpec is { BurstCharges: > 0 } burst
            && movement.ShotResults is { } results)
        {
            burstTimeline ??= new ChargeableBurstTimeline(combat.ShotsOf(id), results,
                burst.BurstCharges);
            burstCharges = burstTimeline.At(time);
        }
        // Heat's second item is false for an estimated curve, so the flag passed here is true only
        // for a non-recorder vehicle with estimated heat. A shot-charge note for the entity takes
        // precedence over the fuze note.
        Hud = new Replay3DHud(
            vehicle.Name, tankName(movement,
                vehicle, time), toColor(side), combat.TotalsOf(id, time), reloadState, destroyed,
            heatCurve?.Item1(time), heatCurve is { Item2: false } && !vehicle.IsRecorder,
            points, vehicle.MaxHealth, assist, vehicle.IsRecorder ? Replay3DSide.Own :
                vehicle.Team == ownTeam ? Replay3DSide.Ally : Replay3DSide.Enemy,
            GunNotes.For(gunSpec, reloadState, burstCharges,
                // Дуэльное орудие пишет оба заряда одной записью; на шкалу идёт левый.
                vehicle.IsRecorder && movement.DualGunCharges is { Count: > 0 } charges
                    ? DualGunChargeReader.LeftAt(charges, time) : null,
                vehicle.IsRecorder && movement.BattleFury is { Count: > 0 } fury
                    ? BattleFuryReader.At(fury, time) : null,
                shotChargesOf(movement).GetValueOrDefault(id)?.NoteAt(time)
                    ?? fuzeNote(movement, vehicle, gunSpec, time)));
    }

    /// <summary>
    /// Gives a note only for the recorder when its gun mechanics contain "shellCalibration" and
    /// shot results exist, and null in every other case.
    /// </summary>
    private GunNote? fuzeNote(ReplayMovement movement, ReplayVehicle vehicle, GunReloadSpec? gun,
        float time)
    {
        if (!vehicle.IsRecorder || gun?.Mechanics is not { } mechanics
            || !mechanics.Contains("shellCalibration") || movement.ShotResults is not { } results)
            return null;
        // The guard admits only the recorder, so one cached field serves it. Half of the gun's
        // Reload value is passed to MagazineReloads of the cached reload timeline, and null is
        // passed if none is cached yet.
        fuzeTimeline ??= new FuzeTimeline(combat.ShotsOf(vehicle.EntityId), results,
            reloads.GetValueOrDefault(vehicle.EntityId)?.MagazineReloads(gun.Reload / 2f));
        return fuzeTimeline.NoteAt(time);
    }

    /// <summary>
    /// Every kind not listed maps to "overheatStacks".
    /// </summary>
    private static string mechanicKey(ShotChargeKind kind) => kind switch
    {
        ShotChargeKind.AccuracyStacks => "accuracyStacks",
        ShotChargeKind.ChargeShot => "chargeShot",
        ShotChargeKind.Propellant => "propellantAfterburnerGun",
        ShotChargeKind.PillboxSiege => "pillboxSiegeMode",
        ShotChargeKind.BustleFeed => "bustleFeed",
        ShotChargeKind.AutoreloaderSurge => "autoreloaderSurge",
        ShotChargeKind.StanceDance => "stanceDance",
        ShotChargeKind.ConcentrationMode => "concentrationMode",
        ShotChargeKind.ShellParamsSwitcher => "shellParamsSwitcher",
        ShotChargeKind.SupportWeapon => "supportWeapon",
        ShotChargeKind.RocketLauncher => "auxiliaryRocketLauncher",
        ShotChargeKind.Nitro => "rechargeableNitro",
        ShotChargeKind.RocketBoosters => "stagedJetBoosters",
        ShotChargeKind.PowerMode => "powerMode",
        ShotChargeKind.WheeledDash => "wheeledDash",
        ShotChargeKind.SightPointer => "sightPointer",
        ShotChargeKind.TargetDesignator => "targetDesignator",
        _ => "overheatStacks",
    };

    private IReadOnlyDictionary<int, IShotChargeTimeline> shotChargesOf(ReplayMovement movement)
    {
        var tanks = Tanks?.Count ?? 0;
        // The cache is valid only while the number of loaded tank specs is unchanged. For example,
        // going from 0 to 120 specs rebuilds the map so the caps below can be read from the specs.
        if (shotCharges is not null && tanks == shotChargeTanks) return shotCharges;
        shotChargeTanks = tanks;
        // With no charge sources, an empty map is cached and later calls return it until the spec
        // count changes.
        if (movement.ShotCharges is not { Count: > 0 } sources)
            return shotCharges = new Dictionary<int, IShotChargeTimeline>();
        // Every kind gets all vehicle ids as candidates, along with the shot lookup, the
        // recorder's id (null if none) and the key map.
        var assigned = ShotChargeReader.Assign(sources,
            kind => movement.Vehicles.Select(v => v.EntityId).ToList(), combat.ShotsOf,
            movement.Vehicles.FirstOrDefault(v => v.IsRecorder)?.EntityId, movement.KeyMap);
        // Charge-shot and surge timelines take their caps from the vehicle's spec, and the cap is
        // 0 when the spec is missing.
        foreach (var (entity, timeline) in assigned)
        {
            if (timeline is ChargeShotTimeline charge
                && movement.Vehicles.FirstOrDefault(v => v.EntityId == entity) is { } vehicle)
                charge.MaxLevel = vehicle.Spec(Tanks)?.ChargeShotLevels ?? 0;
            if (timeline is SurgeTimeline surge
                && movement.Vehicles.FirstOrDefault(v => v.EntityId == entity) is { } svehicle)
                surge.MaxCharges = svehicle.Spec(Tanks)?.SurgeCharges ?? 0;
        }
        return shotCharges = assigned;
    }

    /// <summary>
    /// Returns a function of time giving the heat state, plus Exact, which is true when measured
    /// temperatures drive it. It returns null when the gun has neither overheat nor temperature
    /// data.
    /// </summary>
    private (Func<float, HeatState> Heat, bool Exact)? heatOf(ReplayMovement movement,
        ReplayVehicle vehicle, GunReloadSpec? gun)
    {
        temperatures ??= GunTemperatureReader.Assign(
            movement.GunTemperatures ?? Array.Empty<GunTemperatureSource>(),
            movement.Vehicles.Select(v => v.EntityId), combat.ShotsOf);
        var record = temperatures.GetValueOrDefault(vehicle.EntityId);
        // For an overheat gun, recorded temperatures are used when both a record and a temperature
        // spec exist. Otherwise heat is estimated from the vehicle's shots.
        if (gun?.Overheat is { } heat)
        {
            if (record is not null && gun.Temperature is { } measured)
                return (new GunTemperatureTimeline(record, measured, true).At, true);
            return (HeatTimeline.From(combat.ShotsOf(vehicle.EntityId), heat).At, false);
        }
        if (gun?.Temperature is not { } spec) return null;
        // A gun with only a temperature spec gets a timeline when records exist, or for the
        // recorder even with an empty record list.
        if (record is not null || vehicle.IsRecorder)
            return (new GunTemperatureTimeline(record ?? Array.Empty<GunTemperatureRecord>(), spec,
                false).At, true);
        return null;
    }

    private IReadOnlyList<Replay3DCapture> capturesAt(ReplayMovement movement, float time,
        int ownTeam)
    {
        // The flag is true whenever the capturing team is not ownTeam.
        bool byAllies(int team) => team != ownTeam;
        // Returns an empty list when there is no capture log, or when it has neither states nor
        // finished captures.
        if (movement.BaseCaptures is not { } log
            || log.States.Count == 0 && log.Captured.Count == 0) return [];
        captureTimeline ??= new BaseCaptureTimeline(log);
        var bars = new List<Replay3DCapture>();
        // Each finished capture up to this time becomes a full bar of 1.
        foreach (var capture in captureTimeline.CapturedUntil(time))
            bars.Add(new Replay3DCapture(1d, Tr.L("Basis eingenommen"),
                byAllies(capture.Team)));
        // Active captures scale their points to a fraction, so 45 points gives a bar of 0.45.
        // Stopped captures show only their percentage.
        foreach (var capture in captureTimeline.ActiveAt(time))
            bars.Add(new Replay3DCapture(capture.Points / 100d,
                capture.Stopped ? Tr.L("Einnahme {0} %, angehalten", capture.Points)
                    : Tr.L("Einnahme {0} %, Einnehmende {1}, noch {2} s", capture.Points,
                        capture.Invaders, capture.TimeLeft), byAllies(capture.Team)));
        return bars;
    }

    private void updateTeams(ReplayMovement movement, float time, int ownTeam)
    {
        health ??= new HealthTimeline(movement);
        teamOverview ??= new TeamOverview(movement, health, ownTeam);
        var overview = teamOverview.At(time);
        var followed = shownEntity(movement, time);
        var recorder = movement.Vehicles.FirstOrDefault(v => v.IsRecorder);
        // The recorder's alive flag comes from IsDestroyedAt rather than from its team member
        // state.
        var recorderDead = recorder is not null && movement.IsDestroyedAt(recorder.EntityId, time);
        Teams = new Replay3DTeams(rows(overview.Allies), rows(overview.Enemies),
            overview.Allies, overview.Enemies, capturesAt(movement, time, ownTeam));

        // One row per member; the recorder's own death is read off the movement.
        IReadOnlyList<Replay3DTeamRow> rows(TeamState team) => [.. team.Members.Select(m => new Replay3DTeamRow(
            m.Vehicle.EntityId, m.Vehicle.Name, shortTankName(movement, m.Vehicle, time), tagAt(movement, m.Vehicle, time),
            infoAt(movement, m.Vehicle, time)?.VehicleClass ?? "", m.Vehicle.EntityId == recorder?.EntityId ? !recorderDead : m.Alive,
            m.Health, m.MaxHealth, m.Vehicle.IsRecorder, m.Vehicle.EntityId == followed, fragsOf(movement, m.Vehicle.EntityId, time)))];
    }

    /// <summary>
    /// The recorder with logged gun reloads gets a measured timeline, and the time-0 spec is passed
    /// only when it has no spawns. Every other vehicle is estimated from its shots, with the spec
    /// looked up per time.
    /// </summary>
    private ReloadTimeline reloadOf(ReplayMovement movement, ReplayVehicle vehicle)
    {
        var shots = combat.ShotsOf(vehicle.EntityId);
        var unspawned = movement.SpawnsOf(vehicle.EntityId).Count == 0;
        if (vehicle.IsRecorder && movement.GunReloads is { Count: > 0 } changes)
            return ReloadTimeline.Measured(changes, shots, unspawned ? gunAt(0f) : null);
        return ReloadTimeline.Estimated(shots, gunAt);

        // The reload spec of the tank the vehicle drives at that time.
        GunReloadSpec? gunAt(float t) => Tanks?.GetValueOrDefault(tagAt(movement, vehicle, t))?.Reload;
    }

    /// <summary>
    /// Uploads four matrices to the uPose array in the order hull, turret, gun, hull. stackalloc
    /// keeps them contiguous, so the float pointer covers 4 × 16 = 64 floats.
    /// </summary>
    private unsafe void setPoses(GL api, Matrix4x4 hull, Matrix4x4 turret, Matrix4x4 gun)
    {
        var poses = stackalloc[] { hull, turret, gun, hull };
        api.UniformMatrix4(uniform(api, tankProgram, "uPose"), 4, false, (float*)poses);
    }
}
