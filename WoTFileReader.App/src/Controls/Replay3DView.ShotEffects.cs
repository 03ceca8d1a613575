/*
 * Builds each frame's shot effects and floating labels for the 3D replay view. addShot and
 * addImpact turn a shot's flight and impact into camera-facing discs and ribbons. addDisc and
 * addRibbon append interleaved vertices to the shared effects list through addVertex, sized with
 * metersPerPixel from viewEye, viewRight and viewForward, so those view fields must be set for the
 * frame before any of them run. updateDamageNumbers projects damage amounts, shot verdicts and
 * designator marks above their targets and replaces DamageNumbers with the new list. Where an
 * impact falls on a hit model is cached in locatedImpacts and shared by the impact markers and the
 * plate texts.
 */
using System.Globalization;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.OpenGL;
using Avalonia.OpenGL.Controls;
using Avalonia.Rendering;
using Silk.NET.OpenGL;
using WoTFileReader.App.ViewModels;
using WoTFileReader.Armor;
using WoTFileReader.Localization;
using WoTFileReader.Replay;
using static WoTFileReader.Localization.Tr;

namespace WoTFileReader.App.Controls;

/// <summary>
/// Shot effects and the floating damage, shot-result and marking labels of the 3D replay view.
/// </summary>
public sealed partial class Replay3DView : OpenGlControlBase, ICustomHitTest
{
    /// <summary>
    /// Muzzle flash and smoke at the shooter, the shell's trail and streak while it flies,
    /// and sparks and dust where it lands.
    /// </summary>
    private void addShot(ReplayMovement movement, ShotFlight shot, float time, int ownTeam)
    {
        // Seconds since firing; each phase below compares this age with its own duration: flash
        // and smoke, then trail and streak up to shot.Duration, then sparks and dust after it.
        float age = time - shot.Time;
        VehicleTrack? shooter = movement.TrackOf(shot.Shooter);
        // The recorder gets Own, its team Ally, anyone else Enemy; an unknown shooter gets white.
        Vector3 team = shooter?.Vehicle is ReplayVehicle vehicle
            ? vehicle.IsRecorder ? Own : vehicle.Team == ownTeam ? Ally : Enemy
            : Vector3.One;
        // The tracer colour is the base tracer tint pulled 30% toward the team colour.
        Vector3 trace = Vector3.Lerp(TracerColor, team, 0.3f);
        // Muzzle effects are skipped for hiddenVehicle or when no muzzle can be placed; the flight
        // effects below are still drawn.
        if (shot.Shooter != hiddenVehicle
            && muzzleAtShot(movement, shooter, shot, ownTeam) is { } mouth)
        {
            var (muzzle, direction) = mouth;
            if (age < FlashSeconds)
            {
                // flare runs 0 to 1 over the flash and strength falls off quadratically; halfway
                // through, flare is 0.5 and strength 0.25.
                float flare = age / FlashSeconds;
                float strength = (1 - flare) * (1 - flare);
                addDisc(muzzle + (direction * 0.5f), 1.6f + flare, FlashColor, 1.6f * strength, 0);
                addDisc(muzzle + (direction * 1.6f), 0.9f + (0.6f * flare), Vector3.One, 1.2f * strength, 0);
            }
            if (age < SmokeSeconds)
            {
                float puff = age / SmokeSeconds;
                // The age * 20 factor fades the smoke in over the first 0.05 s (age 0.02 gives
                // 0.4), then puff fades it out linearly.
                float alpha = 0.4f * (1 - puff) * Math.Min(1, age * 20f);
                // Two smoke puffs drift forward and up from the muzzle, growing as they fade.
                addDisc(
                    muzzle + (direction * (0.6f + (1.2f * puff))) + new Vector3(0, 0.5f * puff, 0),
                    0.8f + (2.2f * puff),
                    SmokeColor, alpha, alpha);
                addDisc(
                    muzzle + (direction * (1.6f + (2.2f * puff))) + new Vector3(0, 0.8f * puff, 0),
                    0.6f + (2.8f * puff),
                    SmokeColor, 0.7f * alpha, 0.7f * alpha);
            }
        }
        // A shot without flight data gets only the muzzle effects.
        if (!shot.HasFlight)
        {
            return;
        }
        // flown stops at Duration, so once the shell has landed the trail covers the whole path.
        float flown = Math.Min(age, shot.Duration);
        // True while age has not passed Duration, that is, while the shell is still travelling.
        bool onGround = age <= shot.Duration;
        // Brightness is 0.5 during flight, then falls linearly to 0 over TrailFadeSeconds; halfway
        // through that fade it is 0.25.
        float brightness = 0.5f * (onGround ? 1 : Math.Max(0, 1 - ((age - shot.Duration) / TrailFadeSeconds)));
        // At the firing instant flown is 0 and every piece would have zero length, so the trail is
        // skipped.
        if (brightness > 0 && flown > 0)
        {
            // The trail follows the shell's curve in short straight pieces.
            const int segments = 16;
            for (int index = 0; index < segments; index++)
            {
                // Each piece brightens from 0.7 to full brightness along its length.
                addRibbon(
                    shot.PositionAt(flown * index / segments),
                    shot.PositionAt(flown * (index + 1) / segments),
                    trace, brightness * 0.7f, brightness, TrailPixels);
            }
        }
        if (onGround)
        {
            // StreakLength in metres becomes a time span by dividing by speed, with speed floored
            // at 1 to avoid dividing by zero. A 20 m streak at 400 m/s spans 0.05 s. The start is
            // clamped at 0 so the streak never reaches back before the shot left.
            float trailing = Math.Max(0, flown - (StreakLength / Math.Max(1, shot.Velocity.Length())));
            addRibbon(shot.PositionAt(trailing), shot.PositionAt(flown), Vector3.Lerp(trace, Vector3.One, 0.4f),
                      0, 2.2f, StreakPixels);
            // Returning here means sparks and dust appear only after the shell reaches shot.End.
            return;
        }
        float spent = age - shot.Duration;
        if (spent < SparkSeconds)
        {
            // The spark flash at the end point widens from 0.7 to 3.0 m as its strength falls
            // quadratically.
            float cool = spent / SparkSeconds;
            float strength = (1 - cool) * (1 - cool);
            addDisc(shot.End, 0.7f + (2.3f * cool), FlashColor, 1.8f * strength, 0);
        }
        if (spent < DustSeconds)
        {
            // The dust cloud rises 0.8 m and widens from 0.8 to 3.8 m while its alpha falls
            // linearly from 0.45.
            float dissipating = spent / DustSeconds;
            float alpha = 0.45f * (1 - dissipating);
            addDisc(
                shot.End + new Vector3(0, 0.8f * dissipating, 0),
                0.8f + (3f * dissipating), DustColor, alpha, alpha);
        }
    }

