/*
 * Handles several parts of the 3D replay view. It uploads a heat map texture only when the Heat
 * value changes and draws it as a blended overlay on the terrain mesh. When no movement data is
 * loaded, it casts the pointer onto the terrain to publish a ground hover point and frames the
 * camera over the whole map. It also draws base rings, binds material-mix textures and advances
 * destruction state for placed objects. For the recording vehicle in scope mode it builds the
 * scope readout: aim circle, shot forecast, zoom and aim distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.OpenGL.Controls;
using Avalonia.Rendering;
using Silk.NET.OpenGL;
using WoTFileReader.App.ViewModels;
using WoTFileReader.Replay;
using WoTFileReader.Armor;
using System.Numerics;
using System.Runtime.InteropServices;

namespace WoTFileReader.App.Controls;

/// <summary>
/// ワールド空間のリプレイ 3D ビュー (Silk.NET.OpenGLES 使用)。
/// </summary>
public sealed partial class Replay3DView : OpenGlControlBase, ICustomHitTest
{
    /// <summary>
    /// Gun accuracy, shell table and per-vehicle armor for the scope come from this value;
    /// updateScope rebuilds its cached aim circle when the accuracy changes.
    /// </summary>
    public ReplayScopeData? ScopeData
    {
        get => GetValue(ScopeDataProperty);
        set => SetValue(ScopeDataProperty, value);
    }

    /// <summary>
    /// Reset to null at the start of every updateScope call, so it stays null unless scope mode and
    /// every required input are present.
    /// </summary>
    public Replay3DScope? Scope { get; private set; }

    /// <summary>ヒートマップが変わったときだけテクスチャを GPU へ載せ直す。</summary>
    private void syncHeat(GL api)
    {
        // When Heat equals the value last uploaded, the existing texture is kept and nothing
        // touches the GPU.
        if (uploadedHeat == Heat)
        {
            return;
        }
        // The old texture is released first, so a null Heat leaves heatTexture at 0, which
        // drawHeat treats as nothing to draw.
        if (heatTexture != 0)
        {
            api.DeleteTexture(heatTexture);
            heatTexture = 0;
        }
        uploadedHeat = Heat;
        if (uploadedHeat is { } heat)
        {
            heatTexture = api.GenTexture();
            api.BindTexture(TextureTarget.Texture2D, heatTexture);
            // Tight row packing is set for this upload only, and the GL default of 4 is restored
            // right after.
            api.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
            unsafe
            {
                // TexImage2D reads Width × Height × 4 bytes from this pointer, so Pixels must hold
                // at least that many.
                fixed (byte* data = heat.Pixels)
                {
                    api.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8,
                        (uint)heat.Width, (uint)heat.Height, 0, PixelFormat.Rgba,
                        PixelType.UnsignedByte, data);
                }
            }
            api.PixelStore(PixelStoreParameter.UnpackAlignment, 4);
            // Smooth selects linear filtering; otherwise nearest filtering keeps cells as hard
            // blocks. Clamping stops edge cells from sampling the opposite border.
            int filter = heat.Smooth ? (int)GLEnum.Linear : (int)GLEnum.Nearest;
            api.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, filter);
            api.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, filter);
            api.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
            api.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
        }
    }

    /// <summary>
    /// 被弾ヒートマップを地形メッシュに重ねて描く。
    /// </summary>
    private unsafe void drawHeat(GL api, Matrix4x4 viewProjection)
    {
        // Both run before the early return, so texture changes and hover state stay current even
        // on frames where nothing is drawn.
        syncHeat(api);
        updateGroundHover();
        if (heatTexture == 0 || uploadedHeat is not { } heat || terrainIndexCount == 0)
        {
            return;
        }
        api.UseProgram(heatProgram);
        setMatrix(api, heatProgram, "uViewProjection", viewProjection);
        // Origin and reciprocal extents are sent, for example MinX −500 and SizeX 1000 give 0.001
        // as the third component.
        api.Uniform4(uniform(api, heatProgram, "uHeatRect"),
            heat.MinX, heat.MinZ, 1f / heat.SizeX, 1f / heat.SizeZ);
        api.Uniform2(uniform(api, heatProgram, "uSize"), (float)heat.Width, (float)heat.Height);
        api.Uniform1(uniform(api, heatProgram, "uSmooth"), heat.Smooth ? 1f : 0f);
        api.Uniform1(uniform(api, heatProgram, "uOpacity"), HeatOpacity);
        api.Uniform1(uniform(api, heatProgram, "uDim"), HeatDim);
        api.Uniform3(uniform(api, heatProgram, "uLight"), Light.X, Light.Y, Light.Z);
        api.ActiveTexture(TextureUnit.Texture0);
        api.BindTexture(TextureTarget.Texture2D, heatTexture);
        api.Uniform1(uniform(api, heatProgram, "uHeat"), 0);
        api.Enable(EnableCap.Blend);
        // One / OneMinusSrcAlpha is premultiplied-alpha blending: the source colour is added
        // unscaled and the existing colour is attenuated by the source alpha.
        api.BlendFunc(BlendingFactor.One, BlendingFactor.OneMinusSrcAlpha);
        // The terrain mesh is drawn a second time, so Lequal plus a negative polygon offset lets
        // the overlay pass the depth test against the terrain already drawn. Depth writes stay off
        // during the draw; afterwards depth writes and the Less function are restored.
        api.DepthFunc(DepthFunction.Lequal);
        api.DepthMask(false);
        api.Enable(EnableCap.PolygonOffsetFill);
        api.PolygonOffset(-1f, -1f);
        api.BindVertexArray(terrainVao);
        api.DrawElements(PrimitiveType.Triangles, terrainIndexCount, DrawElementsType.UnsignedInt, null);
        api.Disable(EnableCap.PolygonOffsetFill);
        api.DepthMask(true);
        api.DepthFunc(DepthFunction.Less);
        api.Disable(EnableCap.Blend);
    }

    /// <summary>
    /// ポインター位置から地面へレイを飛ばし, 当たった地点を GroundHover に出す。
    /// </summary>
    private void updateGroundHover()
    {
        // Stays null whenever any condition below fails, which clears the hover.
        GroundHover? next = null;
        // 地面ホバーは移動データのないリプレイでだけ求める
        if (Movement is null && groundPointer is { } pointer && dragging == PointerUpdateKind.Other &&
            uploadedTerrain is { } terrain && Bounds is { Width: > 0, Height: > 0 })
        {
            // Pointer pixels map to normalized device coordinates, e.g. x 600 in an 800-wide view
            // gives ndcX 0.5, and Y is flipped.
            float aspect = (float)(Bounds.Width / Bounds.Height);
            float ndcX = (float)(2d * pointer.X / Bounds.Width - 1d);
            float ndcY = (float)(1d - 2d * pointer.Y / Bounds.Height); // 画面 Y は下向き
            // The ray direction is not normalized: at the view centre it is exactly viewForward,
            // and at the edges it is offset by tan(fov/2), scaled by aspect horizontally. The
            // terrain is searched up to 12000 units along it.
            Vector3 up = Vector3.Normalize(Vector3.Cross(viewForward, viewRight));
            Vector3 direction = viewForward
                + viewRight * (ndcX * viewTanHalfFov * aspect) + up * (ndcY * viewTanHalfFov);
            if (TerrainRay.Hit(terrain.HeightAt, viewEye, direction, 12000f) is { } hit)
            {
                next = new GroundHover(pointer, hit);
            }
        }
        // The property is raised only on an actual change, so a hover that holds still raises
        // nothing.
        if (next != groundHover)
        {
            SetAndRaise(GroundHoverProperty, ref groundHover, next);
        }
    }

    /// <summary>俯瞰用の地形を載せ, カメラを全体が見える向きに置く。</summary>
    private void placeOverview(MapTerrain terrain)
    {
        // Framing happens once per new terrain object and never when movement data exists, so
        // later calls leave a user-moved camera alone.
        if (Movement is not null || ReferenceEquals(overviewTerrain, terrain))
        {
            return;
        }
        overviewTerrain = terrain;
        Vector2 center;
        float size;
        // Map bounds take priority over the terrain extent; the Vector2 Y component is world Z.
        // E.g. Min (−500,−500) and Max (500,300) give centre (0,−100) and size 1000.
        if (Map is { } map)
        {
            center = (map.Min + map.Max) / 2f;
            size = Math.Max(map.Max.X - map.Min.X, map.Max.Y - map.Min.Y);
        }
        else
        {
            center = new Vector2(
                terrain.OriginX + terrain.SizeX / 2f, terrain.OriginZ + terrain.SizeZ / 2f);
            size = Math.Max(terrain.SizeX, terrain.SizeZ);
        }
        // The target is placed on the terrain surface at the centre, so the pitch and distance
        // orbit a point on the ground.
        camera.Target = new Vector3(center.X, terrain.HeightAt(center.X, center.Y), center.Y);
        camera.Yaw = 0;
        camera.SetPitch(OverviewPitch);
        camera.SetDistance(size * OverviewDistance);
    }

    /// <summary>
    /// 戦域マップ相当のベースリングを GL で描く。
    /// </summary>
    private unsafe void drawMapOnly(GL api, Matrix4x4 viewProjection)
    {
        if (Map is not { } map || uploadedTerrain is not { } terrain)
        {
            return;
        }
        // The effects list is a reusable vertex scratch buffer, refilled from scratch on every
        // call.
        effects.Clear();
        foreach (var point in map.Points.Where(p =>
            p.Kind is MapPointKind.Base or MapPointKind.ControlPoint))
        {
            // Control points, and every base when OwnTeam is 0, use the neutral colour; otherwise
            // the colour depends on whether the base's team matches OwnTeam.
            Vector3 color = point.Kind == MapPointKind.ControlPoint || OwnTeam == 0 ? NeutralBase
                : point.Team == OwnTeam ? Ally : Enemy;
            addRing(terrain, point.Position, BaseRadius, 1f, color, BaseRingPixels, BaseRingStrength, false);
        }
        // Besides skipping an empty draw, this guard is required because taking &effectArray[0] on
        // an empty span throws.
        if (effects.Count == 0)
        {
            return;
        }
        api.UseProgram(effectProgram);
        setMatrix(api, effectProgram, "uViewProjection", viewProjection);
        api.BindVertexArray(effectVao);
        api.BindBuffer(BufferTargetARB.ArrayBuffer, effectVbo);
        // The span views the list's backing array without copying, so the list must not change
        // while it is pinned.
        var effectArray = CollectionsMarshal.AsSpan(effects);
        fixed (float* data = &effectArray[0])
        {
            api.BufferData(BufferTargetARB.ArrayBuffer,
                (nuint)(effectArray.Length * sizeof(float)), data, BufferUsageARB.DynamicDraw);
        }
        api.Enable(EnableCap.Blend);
        api.BlendFunc(BlendingFactor.One, BlendingFactor.OneMinusSrcAlpha);
        api.DepthMask(false);
        // The vertex count is the float count divided by FloatsPerEffectVertex.
        api.DrawArrays(PrimitiveType.Triangles, 0, (uint)(effects.Count / FloatsPerEffectVertex));
        api.DepthMask(true);
        api.Disable(EnableCap.Blend);
    }

    private void focusView()
    {
        Focus();
    }

    /// <summary>
    /// Project yields a fraction of the view, which is scaled here to pixel coordinates; a null
    /// from Project passes through as null.
    /// </summary>
    private Point? projectToScreen(Vector3 world, Matrix4x4 viewProjection, double width, double height)
    {
        if (camera.Project(world, viewProjection) is not { } screen)
        {
            return null;
        }
        return new Point(screen.X * width, screen.Y * height);
    }

    private void onPointerMovedOverGround(object? sender, PointerEventArgs e)
    {
        trackGround(e.GetPosition(this));
    }

    /// <summary>
    /// Leaving the control passes null to trackGround, unlike the move and release handlers, which
    /// pass the pointer position.
    /// </summary>
    private void onPointerExitedGround(object? sender, PointerEventArgs e)
    {
        trackGround(null);
    }

    private void onPointerReleasedOverGround(object? sender, PointerReleasedEventArgs e)
    {
        trackGround(e.GetPosition(this));
    }

    private sealed record ObjectMesh(
        uint Vao, uint Vbo, uint InstanceVbo, IReadOnlyList<MapObjectDraw> Draws, uint Instances);

    /// <summary>
    /// Batches that start hidden get all-zero matrices, which collapse every instance to a point.
    /// Other batches share the batch's own array rather than a copy.
    /// </summary>
    private static Matrix4x4[] restInstances(MapObjectBatch batch)
    {
        return batch.StartsHidden ? new Matrix4x4[batch.Instances.Length] : batch.Instances;
    }

    /// <summary>
    /// 配置物の追加バッファを削除し, 崩壊状態とともにリセットする。
    /// </summary>
    private void deleteObjectExtras(GL api)
    {
        // GL buffers are deleted before the handles are forgotten; resetObjectExtras alone only
        // drops the handles and state without any GL call.
        foreach (uint vbo in secondUvBuffers)
        {
            api.DeleteBuffer(vbo);
        }
        resetObjectExtras();
    }

    private void resetObjectExtras()
    {
        secondUvBuffers.Clear();
        // Clearing destructionOf makes the next syncDestruction build a fresh DestructionState.
        destruction = null;
        destructionOf = null;
    }

    private unsafe void uploadSecondUvs(GL api, MapObjectBatch batch)
    {
        float[]? secondUvs = batch.SecondUvs;
        // No buffer and no attribute are created when there is nothing to upload.
        if (secondUvs is null || secondUvs.Length == 0)
        {
            return;
        }
        uint vbo = api.GenBuffer();
        secondUvBuffers.Add(vbo);
        api.BindBuffer(BufferTargetARB.ArrayBuffer, vbo);
        fixed (float* data = secondUvs)
        {
            api.BufferData(BufferTargetARB.ArrayBuffer,
                (nuint)(secondUvs.Length * sizeof(float)), data, BufferUsageARB.StaticDraw);
        }
        // Two floats per vertex with an 8-byte stride, attached to whichever vertex array is bound
        // at the time of the call.
        attribute(api, SecondUvAttribute, 2, 8, 0);
    }

    /// <summary>
    /// GL uniforms target the program in use, so objectProgram must be current. Samplers are pinned
    /// to fixed units, and mixing starts disabled.
    /// </summary>
    private void prepareMix(GL api)
    {
        api.Uniform1(uniform(api, objectProgram, "uTile1"), Tile1Unit);
        api.Uniform1(uniform(api, objectProgram, "uTile2"), Tile2Unit);
        api.Uniform1(uniform(api, objectProgram, "uMask"), MaskUnit);
        api.Uniform1(uniform(api, objectProgram, "uDirt"), DirtUnit);
        api.Uniform1(uniform(api, objectProgram, "uGlobal"), GlobalUnit);
        api.Uniform1(uniform(api, objectProgram, "uMix"), 0f);
        api.Uniform1(uniform(api, objectProgram, "uHasGlobal"), 0f);
    }

    private void bindMix(GL api, MapObjectDraw draw)
    {
        // An out-of-range index yields handle 0, which the checks below treat as a missing
        // texture.
        uint texture(int index) =>
            index < 0 || index >= objectTextures.Count ? 0 : objectTextures[index];

        void bind(int unit, uint handle)
        {
            api.ActiveTexture(TextureUnit.Texture0 + unit);
            api.BindTexture(TextureTarget.Texture2D, handle);
        }

        void disable()
        {
            api.Uniform1(uniform(api, objectProgram, "uMix"), 0f);
            api.Uniform1(uniform(api, objectProgram, "uHasGlobal"), 0f);
        }

        IReadOnlyList<MapObjectMix>? mixes = uploadedObjects?.Mixes;
        if (draw.Mix < 0 || mixes is null || draw.Mix >= mixes.Count)
        {
            disable();
            return;
        }
        MapObjectMix mix = mixes[draw.Mix];
        // The Tiles kind needs Tile1, Tile2 and the mask; any other kind needs only Tile1.
        bool blend = mix.Kind == MaterialMixKind.Tiles;
        if (texture(mix.Tile1) == 0 || blend && (texture(mix.Tile2) == 0 || texture(mix.Mask) == 0))
        {
            disable();
            return;
        }
        bind(Tile1Unit, texture(mix.Tile1));
        if (blend)
        {
            bind(Tile2Unit, texture(mix.Tile2));
            bind(MaskUnit, texture(mix.Mask));
            uint dirt = texture(mix.Dirt);
            bind(DirtUnit, dirt);
            api.Uniform4(uniform(api, objectProgram, "uTint0"), mix.Tint0.X, mix.Tint0.Y, mix.Tint0.Z, mix.Tint0.W);
            api.Uniform4(uniform(api, objectProgram, "uTint1"), mix.Tint1.X, mix.Tint1.Y, mix.Tint1.Z, mix.Tint1.W);
            api.Uniform4(uniform(api, objectProgram, "uTint2"), mix.Tint2.X, mix.Tint2.Y, mix.Tint2.Z, mix.Tint2.W);
            api.Uniform2(uniform(api, objectProgram, "uTileScale"), mix.TileScale.X, mix.TileScale.Y);
            api.Uniform4(uniform(api, objectProgram, "uMaskRect"),
                mix.MaskRect.X, mix.MaskRect.Y, mix.MaskRect.Z, mix.MaskRect.W);
            // With no dirt texture, unit DirtUnit is bound to 0 and the dirt strength is sent as
            // 0.
            api.Uniform1(uniform(api, objectProgram, "uDirtStrength"), dirt != 0 ? mix.DirtStrength : 0f);
        }
        // A global texture is only considered for the Tiles kind.
        uint global = blend ? texture(mix.Global) : 0;
        if (global != 0)
        {
            bind(GlobalUnit, global);
        }
        api.Uniform1(uniform(api, objectProgram, "uHasGlobal"), global != 0 ? 1f : 0f);
        // uMix is 1 for tile blending and 2 for the single-tile path; disable() leaves it at 0.
        api.Uniform1(uniform(api, objectProgram, "uMix"), blend ? 1f : 2f);
        // Unit 0 is made active again after the extra units were bound.
        api.ActiveTexture(TextureUnit.Texture0);
    }

    /// <summary>
    /// 崩壊タイムラインを時刻まで進め, 変わった配置群のインスタンス行列だけを載せ直す。
    /// </summary>
    private unsafe void syncDestruction(GL api, float time)
    {
        // Each batch index is used to index objectMeshes, so every batch must have a mesh before
        // anything is synced.
        if (uploadedObjects is not { } objects || objects.Destruction is not { } timeline ||
            objectMeshes.Count < objects.Batches.Count)
        {
            return;
        }
        // State is rebuilt whenever the uploaded objects instance changes; otherwise it carries on
        // from the previous time.
        if (!ReferenceEquals(destructionOf, objects))
        {
            destruction = new DestructionState(objects, timeline);
            destructionOf = objects;
        }
        // Only the batch indices returned by Update are re-uploaded. BufferSubData writes into
        // existing storage, so each instance array must fit the buffer created for that batch.
        foreach (int batch in destruction!.Update(time))
        {
            Matrix4x4[] instances = destruction.InstancesOf(batch);
            api.BindBuffer(BufferTargetARB.ArrayBuffer, objectMeshes[batch].InstanceVbo);
            fixed (Matrix4x4* data = instances)
            {
                api.BufferSubData(BufferTargetARB.ArrayBuffer, 0,
                    (nuint)(instances.Length * sizeof(Matrix4x4)), data);
            }
        }
    }

    private void updateScope(ReplayMovement? movement, (VehicleTrack Track, VehiclePose Pose)? tracked,
        CameraRigResult? rig, float time, int ownTeam)
    {
        Scope = null;
        // Scope needs scope mode, a camera rig, view data with an aim sample at this time, and a
        // live tracked recorder vehicle.
        if (ViewMode != CameraViewMode.Scope || rig is not { } cameraRig ||
            movement is not { View: { } view } || tracked is not { } target ||
            target.Track.Vehicle is not { IsRecorder: true } own || target.Pose.Destroyed ||
            view.AimAt(time) is not { } aim)
        {
            return;
        }
        double? accuracy = ScopeData?.Gun?.Accuracy;
        // The aim circle is cached and rebuilt only when the movement, Tanks or gun accuracy
        // differ from the values it was built for.
        if (aimCircle is null || !ReferenceEquals(aimCircleFor.Item1, movement) ||
            !ReferenceEquals(aimCircleFor.Item2, Tanks) || aimCircleFor.Item3 != accuracy)
        {
            aimCircleFor = (movement, Tanks, accuracy);
            aimCircle = new AimCircle(view, at => ownGunAt(movement, target.Track, at, ownTeam), accuracy);
        }
        double? aimed = aimCircle.At(time)?.Aimed;
        Scope = new Replay3DScope(
            cameraRig.HideVehicle,
            aimed,
            forecastAt(movement, own, in target.Pose, in aim, time, ownTeam),
            0.93f / Math.Max(0.01f, cameraRig.Pose.Fov),
            Vector3.Distance(aim.Target, target.Pose.Position));
    }

    private Vector3? ownGunAt(ReplayMovement movement, VehicleTrack track, float time, int ownTeam)
    {
        // Returns null when the vehicle is destroyed or has no pose at that time.
        if (movement.IsDestroyedAt(track.EntityId, time) ||
            VehicleTimeline.At(movement, track, time, ownTeam, null) is not { } pose)
        {
            return null;
        }
        VehicleMounting mounting = mountingOf(movement, track, time);
        // With System.Numerics row vectors, the turret-to-hull transform applies first and then
        // hull-to-world, carrying the gun pivot into world space.
        return Vector3.Transform(mounting.GunPivot,
            VehicleTimeline.TurretToHull(pose.TurretYaw, mounting.TurretPivot) *
            VehicleTimeline.HullToWorld(ref pose, mounting.HullPosition));
    }

    private ShotForecast forecastAt(ReplayMovement movement, ReplayVehicle own, in VehiclePose ownPose,
        in AimSample aim, float time, int ownTeam)
    {
        // Returns None without scope data, without an own vehicle, without a loaded shell, or when
        // that shell is missing from the gun's table.
        if (ScopeData is not { Gun: { } gun } scope || movement.OwnVehicle is null ||
            ownTimeline?.At(time).LoadedShell is not { } loaded ||
            !gun.Shells.TryGetValue(loaded, out var shell))
        {
            return ShotForecast.None;
        }
        // Tracks are scanned in order and the first non-None forecast wins.
        foreach (VehicleTrack track in movement.Tracks)
        {
            // Only living, unhidden enemies with a known tank model and armor are considered.
            if (track.Vehicle is not { IsRecorder: false } vehicle || vehicle.Team == own.Team)
            {
                continue;
            }
            if (HiddenEntities?.Contains(track.EntityId) == true || movement.IsDestroyedAt(track.EntityId, time))
            {
                continue;
            }
            string tag = tagAt(movement, vehicle, time);
            if (Tanks?.GetValueOrDefault(tag) is not { } model || !scope.Armor.TryGetValue(tag, out var armor))
            {
                continue;
            }
            // The pose is sampled 0.2 s earlier, and targets farther than ScopeTargetReach from
            // the gun point are skipped; squared distances avoid a square root.
            if (VehicleTimeline.At(movement, track, time - 0.2f, ownTeam, groundAt) is not { } pose ||
                !pose.Visible || pose.Destroyed ||
                Vector3.DistanceSquared(pose.Position, aim.GunPoint) > ScopeTargetReach * ScopeTargetReach)
            {
                continue;
            }
            VehicleMounting mounting = model.Mounting;
            var (hull, turret, barrel) = AimForecast.Parts(ref pose, ref mounting);
            ShotForecast forecast = AimForecast.Of(armor, ref hull, ref turret, ref barrel,
                aim.GunPoint, aim.GunDirection, ownPose.Position, shell);
            if (forecast != ShotForecast.None)
            {
                return forecast;
            }
        }
        return ShotForecast.None;
    }

    /// <summary>
    /// Each timer tick applies the currently held movement keys.
    /// </summary>
    private void onMoveTick(object? sender, EventArgs e)
    {
        moveWithKeys();
    }
}
