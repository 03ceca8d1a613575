using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media;
using Silk.NET.OpenGL;
using WoTFileReader.App.ViewModels;
using WoTFileReader.Armor;
using WoTFileReader.Replay;

namespace WoTFileReader.App.Controls;

public sealed partial class Replay3DView
{
    private void drawVehicles(GL api, ReplayMovement movement, Matrix4x4 viewProjection, float time, int ownTeam)
    {
        var hidden = HiddenEntities;
        foreach (var track in movement.Tracks)
        {
            if (track.Vehicle is not { } vehicle || hidden?.Contains(track.EntityId) == true || track.EntityId == hiddenVehicle)
                continue;
            if (VehicleTimeline.At(movement, track, time, ownTeam, groundAt) is { Visible: true } pose)
                drawTank(api, movement, track, vehicle, in pose, viewProjection, time, vehicle.IsRecorder ? Own : vehicle.Team == ownTeam ? Ally : Enemy);
        }
    }

    /// <summary>The name labels and pick anchors of the vehicles drawn, for the host to lay out.</summary>
    private void updateLabels(ReplayMovement movement, Matrix4x4 viewProjection, float time, int ownTeam)
    {
        var hidden = HiddenEntities;
        var eye = viewEye;
        health ??= new HealthTimeline(movement);

        var pending = new List<(float Depth, Replay3DLabel Label)>();
        var anchors = new List<(int EntityId, Point Anchor)>();

        var width = Bounds.Width;
        var height = Bounds.Height;

        // World position -> control pixel for the 2D labels.
        Point? screen(Vector3 world)
        {
            var p = camera.Project(world, viewProjection);
            // The result is scaled by the control size, so Project gives a 0..1 fraction of the
            // view. A null from it means that point gets no anchor and no label.
            return p is { } s ? new Point(s.X * width, s.Y * height) : null;
        }

        foreach (var track in movement.Tracks)
        {
            if (track.Vehicle is not { } vehicle || hidden?.Contains(track.EntityId) == true || track.EntityId == hiddenVehicle)
                continue;
            if (VehicleTimeline.At(movement, track, time, ownTeam, groundAt) is not { } pose)
                continue;

            var color = vehicle.IsRecorder ? Own : vehicle.Team == ownTeam ? Ally : Enemy;
            var depth = Vector3.Distance(eye, pose.Position);
            var marker = ZoomedMarkerHeight + (MarkerHeight - ZoomedMarkerHeight) * markerShrink;
            var isFollowed = track.EntityId == FollowedEntity;

            // The vehicle whose view is shown gets neither pick anchors nor a label.
            if (track.EntityId != viewedEntity)
            {
                var over = pose.Position + new Vector3(0, marker, 0);

                // A destroyed vehicle keeps only the anchor at its hull, no marker anchor above it.
                if (screen(pose.Position + new Vector3(0, 1.2f, 0)) is { } head)
                    anchors.Add((track.EntityId, head));
                if (!pose.Destroyed && screen(over) is { } mark)
                    anchors.Add((track.EntityId, mark));

                // The hovered and the followed vehicle are answered by their own label, so they always get a name.
                var nameable = !pose.Destroyed || isFollowed || track.EntityId == hoveredEntity || track.EntityId == HighlightedEntity;
                if (ShowLabels && nameable && screen(over) is { } anchor)
                {
                    var marks = health.At(track.EntityId, time);
                    var info = infoAt(movement, vehicle, time);
                    pending.Add((depth, new Replay3DLabel(
                        anchor,
                        vehicle.Clan?.Length > 0 ? vehicle.Name + " [" + vehicle.Clan + "]" : vehicle.Name,
                        shortTankName(movement, vehicle, time),
                        toColor(pose.Destroyed ? Vector3.Lerp(color, new Vector3(0.6f), 0.8f) : color),
                        pose.Destroyed ? null : marks.Own,
                        vehicle.MaxHealth,
                        !pose.Visible || pose.Destroyed,
                        info?.VehicleClass,
                        info?.Tier,
                        track.EntityId == HighlightedEntity || track.EntityId == hoveredEntity)));
                }
            }

        }

        // Far labels first, so the near ones are painted over them.
        Pickable = anchors;
        Labels = pending.OrderByDescending(l => l.Depth).Select(l => l.Label).ToList();
    }

    private ReplayVehicleInfo? infoAt(ReplayMovement movement, ReplayVehicle vehicle, float time)
        => movement.TankAt(vehicle.EntityId, time) is { } id && TankInfo?.GetValueOrDefault(id) is { } exact
            ? exact
            : VehicleInfo?.GetValueOrDefault(vehicle.VehicleTag);

