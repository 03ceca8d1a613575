using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Avalonia;
using Avalonia.Input;
using Avalonia.OpenGL;
using Avalonia.OpenGL.Controls;
using Avalonia.Rendering;
using Avalonia.Threading;
using Silk.NET.OpenGL;
using WoTFileReader.App;
using WoTFileReader.App.ViewModels;
using WoTFileReader.Armor;
using WoTFileReader.Replay;

namespace WoTFileReader.App.Controls
{
    public sealed partial class Replay3DView : OpenGlControlBase, ICustomHitTest
    {
	private void draw(GL api, int width, int height, uint target)
	{
		ensureTarget(api, width, height);
		syncResources(api);

		// Everything goes to the off-screen color buffer, then the finished frame is
		// blitted into whatever buffer the caller handed over.
		api.BindFramebuffer(FramebufferTarget.Framebuffer, colorFbo);
		api.Viewport(0, 0, (uint)width, (uint)height);
		api.Disable(EnableCap.Blend);
		api.Disable(EnableCap.CullFace);
		api.Enable(EnableCap.DepthTest);
		api.DepthFunc(DepthFunction.Less);
		api.DepthMask(true);
		api.ColorMask(true, true, true, true);

		// The sky shows behind a map; without one the view stays empty.
		var terrain = uploadedTerrain;
		var background = terrain != null ? Sky : Empty;
		api.ClearColor(background.X, background.Y, background.Z, 1);
		// Clear obeys the write masks, so the stencil, depth and color masks are opened first. A
		// pass may have left any of them narrower.
		api.StencilMask(0xFF);
		api.Clear((uint)(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit | ClearBufferMask.StencilBufferBit));
		if (terrain == null)
		{
			publishCamera(null);
		}
		else
		{
			// Team 1 is assumed when there is no recorder.
			int ownTeam = Movement?.Vehicles.FirstOrDefault(v => v.IsRecorder)?.Team ?? 1;
			placeCamera(Movement, terrain, (float)Time, ownTeam);
			placeOverview(terrain);
			camera.KeepAbove(terrain.HeightAt, 1.5f);

			float aspect = (float)width / height;
			var tracked = viewedVehicle(Movement, (float)Time, ownTeam);
			// Capped at 0.1 s so that a long gap between frames does not move the clearance in one
			// jump. The restart makes the next reading measure from this frame.
			float clearanceSeconds = Math.Min(0.1f, (float)clearanceClock.Elapsed.TotalSeconds);
			clearanceClock.Restart();

			// The camera is kept out of map objects only while they are shown.
			var collision = ShowObjects ? Objects?.Collision : null;
			var frame = tracked is { } vehicle
				? CameraRig.Compute(ViewMode, Movement!, vehicle.Track, ref vehicle.Pose, (float)Time,
					mountingOf(Movement!, vehicle.Track, (float)Time), thirdDistance, scopeZoom, terrain.HeightAt,
					(pivot, eye, forward) =>
					{
						// A horizontal direction at right angles to the view direction.
						var back = Vector3.Normalize(new Vector3(forward.Z, 0, -forward.X));
						float allowed = thirdClearance.Limit(pivot, eye, back, Vector3.UnitY, collision, terrain.HeightAt, clearanceSeconds, destruction);
						// Pulls the eye toward the pivot until it is only the allowed distance
						// out. With 10 m between them and 4 m allowed, t is 0.4. The 0.01 floor
						// keeps an eye sitting on the pivot from dividing by zero.
						return Vector3.Lerp(pivot, eye, allowed / Math.Max(0.01f, Vector3.Distance(pivot, eye)));
					})
				: null;
			// Backing away from a wall at the camera's own pace, rather than snapping out of it.
			camera.ViewLimit = null;
			// Keeps frames coming while the clearance is still easing, even with no input.
			if (thirdClearance.Moving) RequestNextFrameRendering();

			var viewProjection = frame.HasValue
				? OrbitCamera.ViewProjection(frame.Value.Pose.Eye, frame.Value.Pose.Rotation, frame.Value.Pose.Fov, aspect)
				: camera.ViewProjection(aspect);
			(viewEye, viewRight, viewForward) = frame.HasValue
				? (frame.Value.Pose.Eye, Vector3.Transform(Vector3.UnitX, frame.Value.Pose.Rotation), Vector3.Transform(Vector3.UnitZ, frame.Value.Pose.Rotation))
				: (camera.Eye, camera.Right, camera.Forward);
			viewTanHalfFov = frame.HasValue ? MathF.Tan(frame.Value.Pose.Fov / 2) : camera.TanHalfFov;
			// Scope sprites belong to the reticle, not to the space it sits in.
			markerShrink = frame.HasValue ? CameraRig.MarkerShrink(frame.Value.Pose.Fov) : 1;
			// The game's own view position and yaw, which is what its device marker shows too.
			publishCamera(!frame.HasValue && ViewMode == CameraViewMode.Free
				? WoTFileReader.Replay.MinimapCamera.From(camera.Eye, camera.Yaw, camera.TanHalfFov, aspect)
				: null);
			// A hidden vehicle is not drawn, so the scope does not look through its own model.
			hiddenVehicle = frame is { HideVehicle: true } ? tracked!.Value.Track.EntityId : null;
			viewedEntity = frame.HasValue ? tracked!.Value.Track.EntityId : null;
			scopeCenter = frame is { HideVehicle: true };

			applyEnvironment(api);
			drawSky(api, aspect);
			drawTerrain(api, viewProjection);
			drawHeat(api, viewProjection);
			if (ShowObjects)
			{
				syncDestruction(api, (float)Time);
				drawObjects(api, viewProjection, false);
			}

			// The fill is drawn after the terrain and before the tanks, so cover stays in front of it.
			var aimed = Movement is null ? null : aimedTarget(Movement, (float)Time, ownTeam);
			if (aimed is { } hiddenTarget)
			{
				drawHiddenFill(api, hiddenTarget, viewProjection);
			}

			if (Movement != null)
			{
				drawVehicles(api, Movement, viewProjection, (float)Time, ownTeam);
			}
			if (ShowObjects)
			{
				drawObjects(api, viewProjection, true);
			}
			drawWater(api, viewProjection);

			if (Movement == null)
			{
				drawMapOnly(api, viewProjection);
			}

			if (Movement != null)
			{
				if (aimed is { } outlineTarget)
				{
					drawOutline(api, outlineTarget, viewProjection, width, height);
				}
				drawEffects(api, Movement, viewProjection, (float)Time, ownTeam);
				updateDamageNumbers(Movement, viewProjection, (float)Time, ownTeam);
				updatePings(Movement, viewProjection, (float)Time, ownTeam);
				updateLabels(Movement, viewProjection, (float)Time, ownTeam);
				updateHud(Movement, (float)Time, ownTeam);
				updateFeed(Movement, (float)Time, ownTeam, frame.HasValue);
			}
			updateCrosshair(Movement, tracked, frame.HasValue, viewProjection, (float)Time);
			updateScope(Movement, tracked, frame, (float)Time, ownTeam);
			LabelsChanged?.Invoke();
		}

		// The frame is finished before the caller's highlight or screenshot code sees
		// the buffer, so neither has to know there are two.
		api.BindFramebuffer(FramebufferTarget.ReadFramebuffer, colorFbo);
		api.BindFramebuffer(FramebufferTarget.DrawFramebuffer, target);
		api.BlitFramebuffer(0, 0, width, height, 0, 0, width, height,
			(uint)ClearBufferMask.ColorBufferBit, BlitFramebufferFilter.Nearest);
		// The caller's buffer is left bound for both reading and drawing.
		api.BindFramebuffer(FramebufferTarget.Framebuffer, target);
		api.BindVertexArray(0);
	}