    /// <summary>
    /// Marks where a shell struck a visible vehicle, on the part of the model it hit,
    /// coloured by the outcome and fading out after the hit.
    /// </summary>
    private void addImpact(
        ReplayMovement movement, ShotImpact impact, float time, int ownTeam)
    {
        // A target is hidden either through HiddenEntities or as hiddenVehicle.
        if ((HiddenEntities?.Contains(impact.Target) ?? false) || impact.Target == hiddenVehicle)
        {
            return;
        }
        VehicleTrack? track = movement.TrackOf(impact.Target);
        // A marker needs the target's vehicle, a tank entry with a hit model for the tag it had at
        // impact time, and a located point. If any of these is missing, nothing is drawn.
        if (track?.Vehicle == null
            || Tanks?.GetValueOrDefault(tagAt(movement, track.Vehicle, impact.Time)) is not { HitModel: { } model } tank
            || located(impact, model) is not { } at)
        {
            return;
        }
        // The marker follows the target's pose at the current time.
        VehiclePose? pose = VehicleTimeline.At(movement, track, time, ownTeam, groundAt);
        // An unknown or invisible pose draws no marker.
        if (pose is not { } known || !known.Visible)
        {
            return;
        }
        var (hull, turret, gun) = partsToWorld(tank, known);
        // The located point is in the frame of the part it hit; any part other than Turret or Gun,
        // Chassis included, uses the hull matrix.
        Matrix4x4 part = at.Part switch
        {
            ArmorPart.Turret => turret,
            ArmorPart.Gun => gun,
            _ => hull,
        };
        Vector3 point = Vector3.Transform(at.At, part);
        Vector3 normal = Vector3.TransformNormal(at.Direction, part);
        Vector3 toEye = viewEye - point;
        // The point is pulled ImpactPull toward the camera so it is not buried in the surface;
        // when the eye is on the point there is no direction to normalize, so the pull is skipped.
        if (toEye.LengthSquared() > 1e-06f)
        {
            point += Vector3.Normalize(toEye) * ImpactPull;
        }
        float age = time - impact.Time;
        // vanish is 1 until ImpactFadeSeconds before ImpactSeconds, then falls linearly to 0; half
        // a fade before the end it is 0.5.
        float vanish = Math.Clamp((ImpactSeconds - age) / ImpactFadeSeconds, 0, 1);
        ImpactPoint final = impact.Final;
        // Colour precedence is pierced, then ricochet, then not pierced; anything else counts as
        // no damage.
        Vector3 sparks = final.IsPierced ? ImpactPierced
            : final.IsRicochet ? ImpactRicochet
            : final.Effect == HitEffect.NotPierced ? ImpactBlocked : ImpactNoDamage;
        // The radius never falls below ImpactPixels on screen.
        float radius = Math.Max(ImpactRadius, metersPerPixel(point) * ImpactPixels);
        // A short tail runs along the reversed surface normal into the point, then a larger dark
        // disc drawn with opacity alone sits under the coloured one.
        addRibbon(point - (normal * ImpactTailMeters), point, sparks, 0, 0.9f * vanish, ImpactTailPixels, 0.35f * vanish);
        addDisc(point, radius * 1.7f, Vector3.Zero, 0, 0.55f * vanish);
        addDisc(point, radius, sparks, 1.1f * vanish, 0.9f * vanish);
    }