    /// <summary>Exact tank when the replay names one, else the id's name, else nothing at all.</summary>
    private string? tankName(ReplayMovement movement, ReplayVehicle vehicle, float time)
    {
        if (movement.TankAt(vehicle.EntityId, time) is { } id && TankInfo?.GetValueOrDefault(id) is { } exact)
            return exact.VehicleName;
        return vehicle.VehicleTag.Length == 0
            ? Localization.Tr.L("Panzer unbekannt")
            : VehicleInfo?.GetValueOrDefault(vehicle.VehicleTag)?.VehicleName
              ?? ReplayData.VehicleNames.Pretty(vehicle.VehicleTag);
    }

    private static Color toColor(Vector3 c)
        => Color.FromRgb((byte)(c.X * 255), (byte)(c.Y * 255), (byte)(c.Z * 255));

    /// <summary>Draws a tank that stands where the recorder saw it. Without a model a box of its footprint stands in.</summary>
    private void drawTank(GL api, ReplayMovement movement, VehicleTrack track, ReplayVehicle vehicle, in VehiclePose pose, Matrix4x4 viewProjection, float time, Vector3 color)
    {
        var tag = tagAt(movement, vehicle, time);
        var tank = Tanks?.GetValueOrDefault(tag);
        // A destroyed tank is burned out, not dark: only the brightness changes, never the steel.
        var brightness = pose.Destroyed ? 0.3f : 1f;
        // Without a loaded model or an uploaded mesh for the tag, the tank still shows, as a
        // tinted box in the hull pose.
        if (tank is null || !tankMeshes.TryGetValue(tag, out var mesh))
        {
            var box = Matrix4x4.CreateScale(3.4f, 2.4f, 7f) * VehicleTimeline.HullToWorld(in pose, Vector3.Zero);
            // BoxMesh holds three floats per vertex, hence the division.
            drawPlain(api, boxVao, BoxMesh.Length / 3, box, viewProjection, color * brightness);
            return;
        }

        var (hull, turret, gun) = posedParts(tank, in pose, track.EntityId, time);

        api.UseProgram(tankProgram);
        setMatrix(api, tankProgram, "uViewProjection", viewProjection);
        setPoses(api, hull, turret, gun);
        api.Uniform3(uniform(api, tankProgram, "uLight"), Light.X, Light.Y, Light.Z);
        api.Uniform1(uniform(api, tankProgram, "uBrightness"), brightness);
        api.Uniform1(uniform(api, tankProgram, "uTexture"), 0);
        api.ActiveTexture(TextureUnit.Texture0);
        api.BindVertexArray(mesh.Vao);
        var textured = uniform(api, tankProgram, "uTextured");
        foreach (var (first, count, slot) in mesh.Draws)
        {
            // A slot outside the texture list binds texture 0, and uTextured is set to 0 for that
            // range.
            var tex = slot >= 0 && slot < mesh.Textures.Count ? mesh.Textures[slot] : 0;
            api.Uniform1(textured, tex != 0 ? 1f : 0f);
            api.BindTexture(TextureTarget.Texture2D, tex);
            api.DrawArrays(PrimitiveType.Triangles, first, (uint)count);
        }
    }

    /// <summary>The modules of a tank at a pose, hull turret and barrel each in world space. Turret and barrel turn with the hull.</summary>
    private static (Matrix4x4 Hull, Matrix4x4 Turret, Matrix4x4 Gun) partsToWorld(ReplayTankModel model, in VehiclePose pose)
    {
        var hull = VehicleTimeline.HullToWorld(in pose, model.Mounting.HullPosition);
        // Multiplying after TurretToHull makes the hull matrix carry the turret along with every
        // turn and tilt of the hull.
        var turret = VehicleTimeline.TurretToHull(pose.TurretYaw, model.Mounting.TurretPivot) * hull;
        // No measured aim means the barrel keeps the turret's pose.
        var gun = pose.GunCode is { } code
            ? VehicleTimeline.GunToTurret(VehicleTimeline.GunPitch(code, model.Mounting.Elevation, model.Mounting.Depression),
                model.Mounting.GunPivot) * turret
            : turret;
        return (hull, turret, gun);
    }