	private void syncResources(GL api)
	{
		syncEnvironment(api);
		syncObjects(api);
		// A terrain state for the current time takes over from Terrain, but only while Terrain
		// itself is set.
		var playable = Terrain is null ? null : TerrainStates?.At((float)Time) ?? Terrain;
		if (playable is null)
		{
			uploadedTerrain = null;
			groundAt = null;
		}
		else if (!ReferenceEquals(uploadedTerrain, playable) || uploadedTerrainStep != Graphics.TerrainStep(playable.SamplesX, playable.SamplesZ))
		{
			uploadTerrain(api, playable);
		}
		// Compared by reference, so any new image object is uploaded again. When MapTexture is
		// null, mapTexture stays 0 and the terrain draws without the image.
		if (!ReferenceEquals(uploadedMap, MapTexture))
		{
			if (mapTexture != 0)
			{
				api.DeleteTexture(mapTexture);
				mapTexture = 0;
			}
			if (MapTexture is { } texture)
			{
				mapTexture = uploadTexture(api, texture, GLEnum.ClampToEdge);
			}
			uploadedMap = MapTexture;
		}

		// Only a few tanks are turned into geometry per frame; the rest follow on later
		// frames, so the first repaint does not stall on the whole roster at once.
		if (Tanks is { } tanks)
		{
			int built = 0;
			foreach (var (tag, model) in tanks)
			{
				if (tankMeshes.ContainsKey(tag))
				{
					continue;
				}
				// Two missing tanks are built per frame; reaching a third asks for another frame
				// and stops. Five missing tanks take three frames: 2, 2 and 1.
				if (built++ == UploadsPerFrame)
				{
					RequestNextFrameRendering();
					break;
				}

				tankMeshes[tag] = uploadTank(api, model.Visual);
			}
		}
	}