    private LocatedImpact? located(ShotImpact impact, VehicleHitModel model)
    {
        // Entries are keyed by impact and rebuilt when the hit model is a different instance, for
        // example after the target's tag changes. A null location is cached as well.
        if (!locatedImpacts.TryGetValue(impact, out var cached) || !ReferenceEquals(cached.Item1, model))
        {
            cached = (model, model.Locate(impact.Final));
            locatedImpacts[impact] = cached;
        }
        return cached.Item2;
    }

    /// <summary>
    /// Where the shooter's gun was and where it pointed when the shot left: the modelled
    /// muzzle on the shooter's pose, else the shot's own origin. The direction is the
    /// shell's flight where known, else the gun's.
    /// </summary>
    private (Vector3 Muzzle, Vector3 Direction)? muzzleAtShot(
        ReplayMovement movement, VehicleTrack? track, ShotFlight shot, int ownTeam)
    {
        // A flight direction exists only for a shot with flight data and non-zero velocity, since
        // normalizing a zero vector is undefined.
        Vector3? flight = shot.HasFlight && shot.Velocity.LengthSquared() > 0
            ? Vector3.Normalize(shot.Velocity)
            : null;
        // The modelled muzzle needs a visible pose at the moment of firing and a tank entry for
        // the shooter's tag at that time.
        if (track?.Vehicle is { } vehicle
            && VehicleTimeline.At(movement, track, shot.Time, ownTeam, groundAt) is { Visible: true } pose
            && Tanks?.GetValueOrDefault(tagAt(movement, vehicle, shot.Time)) is { } tank)
        {
            // Item3 of partsToWorld is the gun's world matrix, so the muzzle follows the turret
            // and gun elevation of that pose.
            Vector3 muzzle = Vector3.Transform(tank.Muzzle, partsToWorld(tank, pose).Item3);
            if (flight is not { } direction)
            {
                VehicleMounting mounting = tank.Mounting;
                // Without a flight direction, the gun's own pointing direction from the pose and
                // mounting is used.
                direction = VehicleTimeline.GunDirection(ref pose, ref mounting);
            }
            return (muzzle, direction);
        }
        // Without a model, the shot's origin is used only when a flight heading also exists;
        // otherwise there is no muzzle.
        return shot.Origin is { } origin && flight is { } heading ? (origin, heading) : null;
    }