    /// <summary>The world pose of a tank's three modules, the barrel pushed back after its last shot.</summary>
    private (Matrix4x4 Hull, Matrix4x4 Turret, Matrix4x4 Gun) posedParts(ReplayTankModel model, in VehiclePose pose, int entity, float time)
    {
        var (hull, turret, gun) = partsToWorld(model, in pose);
        if (combat?.LastShot(entity, time) is { } fired && recoil(time - fired) is var back and > 0)
            gun = Matrix4x4.CreateTranslation(0, 0, -back) * gun;
        return (hull, turret, gun);
    }

    /// <summary>The vehicle under the recorded aim, 3D view only.</summary>
    private int? aimedEntity(ReplayMovement movement, float time, int ownTeam)
    {
        var shooter = movement.Vehicles.FirstOrDefault(v => v.IsRecorder);
        if (shooter is null)
            return null;

        // While the recorder watches another vehicle, that vehicle's aim is the one to follow.
        Vector3 target;
        if (watchedInstead(movement, time) is { } watched && movement.View is { } view &&
            RemoteAimReader.At(view.RemoteAims, time) is { } remote)
        {
            target = remote.Target;
            // A with-expression makes a copy, so the recorder's own entry in the vehicle list
            // stays unchanged.
            shooter = shooter with { EntityId = watched };
        }
        else if (!movement.IsDestroyedAt(shooter.EntityId, time) &&
                 movement.View?.AimAt(time) is { } aim)
        {
            target = aim.Target;
        }
        else
        {
            return null;
        }

        return CombatTimeline.AimedVehicle(target, movement.VehicleHits(time, ownTeam, shooter.EntityId, groundAt,
            v => Tanks?.GetValueOrDefault(tagAt(movement, v, time)) is { } tank ? (tank.Box, tank.Mounting.HullPosition) : null));
    }

    /// <summary>The tank under the shooter's aim, placed where it stands now rather than in the blueprint.</summary>
    private AimedTarget? aimedTarget(ReplayMovement movement, float time, int ownTeam)
    {
        // If any step is missing (no aimed vehicle, track, pose, model or mesh), the outline is
        // left out.
        if (aimedEntity(movement, time, ownTeam) is not { } entity
            || movement.TrackOf(entity) is not { Vehicle: { } vehicle } track
            || VehicleTimeline.At(movement, track, time, ownTeam, groundAt) is not { } pose)
            return null;

        var tag = tagAt(movement, vehicle, time);
        if (Tanks?.GetValueOrDefault(tag) is not { } model || !tankMeshes.TryGetValue(tag, out var mesh))
            return null;

        var (hull, turret, gun) = posedParts(model, in pose, entity, time);
        return new AimedTarget(mesh, hull, turret, gun, vehicle.Team == ownTeam ? OutlineAlly : OutlineEnemy);
    }

    /// <summary>The extruded tank shader, pointed at the aimed vehicle's modules. <paramref name="pull"/> is how far towards the camera every vertex is moved along its normal.</summary>
    private unsafe void useAimedTarget(GL api, in AimedTarget target, Matrix4x4 viewProjection, float pull)
    {
        api.UseProgram(outlineProgram);
        setMatrix(api, outlineProgram, "uViewProjection", viewProjection);

        // The same layout setPoses uploads, so the mesh lands on the pixels the models were drawn at.
        var poses = stackalloc Matrix4x4[4];
        poses[0] = target.Hull;
        poses[1] = target.Turret;
        poses[2] = target.Gun;
        // The fourth slot follows the hull.
        poses[3] = target.Hull;
        // The stackalloc keeps the four matrices contiguous, so they are read as one array uniform
        // of 64 floats.
        api.UniformMatrix4(uniform(api, outlineProgram, "uPose"), 4, false, (float*)poses);

        api.Uniform3(uniform(api, outlineProgram, "uColor"), target.Color.X, target.Color.Y, target.Color.Z);
        // The eye, so the displacement can be reduced to what the fragment turns towards us.
        api.Uniform3(uniform(api, outlineProgram, "uEye"), viewEye.X, viewEye.Y, viewEye.Z);
        api.Uniform1(uniform(api, outlineProgram, "uPull"), pull);
        // Uniforms stay set on the program between draws. Clearing the offset here matters because
        // the outline passes leave one behind, and the hidden fill would otherwise be drawn
        // shifted.
        api.Uniform2(uniform(api, outlineProgram, "uOffset"), 0, 0);
        api.BindVertexArray(target.Mesh.Vao);
    }

    /// <summary>Every draw range of the mesh.</summary>
    private static void drawAimedMesh(GL api, TankMesh mesh)
    {
        foreach (var (first, count, _) in mesh.Draws)
            api.DrawArrays(PrimitiveType.Triangles, first, (uint)count);
    }