	/// <summary>
	/// Sets the free camera's opening view over the map and keeps it on the followed vehicle.
	/// </summary>
	private void placeCamera(ReplayMovement? movement, MapTerrain terrain, float time, int ownTeam)
	{
		var own = movement?.Tracks.FirstOrDefault(t => t.Vehicle?.IsRecorder == true);
		var sample = movement is null || own is null ? null : VehicleTimeline.At(movement, own, time, ownTeam, groundAt);

		if (!cameraPlaced)
		{
			cameraPlaced = true;
			// Runs once: the camera centers on the middle of the map at ground height.
			camera.Target = new Vector3(terrain.OriginX + terrain.SizeX / 2f, terrain.HeightAt(terrain.OriginX + terrain.SizeX / 2f, terrain.OriginZ + terrain.SizeZ / 2f), terrain.OriginZ + terrain.SizeZ / 2f);
			camera.SetDistance(90f);
			camera.SetPitch(0.35f);
			if (sample is { } start)
			{
				camera.Yaw = start.HullYaw;
			}
		}

		// Following a vehicle keeps the camera on it.
		if (FollowedEntity is { } entity && movement?.TrackOf(entity) is { } followed
			&& VehicleTimeline.At(movement, followed, time, ownTeam, groundAt) is { } place)
		{
			// Aimed 2 m above the vehicle's position.
			camera.Target = place.Position + new Vector3(0, 2, 0);
		}
	}

	/// <summary>The vehicle a third-person or scope view is on; none for the free camera.</summary>
	private (VehicleTrack Track, VehiclePose Pose)? viewedVehicle(ReplayMovement? movement, float time, int ownTeam)
	{
		if (movement is null || ViewMode == CameraViewMode.Free)
		{
			return null;
		}
		int? recorder = movement.Vehicles.FirstOrDefault(v => v.IsRecorder)?.EntityId;
		int? watched = watchedInstead(movement, time);
		if (watched is int entity && movement.TrackOf(entity) is { } track
			&& VehicleTimeline.At(movement, track, time, ownTeam, groundAt) is { } place)
		{
			return (track, place);
		}

		// With nothing followed, the view stays on the recorder.
		int? followed = FollowedEntity ?? recorder;
		if (followed is int follow && movement.TrackOf(follow) is { } tracked
			&& VehicleTimeline.At(movement, tracked, time, ownTeam, groundAt) is { } position)
		{
			return (tracked, position);
		}

		return null;
	}

	/// <summary>A vehicle other than the recorder seen at that moment, if any.</summary>
	private int? watchedInstead(ReplayMovement movement, float time)
	{
		int? recorder = movement.Vehicles.FirstOrDefault(v => v.IsRecorder)?.EntityId;
		// Only in docked mode, and only while the recorder, or nothing, is followed. Explicitly
		// following another vehicle turns this off.
		return ViewMode == CameraViewMode.Player
			&& (FollowedEntity ?? recorder) == recorder
			&& CameraRig.WatchedVehicle(movement, time) is { } entity
			&& entity != recorder
				? entity
				: null;
	}

	/// <summary>The vehicle the mode shows, which is the one a marker must never land on.</summary>
	private int? shownEntity(ReplayMovement movement, float time) =>
		watchedInstead(movement, time) ?? FollowedEntity ?? movement.Vehicles.FirstOrDefault(v => v.IsRecorder)?.EntityId;

	/// <summary>Where a vehicle turns, sits and raises its barrel, from its class model.</summary>
	private VehicleMounting mountingOf(ReplayMovement movement, VehicleTrack track, float time) =>
		track.Vehicle is { } vehicle
			&& Tanks?.GetValueOrDefault(tagAt(movement, vehicle, time))?.Mounting is { } mounting
				? mounting
				: default;

	private string tagAt(ReplayMovement movement, ReplayVehicle vehicle, float time) =>
		(movement.TankAt(vehicle.EntityId, time) is int id ? TankTags?.GetValueOrDefault(id) : null) ?? vehicle.VehicleTag;

