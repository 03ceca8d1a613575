using System;
using System.Numerics;

namespace WoTFileReader.Replay;

/// <summary>
/// How far the camera may stand from its pivot before the ground or a map object
/// comes between the two. Up to 150 m the whole leg from pivot to eye is checked
/// against the ground and the map objects; past that only its last 60 m are.
/// </summary>
public sealed class CameraClearance
{
    public const float FullCheckDistance = 150f;
    public const float EyeReach = 60f;
    private const float WallGap = 1f, SideReach = 0.6f, MinDistance = 1.5f, GroundStep = 2f;

    /// <summary>True while the limit is still easing out toward the free distance,
    /// so a caller can stop rechecking once the camera stands still.</summary>
    public bool Moving { get; private set; }

    /// <summary>
    /// The limit for the next frame: a nearer limit takes effect at once, a farther
    /// one is eased in from the last frame's limit.
    /// </summary>
    public float Limit(
        Vector3 pivot,
        Vector3 eye,
        Vector3 right,
        Vector3 up,
        MapCollision? collision,
        Func<float, float, float> heightAt,
        float seconds,
        IInstancePlacement? placement = null
    )
    {
        var distance = Vector3.Distance(pivot, eye);
        return smooth(Free(pivot, eye, right, up, collision, heightAt, placement), distance, seconds);
    }

    /// <summary>The clear distance from the pivot in a single check, with no easing.</summary>
    public static float Free(
        Vector3 pivot,
        Vector3 eye,
        Vector3 right,
        Vector3 up,
        MapCollision? collision,
        Func<float, float, float> heightAt,
        IInstancePlacement? placement = null
    )
    {
        var distance = Vector3.Distance(pivot, eye);
        if (distance <= MinDistance)
            return distance;
        // Past 150 m only the last 60 m before the eye is checked; at 200 m start is 140 / 200 =
        // 0.7.
        var start = distance <= FullCheckDistance ? 0f : (distance - EyeReach) / distance;
        var share = groundShare(pivot, eye, start, distance, heightAt);
        if (collision is not null)
        {
            Vector3 from = Vector3.Lerp(pivot, eye, start);
            // A share of 0.5 of the checked part at start 0.7 maps to 0.85 of the whole leg.
            share = Math.Min(share, scale(collision.Cast(from, eye, placement), start));
            // Four extra rays to points 0.6 m off the eye catch objects passing just beside the
            // centre line.
            foreach (Vector3 side in (ReadOnlySpan<Vector3>)[right, -right, up, -up])
                share = Math.Min(share, scale(collision.Cast(from, eye + side * SideReach, placement), start));
        }
        // The camera stays 1 m short of the hit but no nearer than 1.5 m; a hit at share 0.5 of 20
        // m gives 9 m.
        return share >= 1f ? distance : Math.Clamp(share * distance - WallGap, Math.Min(MinDistance, distance), distance);
    }

    /// <summary>Maps a share of the measured part of the leg onto the whole leg.</summary>
    private static float scale(float share, float start) => start + share * (1f - start);

    private static float groundShare(
        Vector3 pivot,
        Vector3 eye,
        float start,
        float distance,
        Func<float, float, float> heightAt
    )
    {
        // One ground sample every 2 m, and at least one even for a leg under 2 m.
        var steps = Math.Clamp((int)((1f - start) * distance / GroundStep), 1, 128);
        for (var k = 1; k <= steps; k++)
        {
            var share = start + (1f - start) * k / steps;
            Vector3 point = Vector3.Lerp(pivot, eye, share);
            // Stop at the last step that was still above the ground.
            if (point.Y < heightAt(point.X, point.Z))
                return start + (1f - start) * (k - 1) / steps;
        }
        return 1f;
    }

    private float? held;

    /// <summary>
    /// One step of the easing: a nearer limit is taken at once, a farther one is
    /// approached at ReleasePerSecond and snapped once within 2 cm.
    /// </summary>
    private float smooth(float wanted, float distance, float seconds)
    {
        var held = this.held ?? wanted;
        if (wanted <= held)
            held = wanted;
        else
        {
            // The eased fraction depends on elapsed time, not frame count: at 1/60 s about 4.9% of
            // the remaining gap closes.
            held += (wanted - held) * (1f - MathF.Exp(-ReleasePerSecond * seconds));
            if (wanted - held < 0.02f)
                held = wanted;
        }
        this.held = held;
        Moving = held < wanted;
        // held may exceed the current distance; the returned limit never does.
        return Math.Min(held, distance);
    }

    private const float ReleasePerSecond = 3f;
}