    /// <summary>Where the aimed tank stands behind cover, visible only through it.</summary>
    /// <remarks>
    /// Drawn with the GREATER depth test, so only the parts behind what is already drawn show.
    /// Pulled towards the camera so flat ground does not cut the mesh halfway.
    /// </remarks>
    private void drawHiddenFill(GL api, in AimedTarget target, Matrix4x4 viewProjection)
    {
        useAimedTarget(api, in target, viewProjection, HiddenFillMargin);

        // Only where something already drawn is nearer.
        api.DepthFunc(DepthFunction.Greater);
        api.DepthMask(false);
        drawAimedMesh(api, target.Mesh);
        // Both states are put back as the rest of the scene expects them: the Less test, with
        // depth writes on.
        api.DepthFunc(DepthFunction.Less);
        api.DepthMask(true);
    }

    /// <summary>The aimed tank as an outline, seen through everything in front of it.</summary>
    /// <remarks>
    /// A tank is concave and overlaps itself, so painting every fragment outlines the interior as well.
    /// The stencil marks the silhouette; the mesh drawn again, shifted along each direction, paints only outside it.
    /// </remarks>
    private void drawOutline(GL api, in AimedTarget target, Matrix4x4 viewProjection, int width, int height)
    {
        useAimedTarget(api, in target, viewProjection, 0);

        // The first pass writes 1 into the stencil wherever the mesh covers it. Colour writes are
        // off and the depth test is disabled, so every fragment of the tank marks the silhouette,
        // even the parts behind cover.
        api.Enable(EnableCap.StencilTest);
        api.Disable(EnableCap.DepthTest);
        api.DepthMask(false);

        api.ColorMask(false, false, false, false);
        api.StencilFunc(StencilFunction.Always, 1, 0xff);
        api.StencilOp(StencilOp.Keep, StencilOp.Keep, StencilOp.Replace);
        drawAimedMesh(api, target.Mesh);

        api.ColorMask(true, true, true, true);
        // Only outside the silhouette.
        api.StencilFunc(StencilFunction.Notequal, 1, 0xff);
        api.StencilOp(StencilOp.Keep, StencilOp.Keep, StencilOp.Keep);

        var offset = uniform(api, outlineProgram, "uOffset");
        // Two control pixels, in framebuffer pixels.
        var pixels = OutlinePixels * (float)(height / Math.Max(1d, Bounds.Height));
        foreach (var (dx, dy) in OutlineDirections)
        {
            // Pixels are converted to the -1..1 range, where one pixel spans 2/width. For example,
            // 4 pixels on a 1600-wide framebuffer give a shift of 0.005.
            api.Uniform2(offset, dx * pixels * 2f / width, dy * pixels * 2f / height);
            drawAimedMesh(api, target.Mesh);
        }

        api.Disable(EnableCap.StencilTest);
        api.Enable(EnableCap.DepthTest);
        api.DepthMask(true);
    }

    /// <summary>How far the barrel is back along its own axis this long after the last logged shot, 0 when it is at rest.</summary>
    private static float recoil(float age)
    {
        if (age is < 0 or >= RecoilReturnSeconds)
            return 0;
        // The barrel moves back linearly to RecoilMeters over RecoilBackSeconds, then returns,
        // losing its full stroke per 0.46 seconds. An age of 0.5 seconds or more, or a negative
        // age, counts as at rest.
        return RecoilMeters * (age < RecoilBackSeconds
            ? age / RecoilBackSeconds
            : 1 - (age - RecoilBackSeconds) / 0.46f);
    }

    /// <summary>Bursts expand and fade, tracers stream in flight. The buffer is rebuilt whole every frame.</summary>
    private unsafe void drawEffects(GL api, ReplayMovement movement, Matrix4x4 viewProjection, float time, int ownTeam)
    {
        // The same terrain the rest of the battlefield stands on, so a burst sits where it hit.
        combat ??= new CombatTimeline(movement, uploadedTerrain is { } t ? t.HeightAt : null);
        effects.Clear();

        foreach (var shot in combat.ActiveShots(time, ShotAfterglow))
        {
            if (HiddenEntities?.Contains(shot.Shooter) == true)
                continue;
            addShot(movement, shot, time, ownTeam);
        }

        addBaseRings(movement, time, ownTeam);

        addMapBorder(movement, time, ownTeam);

        foreach (var impact in combat.RecentImpacts(time, ImpactSeconds))
            addImpact(movement, impact, time, ownTeam);

        if (effects.Count == 0)
            return;

        api.UseProgram(effectProgram);
        setMatrix(api, effectProgram, "uViewProjection", viewProjection);
        api.BindVertexArray(effectVao);
        api.BindBuffer(BufferTargetARB.ArrayBuffer, effectVbo);

        var span = CollectionsMarshal.AsSpan(effects);
        // Taking span[0] needs at least one float; the early return on an empty list keeps it from
        // throwing.
        fixed (float* data = &span[0])
            api.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(span.Length * sizeof(float)), data, BufferUsageARB.DynamicDraw);

