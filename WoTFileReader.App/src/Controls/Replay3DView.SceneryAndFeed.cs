/*
 * Uploads and draws the map's scenery (water, sky and textured ground), sets the environment haze
 * and tint on the shader programs, and builds the per-instant battle overlays: kill feed, the
 * recorder's death line, its damage log and hit-direction arrows. uploadWater fills waterDraws
 * with index ranges that drawWater replays each frame. fragsOf and updateFeed share the lazily
 * parsed kill list in the kills field, and updateFeed also caches the recorder's damage log in
 * damageLog. Map-edge ribbons are added near the shown vehicle. Heat setup registers pointer
 * handlers, guarded by a flag so repeat calls add none, that track the ground under the cursor
 * while no replay is loaded.
 */
using System.Globalization;
using System.Numerics;
using Avalonia;
using Avalonia.Input;
using Avalonia.OpenGL.Controls;
using Avalonia.Rendering;
using Silk.NET.OpenGL;
using WoTFileReader.Armor;
using WoTFileReader.GameData;
using WoTFileReader.Localization;
using WoTFileReader.Replay;

namespace WoTFileReader.App.Controls;

public sealed partial class Replay3DView : OpenGlControlBase, ICustomHitTest
{
    /// <summary>Packs every water body into one vertex and index buffer and
    /// remembers where each body's triangles start.</summary>
    private unsafe void uploadWater(GL api, IReadOnlyList<WaterBody> water)
    {
        var vertices = new List<float>();
        var indices = new List<uint>();
        foreach (var body in water)
        {
            // Each vertex is two floats, so the vertex count so far is the float count halved, and
            // each body's local indices are shifted by it. For example, after a first body of 4
            // vertices (8 floats), the next body's index 0 becomes 4.
            var first = (uint)(vertices.Count / 2);
            // The start is recorded before this body's indices are appended, so it is the element
            // offset of its first index. drawWater turns it into a byte offset.
            waterDraws.Add((indices.Count, body.Indices.Length, body.Height, body.Color));
            vertices.AddRange(body.Vertices);
            indices.AddRange(body.Indices.Select(i => first + (uint)i));
        }
        // With no triangles at all, nothing is uploaded and the draw list is emptied, so drawWater
        // returns at once; this also drops the entries of bodies whose index arrays were empty.
        if (indices.Count == 0)
        {
            waterDraws.Clear();
            return;
        }
        api.BindVertexArray(waterVao);
        api.BindBuffer(BufferTargetARB.ArrayBuffer, waterVbo);
        var vertexData = vertices.ToArray();
        // fixed pins the array while BufferData copies it, and the size passed is in bytes, not
        // elements.
        fixed (float* data = vertexData)
        {
            api.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(vertexData.Length * sizeof(float)),
                data, BufferUsageARB.StaticDraw);
        }
        api.BindBuffer(BufferTargetARB.ElementArrayBuffer, waterEbo);
        var indexData = indices.ToArray();
        fixed (uint* data = indexData)
        {
            api.BufferData(BufferTargetARB.ElementArrayBuffer, (nuint)(indexData.Length * sizeof(uint)),
                data, BufferUsageARB.StaticDraw);
        }
        // Location 0 is described while waterVao is still bound, so the layout and the element
        // buffer binding are recorded in it; unbinding afterwards keeps later buffer calls from
        // changing this VAO.
        attribute(api, 0, 2, 8, 0);
        api.BindVertexArray(0);
    }

    /// <summary>The sun's colour, brightened as it sinks toward the horizon.</summary>
    private Vector3 sunLight =>
        environment.SunColor * MathF.Min(0.45f / MathF.Max(0.1f, Light.Y), 0.8f);

    /// <summary>Haze and tint of the map's environment, shared by every program.
    /// The haze thins the higher the eye stands over the ground.</summary>
    private void applyEnvironment(GL api)
    {
        var env = environment;
        // The tint averages sun and ambient, then divides by its brightest channel so that channel
        // becomes 1: (0.8, 0.6, 0.4) becomes (1, 0.75, 0.5). The 0.01 floor avoids dividing by
        // zero for a black light.
        var tint = (env.SunColor + env.AmbientColor) / 2f;
        tint /= MathF.Max(0.01f, MathF.Max(tint.X, MathF.Max(tint.Y, tint.Z)));
        // Eye height above the ground; without a ground function it is 0, and the later floor of 1
        // makes the ratio HazeLayer itself.
        var height = groundAt is { } ground ? viewEye.Y - ground(viewEye.X, viewEye.Z) : 0f;
        // The share HazeLayer / height is clamped to [MinHazeShare, 1], so an eye four HazeLayers
        // up gets 0.25 of the density unless that falls below MinHazeShare. The result rides in
        // the w component of uHaze.
        var haze = env.HazeDensity * Math.Clamp(HazeLayer / MathF.Max(1f, height), MinHazeShare, 1f);
        foreach (var program in new[]
            { terrainProgram, tankProgram, objectProgram, treeProgram, groundProgram, waterProgram, skyProgram })
        {
            // A program must be in use for its uniforms to be set, so this loop leaves skyProgram
            // as the current program.
            api.UseProgram(program);
            api.Uniform4(uniform(api, program, "uHaze"), env.HazeColor.X, env.HazeColor.Y, env.HazeColor.Z, haze);
            api.Uniform3(uniform(api, program, "uTint"), tint.X, tint.Y, tint.Z);
        }
    }

    /// <summary>One full-screen triangle behind everything, looking the sky image
    /// up along each pixel's view ray.</summary>
    private void drawSky(GL api, float aspect)
    {
        // With depth testing and depth writes off, the sky triangle can never hide geometry; both
        // are switched back on after the draw.
        api.Disable(EnableCap.DepthTest);
        api.DepthMask(false);
        api.UseProgram(skyProgram);
        // Up is built from forward and right, so the shader receives a full camera basis from
        // which to turn each pixel into a view ray.
        var up = Vector3.Cross(viewForward, viewRight);
        api.Uniform3(uniform(api, skyProgram, "uRight"), viewRight.X, viewRight.Y, viewRight.Z);
        api.Uniform3(uniform(api, skyProgram, "uUp"), up.X, up.Y, up.Z);
        api.Uniform3(uniform(api, skyProgram, "uForward"), viewForward.X, viewForward.Y, viewForward.Z);
        // The horizontal half-extent is the vertical tangent scaled by the aspect ratio, so rays
        // fan out wider across than down.
        api.Uniform2(uniform(api, skyProgram, "uTan"), viewTanHalfFov * aspect, viewTanHalfFov);
        var sun = environment.SunDirection;
        api.Uniform3(uniform(api, skyProgram, "uSunDirection"), sun.X, sun.Y, sun.Z);
        setMatrix(api, skyProgram, "uToImage", Matrix4x4.Transpose(environment.SkyRotation));
        // Tells the shader whether a sky texture exists; texture name 0 means none was loaded.
        api.Uniform1(uniform(api, skyProgram, "uHasSky"), skyTexture != 0 ? 1f : 0f);
        api.ActiveTexture(TextureUnit.Texture0);
        api.BindTexture(TextureTarget.Texture2D, skyTexture);
        api.Uniform1(uniform(api, skyProgram, "uSky"), 0);
        api.BindVertexArray(skyVao);
        // The three vertices in skyVao form the one triangle that covers the screen.
        api.DrawArrays(PrimitiveType.Triangles, 0, 3);
        api.Enable(EnableCap.DepthTest);
        api.DepthMask(true);
    }

    /// <summary>The map's own ground textures over the terrain mesh.</summary>
    /// <returns>False when the map brought no ground textures to draw.</returns>
    private unsafe bool drawGround(GL api, Matrix4x4 viewProjection)
    {
        // Because && binds tighter than ||, this reads: no ground record, or neither a colour
        // texture nor layers. In either case nothing is drawn and no GL state is touched.
        if (uploadedScenery?.Ground is not { } ground || groundColor == 0 && !groundHasLayers)
        {
            return false;
        }
        api.UseProgram(groundProgram);
        setMatrix(api, groundProgram, "uViewProjection", viewProjection);
        var sun = sunLight;
        var ambient = environment.AmbientColor * AmbientStrength;
        api.Uniform3(uniform(api, groundProgram, "uLight"), Light.X, Light.Y, Light.Z);
        api.Uniform3(uniform(api, groundProgram, "uSun"), sun.X, sun.Y, sun.Z);
        api.Uniform3(uniform(api, groundProgram, "uAmbient"), ambient.X, ambient.Y, ambient.Z);
        api.Uniform3(uniform(api, groundProgram, "uEye"), viewEye.X, viewEye.Y, viewEye.Z);
        // Origin plus the reciprocal sizes let the shader map world x/z onto 0..1 by multiplying
        // instead of dividing.
        api.Uniform4(uniform(api, groundProgram, "uRect"),
            ground.OriginX, ground.OriginZ, 1f / ground.SizeX, 1f / ground.SizeZ);
        // BlendSize is floored at 1 so the shader never receives a zero blend size.
        api.Uniform3(uniform(api, groundProgram, "uChunks"),
            (float)ground.ChunksX, (float)ground.ChunksZ, (float)Math.Max(1, ground.BlendSize));
        api.Uniform2(uniform(api, groundProgram, "uHas"), groundColor != 0 ? 1f : 0f, groundHasLayers ? 1f : 0f);
        // A narrow field of view pushes the detail fade out with the zoom.
        var zoom = MathF.Max(1f, 0.27f / MathF.Max(0.01f, viewTanHalfFov));
        // With a half-FOV tangent of 0.27 the zoom is 1; at 0.135 it is 2 and both fade distances
        // double. A wider view stays at 1, and the 0.01 floor caps the zoom at 27.
        api.Uniform2(uniform(api, groundProgram, "uFade"), DetailFadeStart * zoom, DetailFadeEnd * zoom);
        // Five units are used, 0 to 4; the detail tiles are an array texture, the rest plain 2D
        // textures.
        bind(api, 0, TextureTarget.Texture2D, groundColor, "uColor");
        bind(api, 1, TextureTarget.Texture2D, groundBlendA, "uBlendA");
        bind(api, 2, TextureTarget.Texture2D, groundBlendB, "uBlendB");
        bind(api, 3, TextureTarget.Texture2D, groundLayers, "uLayers");
        bind(api, 4, TextureTarget.Texture2DArray, groundTiles, "uTiles");
        // Unit 0 is made active again so later single-texture binds land there.
        api.ActiveTexture(TextureUnit.Texture0);
        api.BindVertexArray(terrainVao);
        // The ground reuses the terrain mesh's VAO and index count rather than a mesh of its own.
        api.DrawElements(PrimitiveType.Triangles, terrainIndexCount, DrawElementsType.UnsignedInt, null);
        return true;
    }

    private void bind(GL api, int unit, TextureTarget target, uint texture, string name)
    {
        // The sampler uniform is always looked up in groundProgram, so this helper is only right
        // while that program is in use.
        api.ActiveTexture(TextureUnit.Texture0 + unit);
        api.BindTexture(target, texture);
        api.Uniform1(uniform(api, groundProgram, name), unit);
    }

    /// <summary>The water bodies, blended over the ground without writing depth.</summary>
    private unsafe void drawWater(GL api, Matrix4x4 viewProjection)
    {
        // An empty list, including the case uploadWater cleared, skips all blend and depth state
        // changes.
        if (waterDraws.Count == 0) return;
        api.Enable(EnableCap.Blend);
        api.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        // Depth testing still applies, so terrain in front hides the water, but the water writes
        // no depth of its own.
        api.DepthMask(false);
        api.UseProgram(waterProgram);
        setMatrix(api, waterProgram, "uViewProjection", viewProjection);
        var sun = sunLight;
        var ambient = environment.AmbientColor * AmbientStrength;
        api.Uniform3(uniform(api, waterProgram, "uLight"), Light.X, Light.Y, Light.Z);
        api.Uniform3(uniform(api, waterProgram, "uSun"), sun.X, sun.Y, sun.Z);
        api.Uniform3(uniform(api, waterProgram, "uAmbient"), ambient.X, ambient.Y, ambient.Z);
        api.Uniform3(uniform(api, waterProgram, "uEye"), viewEye.X, viewEye.Y, viewEye.Z);
        api.Uniform1(uniform(api, waterProgram, "uOpacity"), WaterOpacity);
        api.BindVertexArray(waterVao);
        foreach (var (first, count, height, color) in waterDraws)
        {
            api.Uniform1(uniform(api, waterProgram, "uHeight"), height);
            api.Uniform3(uniform(api, waterProgram, "uColor"), color.X, color.Y, color.Z);
            // The stored element offset becomes a byte offset into the element buffer: a first
            // index of 600 becomes 2400 bytes.
            api.DrawElements(PrimitiveType.Triangles, (uint)count, DrawElementsType.UnsignedInt,
                (void*)(nint)(first * sizeof(uint)));
        }
        // Restores the default depth writes and blending so later passes start from known state.
        api.DepthMask(true);
        api.Disable(EnableCap.Blend);
    }

    /// <summary>The centre battle feed at this instant.</summary>
    public IReadOnlyList<Replay3DKill> KillFeed { get; private set; } = [];

    /// <summary>Damage the recorder took, as shown above its vehicle.</summary>
    public IReadOnlyList<Replay3DDamageLine> DamageLog { get; private set; } = [];

    /// <summary>The hits taken this instant, by direction.</summary>
    public IReadOnlyList<Replay3DHitArrow> HitArrows { get; private set; } = [];

    /// <summary>The recorder's own death line, once it is dead.</summary>
    public Replay3DDeath? Death { get; private set; }

    /// <summary>Enemies this vehicle has destroyed up to the given time.</summary>
    private int fragsOf(ReplayMovement movement, int entity, float time)
    {
        // The kill list is parsed once and cached in kills, the same field updateFeed fills.
        kills ??= BattleFeed.Kills(movement.EventList);
        var team = movement.Vehicles.FirstOrDefault(v => v.EntityId == entity)?.Team;
        var frags = 0;
        foreach (var kill in kills)
        {
            // The loop stops at the first kill later than time, so it relies on the kill list
            // being in time order.
            if (kill.Time > time) break;
            if (kill.Killer != entity) continue;
            var victimTeam = movement.Vehicles.FirstOrDefault(v => v.EntityId == kill.Victim)?.Team;
            // Only victims with a known team that differs from the killer's count, so team kills
            // and unknown victims are skipped. If the killer's own team is unknown, any known
            // victim counts.
            if (victimTeam.HasValue && victimTeam != team) frags++;
        }
        return frags;
    }

    private void updateFeed(ReplayMovement movement, float time, int ownTeam, bool ownView)
    {
        // Same lazy cache as fragsOf.
        var kills = this.kills ??= BattleFeed.Kills(movement.EventList);
        var recorder = movement.Vehicles.FirstOrDefault(v => v.IsRecorder);
        string Label(ReplayVehicle v) => shortTankName(movement, v, time);
        Avalonia.Media.Color Side(ReplayVehicle? v) => toColor(v?.Team == ownTeam ? Ally : Enemy);
        var entries = new List<Replay3DKill>();
        foreach (var (kill, age) in BattleFeed.KillsAt(kills, time))
        {
            var victim = movement.Vehicles.FirstOrDefault(v => v.EntityId == kill.Victim);
            if (victim == null) continue;
            // A kill whose killer is its victim is treated as having no killer, which leaves the
            // killer label blank and makes verbOf pick a reason-based verb.
            ReplayVehicle? killer = kill.Killer == kill.Victim
                ? null : movement.Vehicles.FirstOrDefault(v => v.EntityId == kill.Killer);
            entries.Add(new(
                killer == null ? "" : Label(killer), Side(killer),
                Label(victim), Side(victim),
                verbOf(kill.Reason, killer != null), age));
        }
        // All four outputs are replaced or reset before the early returns, so nothing from an
        // earlier instant lingers.
        KillFeed = entries;
        Death = null;
        DamageLog = [];
        HitArrows = [];
        if (recorder == null) return;
        if (BattleFeed.DeathAt(kills, recorder.EntityId, time) is { } found)
        {
            var (death, dead) = found;
            // A killer id of 0, or the recorder itself, gives no "by" line.
            var by = death.Killer != 0 && death.Killer != recorder.EntityId
                ? movement.Vehicles.FirstOrDefault(v => v.EntityId == death.Killer) : null;
            Death = new(deathTitle(death.Reason),
                by == null ? null : Tr.L("durch {0}", Label(by)),
                dead);
        }
        // The damage log and arrows are only built while the vehicle on show is the recorder.
        if (shownEntity(movement, time) != recorder.EntityId) return;
        // The recorder's damage entries are gathered once and cached; Impacts may be null, and an
        // empty list stands in for it.
        damageLog ??= BattleFeed.DamageTo(
            movement.EventList, movement.Impacts ?? [], recorder.EntityId);
        DamageLog = BattleFeed.DamageAt(damageLog, time)
            .Select(damageLine)
            .ToList();
        // The amount, who dealt it and with what (shell or cause, as the event list says it), in the attacker's colour.
        Replay3DDamageLine damageLine(DamageEntry line)
        {
            var by = movement.Vehicles.FirstOrDefault(v => v.EntityId == line.Attacker);
            // Reasons 1, 2 and 3 name fire, ramming and a fall or collision; any other reason
            // shows the shell in parentheses when there is one, else nothing.
            var cause = line.Reason switch { 1 => Tr.L(" (Feuer)"), 2 => Tr.L(" (Rammen)"), 3 => Tr.L(" (Sturz/Kollision)"), _ => line.Shell is { } shell ? $" ({shell})" : "" };
            // The amount gets a minus sign and group separators, and the entry takes the neutral
            // colour when the attacker is not among the vehicles.
            return new($"−{line.Amount:N0}", (by == null ? "" : Label(by)) + cause, by == null ? NeutralDamage : Side(by));
        }
        // The direction each hit came from, read off the attacker's own recorded
        // position at the time of the hit.
        if (!ownView
            || watchedInstead(movement, time) is not null
            || movement.TrackOf(recorder.EntityId)
                is not { } recorderTrack
            || VehicleTimeline.At(movement, recorderTrack, time, ownTeam, groundAt) is not { } me)
        {
            // No arrows outside the recorder's own view, while another vehicle is watched, or when
            // the recorder's pose at this time is unknown.
            return;
        }
        var arrows = new List<Replay3DHitArrow>();
        // The camera's forward direction is flattened onto the ground plane; looking straight down
        // leaves it almost zero, and the next line then gives up.
        var forward = new Vector2(viewForward.X, viewForward.Z);
        if (forward.LengthSquared() < 1e-6f) return;
        foreach (var (hit, age) in BattleFeed.RecentHits(damageLog, time))
        {
            // The attacker's pose is taken at the hit's own time, not the current one; attackers
            // with no track or pose are skipped.
            if (movement.TrackOf(hit.Attacker) is not { } from
                || VehicleTimeline.At(movement, from, hit.Time, ownTeam, groundAt)
                    is not { } at) continue;
            var to = new Vector2(at.Position.X - me.Position.X, at.Position.Z - me.Position.Z);
            // Below about a metre the bearing rides on recorded-position noise.
            if (to.LengthSquared() < 1f) continue;
            // atan2(cross, dot) gives the signed angle from forward to the attacker in (−π, π].
            // With forward (0, 1) and the attacker at (1, 0), cross is −1 and dot is 0, giving
            // −π/2, stored negated as π/2.
            var angle = Math.Atan2(forward.X * to.Y - forward.Y * to.X,
                forward.X * to.X + forward.Y * to.Y);
            arrows.Add(new(-angle, "−" + hit.Amount.ToString("N0", CultureInfo.CurrentCulture), age));
        }
        HitArrows = arrows;
    }

    /// <summary>
    /// A kill by another vehicle always uses the plain verb. A kill without one uses reason 1 or 3
    /// for a specific verb; every other reason, including 2, gets the generic one.
    /// </summary>
    static string verbOf(int reason, bool byOther) => byOther
        ? Tr.L("zerstört")
        : reason switch { 1 => Tr.L("ist verbrannt"), 3 => Tr.L("ist abgestürzt"), _ => Tr.L("wurde zerstört") };

    /// <summary>
    /// Reasons 1 to 3 mean fire, ramming and a fall, as in the damage log; any other reason gets
    /// the generic title.
    /// </summary>
    static string deathTitle(int reason) => reason switch
    {
        1 => Tr.L("Fahrzeug durch Feuer zerstört"),
        2 => Tr.L("Fahrzeug durch Rammen zerstört"),
        3 => Tr.L("Fahrzeug durch Sturz zerstört"),
        _ => Tr.L("Fahrzeug zerstört"),
    };

    /// <summary>
    /// Every kind other than AP, APCR and HEAT is labelled HE.
    /// </summary>
    static string shellLabel(ShellKind shell) => shell switch
    {
        ShellKind.AP => "AP", ShellKind.APCR => "APCR", ShellKind.HEAT => "HEAT", _ => "HE",
    };

    /// <summary>The vehicle's short name as the game shows it ("T110E5" not
    /// "US_T110E5") — from the injected short-name table when the region data is
    /// loaded, otherwise from the replay's own tag cleaned up.</summary>
    private string shortTankName(ReplayMovement movement, ReplayVehicle vehicle, float time)
    {
        // The first lookup uses the compact descriptor the vehicle had at this time, preferring
        // ShortName over VehicleName.
        if (movement.TankAt(vehicle.EntityId, time) is { } compact
            && TankInfo?.GetValueOrDefault(compact) is { } shown)
        {
            return shown.ShortName ?? shown.VehicleName;
        }
        // Next, the replay's tag is tried when it is non-empty; failing both, tankName supplies
        // the name.
        return vehicle.VehicleTag.Length > 0
            && VehicleInfo?.GetValueOrDefault(vehicle.VehicleTag) is { } named
                ? named.ShortName ?? named.VehicleName
                : tankName(movement, vehicle, time);
    }

    /// <summary>Adds the damage panel for the vehicle's class, with its crew and,
    /// for a tank, the turret's angle at this instant.</summary>
    private Replay3DOwn withPanel(Replay3DOwn own, ReplayMovement movement,
        ReplayVehicle vehicle, float time, int ownTeam, bool destroyed)
    {
        // Without panel art, or when the vehicle shows no devices, the entry is returned
        // unchanged.
        if (PanelArt is not { } art || !own.HasDevices) return own;
        var model = Tanks?.GetValueOrDefault(tagAt(movement, vehicle, time));
        // An AT-SPG gets its own panel only when its model is known and has no turret drive; a
        // turreted one, or one with an unknown model (null is not false), falls through to the
        // tank panel.
        var kind = infoAt(movement, vehicle, time)?.VehicleClass switch
        {
            "SPG" => PanelKind.Spg,
            "AT-SPG" when model?.HasTurretDrive == false => PanelKind.AtSpg,
            _ => PanelKind.Tank,
        };
        // A missing layout for the kind falls back to the tank layout; if that is missing too, the
        // entry is returned unchanged.
        if (!art.Layouts.TryGetValue(kind, out var layout)
            && !art.Layouts.TryGetValue(PanelKind.Tank, out layout)) return own;
        var crew = model?.Crew ?? [];
        var track = movement.TrackOf(vehicle.EntityId);
        float gunAngle;
        if (track is null)
        {
            gunAngle = 0;
        }
        else
        {
            var pose = VehicleTimeline.At(
                movement, track, time, ownTeam, groundAt);
            gunAngle = pose?.TurretYaw ?? 0;
        }

        // The turret angle is used only on the tank panel; the others get 0. The with expression
        // leaves the given record as it is and returns a changed copy.
        return own with
        {
            Panel = new(layout, art, crew,
                kind == PanelKind.Tank ? gunAngle : 0, destroyed),
        };
    }

    /// <summary>The map's edges near the shown vehicle, drawn as ribbons over the
    /// terrain that strengthen as the vehicle closes in on them.</summary>
    private void addMapBorder(ReplayMovement movement, float time, int ownTeam)
    {
        // Borders are only drawn for a shown vehicle with a pose that is not destroyed, on a
        // loaded map with uploaded terrain.
        if (Map is not { } world
            || uploadedTerrain is not { } terrain
            || shownEntity(movement, time) is not { } entity
            || movement.TrackOf(entity) is not { } track
            || VehicleTimeline.At(movement, track, time, ownTeam, groundAt)
                is not { Destroyed: false } own)
        {
            return;
        }
        // World Z becomes the vector's Y here, so the map's Min.Y and Max.Y are its z bounds.
        var position = new Vector2(own.Position.X, own.Position.Z);
        (float Gap, Vector2 Foot, Vector2 Along, float From, float To)[] sides =
        [
            (position.X - world.Min.X, new(world.Min.X, position.Y), Vector2.UnitY,
                world.Min.Y, world.Max.Y),
            (world.Max.X - position.X, new(world.Max.X, position.Y), Vector2.UnitY,
                world.Min.Y, world.Max.Y),
            (position.Y - world.Min.Y, new(position.X, world.Min.Y), Vector2.UnitX,
                world.Min.X, world.Max.X),
            (world.Max.Y - position.Y, new(position.X, world.Max.Y), Vector2.UnitX,
                world.Min.X, world.Max.X),
        ];
        // For each edge: the gap from the vehicle, the foot of the perpendicular on that edge, the
        // edge's direction, and its extent along that direction.
        foreach (var (gap, foot, along, from, to) in sides)
        {
            if (gap > BorderShow) continue;
            // Strength rises as the gap shrinks: with BorderShow 100, a gap of 25 gives 0.75. A
            // negative gap, beyond the edge, clamps to full strength.
            var full = 1 - Math.Max(0, gap) / BorderShow;
            // The vehicle's own coordinate along the edge, where the ribbon is strongest.
            var centre = Vector2.Dot(foot, along);
            Vector3 at(float d)
            {
                // The point d along the edge, lifted BaseRingLift above the terrain height there.
                var p = foot + along * (d - centre);
                return new(p.X, terrain.HeightAt(p.X, p.Y) + BaseRingLift, p.Y);
            }
            // Only the stretch of the edge near the vehicle is drawn, fading
            // toward both ends.
            var lo = MathF.Max(from, centre - BorderReach);
            // The drawn stretch is clipped both to the map's extent and to BorderReach either side
            // of the vehicle.
            var hi = MathF.Min(to, centre + BorderReach);
            for (var cut = lo; cut < hi; cut += BorderStep)
            {
                var end = MathF.Min(hi, cut + BorderStep);
                // Each piece fades linearly from its centre: a piece whose middle lies half of
                // BorderReach from the vehicle gets half of full.
                var level = full * (1 - Math.Abs((cut + end) / 2 - centre) / BorderReach);
                addRibbon(at(cut), at(end), BorderColor, level, level, BorderPixels, level);
            }
        }
    }

    public HeatTexture? Heat
    {
        // Backed by HeatProperty, so it takes part in Avalonia's property system and binding.
        get => GetValue(HeatProperty);
        set => SetValue(HeatProperty, value);
    }

    /// <summary>Your own team, for the enemies-only heat areas.</summary>
    public int OwnTeam
    {
        get => GetValue(OwnTeamProperty);
        set => SetValue(OwnTeamProperty, value);
    }

    /// <summary>Ground under the cursor, while no replay is shown.</summary>
    public GroundHover? GroundHover => groundHover;

    private void initHeat(GL api)
    {
        // The heat program is linked on every init, but the flag keeps repeat calls from adding
        // the pointer handlers twice.
        heatProgram = link(api, HeatVertex, HeatFragment);
        if (!groundHandlers)
        {
            groundHandlers = true;
            // The final true argument makes the handlers run even for events already marked
            // handled, so hovering keeps working over other input.
            AddHandler(PointerMovedEvent, (_, e) =>
                trackGround(e.GetPosition(this)), Avalonia.Interactivity.RoutingStrategies.Bubble, true);
            AddHandler(PointerExitedEvent, (_, _) => trackGround(null),
                Avalonia.Interactivity.RoutingStrategies.Direct, true);
            AddHandler(PointerReleasedEvent, (_, e) =>
                trackGround(e.GetPosition(this)), Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        }
    }

    private void deinitHeat(GL api)
    {
        // Texture name 0 means none was created; after deletion both names are zeroed and
        // uploadedHeat is cleared, so the next upload starts afresh.
        if (heatTexture != 0) api.DeleteTexture(heatTexture);
        api.DeleteProgram(heatProgram);
        heatProgram = heatTexture = 0;
        uploadedHeat = null;
    }

    /// <summary>Only outside a replay.</summary>
    private void trackGround(Point? at)
    {
        // While a replay is loaded the pointer is ignored and no redraw is requested.
        if (Movement != null) return;
        groundPointer = at;
        RequestNextFrameRendering();
    }
}