	/// <summary>The reticle and the shot line over the tank being driven.</summary>
	private void updateCrosshair(ReplayMovement? movement, (VehicleTrack Track, VehiclePose Pose)? tracked, bool active, Matrix4x4 viewProjection, float time)
	{
		if (!active || movement is null || tracked is null || tracked.Value.Pose.Destroyed)
		{
			Crosshair = null;
			return;
		}

		double width = Bounds.Width;
		double height = Bounds.Height;
		Point? screen(Vector3 world)
		{
			// Points are in control units from Bounds, not framebuffer pixels. A point that does
			// not project gives null.
			return camera.Project(world, viewProjection) is { } point ? new Point(point.X * width, point.Y * height) : null;
		}

		if (ViewMode == CameraViewMode.Player && tracked.Value.Track.Vehicle?.IsRecorder != true
			&& CameraRig.WatchedVehicle(movement, time) == tracked.Value.Track.EntityId)
		{
			// A watched vehicle other than the recorder uses its remote aim and has no aim circle.
			Crosshair = movement.View is { } view && RemoteAimReader.At(view.RemoteAims, time, 1f) is { } remote
				? new Replay3DCrosshair(
					screen(remote.Target),
					screen(CameraRig.GunPoint(tracked.Value.Pose, mountingOf(movement, tracked.Value.Track, time))),
					0)
				: null;
			return;
		}

		if (tracked.Value.Track.Vehicle?.IsRecorder == true && movement.View?.AimAt(time) is { } sample)
		{
			double radius = 0;
			if (screen(sample.GunPoint) is { } gunPoint
				&& screen(sample.GunPoint + viewRight * sample.MarkerSize) is { } edge)
			{
				// The screen length of a MarkerSize step along the view's right axis. It never
				// goes below GameMinAimRadius and stays 0 when either point fails to project.
				radius = Math.Max(GameMinAimRadius, Math.Sqrt(
					Math.Pow(edge.X - gunPoint.X, 2)
					+ Math.Pow(edge.Y - gunPoint.Y, 2)));
			}

			var aim = screen(sample.Target);
			var barrel = screen(sample.GunPoint);
			if (scopeCenter && aim is { } point)
			{
				// In the scope the aim point sits in the middle of the screen, and the
				// barrel marker moves by the same offset.
				double dx = width / 2 - point.X;
				// With a width of 800 and the aim at x=500, dx is -100, so the barrel marker also
				// moves 100 left.
				double dy = height / 2 - point.Y;
				barrel = barrel is { } shown ? new Point(shown.X + dx, shown.Y + dy) : null;
				aim = new Point(width / 2, height / 2);
			}

			Crosshair = new Replay3DCrosshair(aim, barrel, radius);
			return;
		}

		// Otherwise only the barrel marker is shown.
		Crosshair = new Replay3DCrosshair(
			null,
			screen(CameraRig.GunPoint(tracked.Value.Pose, mountingOf(movement, tracked.Value.Track, time))),
			0);
	}

	private unsafe void setMatrix(GL api, uint program, string name, Matrix4x4 matrix)
	{
		// The 16 floats of the local copy are passed in field order, untransposed.
		api.UniformMatrix4(uniform(api, program, name), 1, false, (float*)&matrix);
	}

	private unsafe void drawTerrain(GL api, Matrix4x4 viewProjection)
	{
		// When drawGround has drawn the ground, the mesh is skipped.
		if (drawGround(api, viewProjection))
		{
			return;
		}

		api.UseProgram(terrainProgram);
		setMatrix(api, terrainProgram, "uViewProjection", viewProjection);
		api.Uniform3(uniform(api, terrainProgram, "uLight"), Light.X, Light.Y, Light.Z);
		var map = Map;
		bool textured = mapTexture != 0 && map != null;
		api.Uniform1(uniform(api, terrainProgram, "uHasMap"), textured ? 1f : 0f);
		if (textured)
		{
			// The map image is laid out from its top-left corner.
			api.Uniform4(uniform(api, terrainProgram, "uMapRect"),
				map!.Min.X,
				map.Max.Y,
				1f / (map.Max.X - map.Min.X),
				1f / (map.Max.Y - map.Min.Y));
			api.ActiveTexture(TextureUnit.Texture0);
			api.BindTexture(TextureTarget.Texture2D, mapTexture);
			api.Uniform1(uniform(api, terrainProgram, "uMap"), 0);
		}
		else
		{
			api.Uniform4(uniform(api, terrainProgram, "uMapRect"), 0, 0, 0, 0);
		}
		api.BindVertexArray(terrainVao);
		api.DrawElements(PrimitiveType.Triangles, terrainIndexCount, DrawElementsType.UnsignedInt, null);
	}
}
}