        // Blended over the scene without writing depth, so effects do not hide each other.
        api.Enable(EnableCap.Blend);
        // The source colour is added unscaled, so effect colours must already be multiplied by
        // their alpha.
        api.BlendFunc(BlendingFactor.One, BlendingFactor.OneMinusSrcAlpha);
        api.DepthMask(false);
        // The buffer must hold whole vertices; the integer division drops any trailing partial
        // vertex.
        api.DrawArrays(PrimitiveType.Triangles, 0, (uint)(effects.Count / FloatsPerEffectVertex));
        api.DepthMask(true);
        api.Disable(EnableCap.Blend);
    }

    /// <summary>A dashed ring around every base of the loaded map, and a ring per running capture that grows with its points.</summary>
    private void addBaseRings(ReplayMovement movement, float time, int ownTeam)
    {
        var map = Map;
        if (map is null || uploadedTerrain is not { } terrain)
            return;
        var bases = map.Points.Where(p => p.Kind is MapPointKind.Base or MapPointKind.ControlPoint).ToList();
        if (bases.Count == 0)
            return;

        // A recording without a capture log has no captures.
        var captures = movement.BaseCaptures is { } log
            ? (captureTimeline ??= new BaseCaptureTimeline(log)).ActiveAt(time)
            : [];

        foreach (var point in bases)
            addRing(terrain, point.Position, BaseRadius, 1, NeutralBase, BaseRingPixels, BaseRingStrength, dashed: true);

        foreach (var state in captures)
            if (baseOf(bases, state) is { } point)
                addRing(terrain, point.Position, 47, state.Points / 100f, state.Team == ownTeam ? Enemy : Ally, BaseProgressPixels, 1);
    }

    /// <summary>The base a capture count is for, its own colour first, then any base, then any normal.</summary>
    private static MapPoint? baseOf(List<MapPoint> bases, BaseCaptureState state)
        => bases.FirstOrDefault(p => p.Kind == MapPointKind.Base && p.Team == state.Team && p.Id == state.BaseId)
           ?? bases.FirstOrDefault(p => p.Kind == MapPointKind.ControlPoint && p.Id == state.BaseId)
           ?? bases.FirstOrDefault(p => p.Kind == MapPointKind.ControlPoint);

    /// <summary>Lays a ring of <paramref name="share"/> of its full circle on the terrain, in 128 pieces for a full one.</summary>
    /// <param name="dashed">Every other stretch left out, for what is not (yet) anyone's.</param>
    private void addRing(MapTerrain terrain, Vector2 center, float radius, float share, Vector3 color, float pixels, float glow, bool dashed = false)
    {
        // A share of 0.5 gives 64 pieces. There is always at least one piece, and shares outside
        // 0..1 are clamped for the count.
        var pieces = Math.Max(1, (int)MathF.Ceiling(BaseRingPieces * Math.Clamp(share, 0, 1)));
        Vector3 at(int i)
        {
            // Angles start at +Z and turn towards +X. Each piece spans 2π·share/pieces, which is
            // 2π/128 for a full ring.
            var angle = 2 * MathF.PI * share * i / pieces;
            var x = center.X + radius * MathF.Sin(angle);
            var z = center.Y + radius * MathF.Cos(angle);
            return new Vector3(x, terrain.HeightAt(x, z) + BaseRingLift, z);
        }

        // Nothing is laid for a zero or negative share, even though the piece count above never
        // drops below one.
        if (share <= 0)
            return;
        var prev = at(0);
        for (var i = 1; i <= pieces; i++)
        {
            var p = at(i);
            // Since (i - 1) / 2 runs 0, 0, 1, 1, 2, 2, pieces 1 and 2 are drawn, 3 and 4 are
            // skipped, and 5 and 6 are drawn.
            if (!dashed || (i - 1) / 2 % 2 == 0) // two pieces on, two off
                addRibbon(prev, p, color, glow, glow, pixels, glow);
            prev = p;
        }
    }
}