    internal static string shotResultText(ShotHit hit, EnemyCrits? crits = null)
    {
        var parts = new List<string>(3);
        // "Panzerung nicht erreicht" is shown only when neither chassis nor gun damage is
        // reported.
        switch (hit.Outcome)
        {
            case ShotOutcome.Ricochet:
                parts.Add(L("Abpraller"));
                break;
            case ShotOutcome.NoArmorHit when !hit.ChassisDamaged && !hit.GunDamaged:
                parts.Add(L("Panzerung nicht erreicht"));
                break;
        }
        if (hit.ChassisDamaged)
        {
            parts.Add(L("Fahrwerk beschädigt"));
        }
        if (hit.GunDamaged)
        {
            parts.Add(L("Kanone beschädigt"));
        }
        if (hit.OtherModuleDamaged)
        {
            // Module candidates come from the target's crit record; without one, the empty list
            // gives the generic module label.
            parts.Add(moduleText(crits?.Inner ?? []));
        }
        if (hit.FireStarted)
        {
            parts.Add(L("Brand"));
        }
        // The parts are joined with a middle dot, and a hit with nothing to report gives null.
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>
    /// One module is said flatly; two or three candidates are all named, because the
    /// record states how many — not which. More than that are left unnamed.
    /// </summary>
    private static string moduleText(IReadOnlyList<CritPart> candidates) => candidates.Count switch
    {
        1 when (int)candidates[0] >= (int)CritPart.Engine => L("{0} getroffen", critPartName(candidates[0])),
        1 => L("{0} beschädigt", critPartName(candidates[0])),
        2 or 3 => L("Modul beschädigt ({0})",
            string.Join(L(" oder "), candidates.Select(critPartName))),
        _ => L("Modul beschädigt"),
    };

    private void addVertex(
        Vector3 at, float u, float v,
        Vector3 color, float glow, float opacity)
    {
        // Each vertex appends ten floats in a fixed order: position, u and v, colour, glow,
        // opacity. Changing this changes the stride of the effects data.
        effects.Add(at.X); effects.Add(at.Y); effects.Add(at.Z);
        effects.Add(u); effects.Add(v);
        effects.Add(color.X); effects.Add(color.Y); effects.Add(color.Z);
        effects.Add(glow); effects.Add(opacity);
    }

    private void addDisc(Vector3 center, float radius, Vector3 color, float glow, float opacity)
    {
        // A disc may grow on screen but never shrinks below a five-pixel radius, so a
        // marker on a distant tank stays legible.
        radius = Math.Max(radius, metersPerPixel(center) * MinDiscPixels);
        // The quad lies in the camera plane. The up axis is derived from forward and right so it
        // stays perpendicular to both.
        Vector3 right = viewRight * radius;
        Vector3 up = Vector3.Normalize(Vector3.Cross(viewForward, viewRight)) * radius;
        Vector3 a = center - right - up, b = center + right - up, c = center + right + up, d = center - right + up;
        // Two triangles, a-b-c and a-c-d, cover the quad, with u and v running from -1 to 1 across
        // it.
        addVertex(a, -1, -1, color, glow, opacity);
        addVertex(b, 1, -1, color, glow, opacity);
        addVertex(c, 1, 1, color, glow, opacity);
        addVertex(a, -1, -1, color, glow, opacity);
        addVertex(c, 1, 1, color, glow, opacity);
        addVertex(d, -1, 1, color, glow, opacity);
    }

    private void addRibbon(
        Vector3 from, Vector3 to,
        Vector3 color, float glowFrom, float glowTo,
        float widthPixels = 1.2f, float opacity = 0)
    {
        Vector3 middle = (from + to) / 2;
        // across is perpendicular to both the segment and the line of sight, so the ribbon faces
        // the camera. A zero-length segment or one pointing straight at the eye has no such
        // direction and is dropped.
        Vector3 across = Vector3.Cross(to - from, viewEye - middle);
        if (across.LengthSquared() < 1e-06f)
        {
            return;
        }
        across = Vector3.Normalize(across);
        // The width is set in pixels at each end, so the ribbon keeps its on-screen
        // thickness at any distance.
        Vector3 half = across * (metersPerPixel(from) * widthPixels);
        Vector3 wide = across * (metersPerPixel(to) * widthPixels);
        // Each end is offset by widthPixels on both sides, so the full width is twice widthPixels.
        // v runs from -1 to 1 across the ribbon and u stays 0.
        addVertex(from - half, 0, -1, color, glowFrom, opacity);
        addVertex(from + half, 0, 1, color, glowFrom, opacity);
        addVertex(to + wide, 0, 1, color, glowTo, opacity);
        addVertex(from - half, 0, -1, color, glowFrom, opacity);
        addVertex(to + wide, 0, 1, color, glowTo, opacity);
        addVertex(to - wide, 0, -1, color, glowTo, opacity);
    }

    /// <summary>
    /// The world height visible at distance d is 2 * d * tan(fov / 2), divided here by the pixel
    /// height. With tan 0.5, d 100 and 1000 px this gives 0.1 m per pixel. Distance is floored at
    /// 0.1 and height at 1.
    /// </summary>
    private float metersPerPixel(Vector3 at) =>
        2 * viewTanHalfFov * Math.Max(0.1f, Vector3.Distance(at, viewEye))
            / Math.Max(1, (float)Bounds.Height);

    private void updateDamageNumbers(ReplayMovement movement, Matrix4x4 viewProjection, float time, int ownTeam)
    {
        // A fresh list is built each frame and assigned to DamageNumbers at the end.
        var numbers = new List<Replay3DDamage>();
        double width = Bounds.Width, height = Bounds.Height;
        foreach (var hit in combat.RecentDamage(time, DamageSeconds))
        {
            if ((HiddenEntities?.Contains(hit.Target) ?? false))
            {
                continue;
            }
            VehicleTrack? track = movement.TrackOf(hit.Target);
            if (track == null)
            {
                continue;
            }
            VehiclePose? pose = VehicleTimeline.At(movement, track, time, ownTeam, groundAt);
            if (pose is not { } known)
            {
                continue;
            }
            // Labels anchor 3 m above the vehicle's position. A null projection skips the label,
            // and the result is scaled by the control size into pixels.
            var point = camera.Project(known.Position + new Vector3(0, 3, 0), viewProjection);
            if (point is not { } screen)
            {
                continue;
            }
            // Labels rise by DamageRisePixels for each second of age.
            float age = time - hit.Time;
            var source = movement.Vehicles.FirstOrDefault(vehicle => vehicle.EntityId == hit.Source);
            // When the damage source is not among the vehicles, the neutral colour is used.
            var sourceColor = source == null
                ? NeutralDamage : toColor(source.IsRecorder ? Own : source.Team == ownTeam ? Ally : Enemy);
            // Reason codes 1 to 3 add a cause suffix; any other code adds nothing.
            string reason = hit.Reason switch
            {
                1 => " Feuer",
                2 => " Rammen",
                3 => " Sturz",
                _ => "",
            };
            // Alpha stays 1 until the last 0.88 s of DamageSeconds, then falls linearly to 0.
            float alpha = Math.Clamp((DamageSeconds - age) / 0.88000005f, 0, 1);
            numbers.Add(new Replay3DDamage(
                new Point(screen.X * width, (screen.Y * height) - (age * DamageRisePixels)),
                $"−{hit.Amount:N0}{reason}", sourceColor, alpha, false));
        }

        var myColor = toColor(Own);
        var me = movement.Vehicles.FirstOrDefault(vehicle => vehicle.IsRecorder);
        // stamp is when the result was recorded; it sets the label's age and, through plateText,
        // selects the recorder's impact.
        foreach (var (stamp, hit) in combat.RecentShotResults(time, ResultSeconds))
        {
            // A plate description is possible only when the recorder's vehicle is known.
            string? plate = me == null ? null
                : plateText(movement, stamp, me.EntityId, hit.Target);
            string? result = shotResultText(hit, movement.ResultCrits?.GetValueOrDefault(hit.Target));
            // Result and plate are joined by a middle dot when both exist; otherwise whichever one
            // exists is shown.
            string? verdict = result != null && plate != null
                ? result + " · " + plate
                : result ?? plate;
            // Hidden targets and shots with nothing to say get no label.
            if ((HiddenEntities?.Contains(hit.Target) ?? false) || verdict == null)
            {
                continue;
            }
            VehicleTrack? target = movement.TrackOf(hit.Target);
            if (target == null)
            {
                continue;
            }
            VehiclePose? pose = VehicleTimeline.At(movement, target, time, ownTeam, groundAt);
            if (pose is not { } known)
            {
                continue;
            }
            var point = camera.Project(known.Position + new Vector3(0, 3, 0), viewProjection);
            if (point is not { } screen)
            {
                continue;
            }
            float age = time - stamp;
            float alpha = Math.Clamp((ResultSeconds - age) / 1.2f, 0, 1);
            numbers.Add(new Replay3DDamage(
                new Point(screen.X * width, (screen.Y * height) - (age * DamageRisePixels) + ResultOffsetPixels),
                verdict, myColor, alpha, true));
        }

        if (movement.DesignatorMarks is { Count: > 0 } designatorMarks)
        {
            // Each marked target is visited once, and ActiveOn picks the mark active at this time.
            foreach (int marked in designatorMarks.Select(mark => mark.Target).Distinct())
            {
                if (DesignatorMarkReader.ActiveOn(designatorMarks, marked, time) is not { } mark
                    || (HiddenEntities?.Contains(marked) ?? false))
                {
                    continue;
                }
                VehicleTrack? target = movement.TrackOf(marked);
                if (target == null
                    || VehicleTimeline.At(movement, target, time, ownTeam, groundAt) is not { } known
                    || camera.Project(known.Position + new Vector3(0, 3, 0), viewProjection) is not { } screen)
                {
                    continue;
                }
                // The remaining mark time is shown to one decimal in the current culture.
                string remaining = Tr.L("Markiert, noch {0} s",
                    (mark.To - time).ToString("0.0", CultureInfo.CurrentCulture));
                var creator = movement.Vehicles.FirstOrDefault(vehicle => vehicle.EntityId == mark.Creator);
                // A mark from the recorder, or from an unknown creator, uses the recorder's
                // colour.
                var color = creator is null || creator.IsRecorder ? myColor
                    : toColor(creator.Team == ownTeam ? Ally : Enemy);
                numbers.Add(new Replay3DDamage(
                    new Point(screen.X * width, (screen.Y * height) - MarkLabelPixels), remaining, color, 1, true));
            }
        }
        DamageNumbers = numbers;
    }

    /// <summary>
    /// The plate text for the recorder's shot on a target, from the located impact. Null
    /// when the impact cannot be placed on a plate of the target's hit model.
    /// </summary>
    private string? plateText(ReplayMovement movement, float time, int attacker, int target)
    {
        // Each link must hold: the recorder's impact on the target at that time, the target
        // vehicle, a hit model for its tag at impact time, a located point, and a plate at that
        // point. Any gap gives null.
        if (combat?.ImpactOf(time, attacker, target) is not { } impact
            || movement.Vehicles.FirstOrDefault(v => v.EntityId == target) is not { } tank
            || Tanks?.GetValueOrDefault(tagAt(movement, tank, impact.Time)) is not { HitModel: { } model }
            || located(impact, model) is not { } at
            || at.Plate is not { } plate)
        {
            return null;
        }
        return plateText(at, plate, impact);
    }

    /// <summary>
    /// Names the part and plate the marker's point fell on, with thickness and angle, and
    /// for hull plates the effective thickness when the shell type and calibre are known.
    /// </summary>
    internal static string plateText(LocatedImpact at, ArmorPlate plate, ShotImpact impact)
    {
        // Spaced and track plates are named by their kind; other plates by the part, with the hull
        // as the default.
        string part = plate.Kind switch
        {
            PlateKind.Spaced => L("Schürze"),
            PlateKind.Track => L("Kette"),
            _ => at.Part switch { ArmorPart.Turret => L("Turm"), ArmorPart.Gun => L("Kanone"), ArmorPart.Chassis => L("Fahrwerk"), _ => L("Wanne") },
        };
        // A plate with zero or negative thickness has no armour data to show.
        if (plate.Thickness <= 0)
        {
            // Plates without armour data are named by their part, the observation device by itself.
            return plate.Name == "surveyingDevice"
                ? L("Beobachtungsgerät")
                : part;
        }
        string text = L("{0} {1:0} mm · {2:0}°", part, plate.Thickness, at.Angle);
        // Effective thickness is worked out only for ordinary armour plates with a known shell and
        // positive calibre.
        if (impact.Shell is { } shell
            && impact.Caliber > 0
            && plate.Kind == PlateKind.Armor)
        {
            var hit = WoTFileReader.Armor.Penetration.Hit(plate.Thickness, at.Angle, impact.Caliber, shell);
            // An effective thickness that is infinite or over ten times the plate is left out.
            if (!double.IsInfinity(hit.Effective) && hit.Effective < 10 * plate.Thickness)
            {
                // The effective thickness is rounded to whole millimetres in the current culture.
                text += " · " + L("effektiv {0} mm", hit.Effective.ToString("0", CultureInfo.CurrentCulture));
            }
        }
        return text;
    }
}
