using System.Numerics;

namespace WoTFileReader.Replay;

/// <summary>Free viewpoint orbiting a target point of the replay.</summary>
public sealed class OrbitCamera
{
    public Vector3 Target { get; set; }
    public float Yaw { get; set; }
    public float Pitch { get; private set; } = 0.5f;
    public float Distance { get; private set; } = 60f;
    public float TanHalfFov { get; init; } = 0.27f;

    /// <summary>Limits of the orbit distance.</summary>
    public const float MinDistance = 4f, MaxDistance = 5000f;
    const float MinPitch = -0.15f, MaxPitch = 1.55f;                      // slightly upward to almost straight down
    const float Near = 0.5f, Far = 12000f;

    /// <summary>
    /// With yaw 0 and pitch 0 the camera looks along +Z; positive pitch tilts the view downward.
    /// </summary>
    public Vector3 Forward => new(MathF.Sin(Yaw) * MathF.Cos(Pitch), -MathF.Sin(Pitch), MathF.Cos(Yaw) * MathF.Cos(Pitch));
    public Vector3 Right => new(MathF.Cos(Yaw), 0, -MathF.Sin(Yaw));
    public Vector3 Up => new(MathF.Sin(Yaw) * MathF.Sin(Pitch), MathF.Cos(Pitch), MathF.Cos(Yaw) * MathF.Sin(Pitch));
    /// <summary>Where the camera SITS: capped by <see cref="ViewLimit"/>.</summary>
    public Vector3 Eye => Target - Forward * Math.Min(Distance, ViewLimit ?? Distance);
    /// <summary>The eye at the full orbit distance, without the cap.</summary>
    public Vector3 FullEye => Target - Forward * Distance;

    /// <summary>Cap on the eye's distance from the target, if any.</summary>
    public float? ViewLimit { get; set; }

    public void SetPitch(float pitch) => Pitch = Math.Clamp(pitch, MinPitch, MaxPitch);
    public void SetDistance(float distance) => Distance = Math.Clamp(distance, MinDistance, MaxDistance);

    public void Orbit(float deltaX, float deltaY)
    {
        // The orbit turns 0.006 radians per pixel, so a 100 px drag turns about 0.6 rad.
        Yaw += deltaX * 0.006f;
        SetPitch(Pitch + deltaY * 0.006f);
    }

    /// <summary>
    /// Each wheel step scales the distance by 0.85: 60 becomes 51. Negative steps zoom out, within
    /// 4..5000.
    /// </summary>
    public void Zoom(float wheelSteps) => SetDistance(Distance * MathF.Pow(0.85f, wheelSteps));

    /// <summary>Dragging the scenery: its point follows the cursor (approximately).</summary>
    public void Pan(float deltaX, float deltaY, float viewHeight)
    {
        // The world height visible at the eye's distance, per pixel. With tan 0.27, distance 60
        // and 600 px, that is 0.054 units per pixel. The height is floored at 1 to avoid dividing
        // by zero.
        float worldPerPixel = 2 * TanHalfFov * Math.Min(Distance, ViewLimit ?? Distance) / Math.Max(1, viewHeight);
        var ground = new Vector3(MathF.Sin(Yaw), 0, MathF.Cos(Yaw));
        // The drag is applied with the opposite sign on X so the scenery follows the cursor.
        // Vertical drag moves along the flattened look direction.
        Target += (-deltaX * Right + deltaY * ground) * worldPerPixel;
    }

    /// <summary>Moves the target along the ground: forward in the look direction, and right.</summary>
    public void Move(float forward, float right)
    {
        var ground = new Vector3(MathF.Sin(Yaw), 0, MathF.Cos(Yaw));
        Target += ground * forward + Right * right;
    }

    /// <summary>Screen position of a world point (0..1 on both axes), or null behind the camera.</summary>
    public Vector2? Project(Vector3 world, Matrix4x4 viewProjection)
    {
        var clip = Vector4.Transform(new Vector4(world, 1), viewProjection);
        // Points with W ≤ 0.01 count as behind the eye. Y is flipped so that 0 is the top of the
        // screen.
        return clip.W <= 0.01f ? null : new Vector2((clip.X / clip.W + 1) / 2.0f, (1 - clip.Y / clip.W) / 2.0f);
    }

    /// <summary>Raises the pitch until the full eye clears the ground.</summary>
    public void KeepAbove(Func<float, float, float> heightAt, float clearance = 1.5f)
    {
        // Pitch rises at most 60 × 0.02 = 1.2 rad. The check uses FullEye, not the capped Eye.
        for (int i = 0; i < 60 && Pitch < MaxPitch; i++)
        {
            var eye = FullEye;
            if (eye.Y >= heightAt(eye.X, eye.Z) + clearance) break;
            SetPitch(Pitch + 0.02f);
        }
    }

    public Matrix4x4 ViewProjection(float aspect) => ViewProjection(Eye, Right, Up, Forward, TanHalfFov, aspect);

    /// <summary>View and projection from an eye position and a rotation; the rotation's
    /// X, Y and Z axes give right, up and forward.</summary>
    public static Matrix4x4 ViewProjection(Vector3 eye, Quaternion rotation, float fov, float aspect)
    {
        var right = Vector3.Transform(Vector3.UnitX, rotation);
        var up = Vector3.Transform(Vector3.UnitY, rotation);
        var forward = Vector3.Transform(Vector3.UnitZ, rotation);
        return ViewProjection(eye, right, up, forward, MathF.Tan(fov / 2), aspect);
    }

    static Matrix4x4 ViewProjection(Vector3 e, Vector3 r, Vector3 u, Vector3 f, float tanHalfFov, float aspect)
    {
        // Row-vector matrix as System.Numerics uses it; the camera looks along +Z.
        var view = new Matrix4x4(r.X, u.X, f.X, 0, r.Y, u.Y, f.Y, 0, r.Z, u.Z, f.Z, 0,
                                 -Vector3.Dot(r, e), -Vector3.Dot(u, e), -Vector3.Dot(f, e), 1);
        float s = 1 / tanHalfFov;
        // Depth Near..Far maps to -1..1 after the divide by W. Aspect is floored at 0.01.
        var clip = new Matrix4x4(s / Math.Max(0.01f, aspect), 0, 0, 0,
                                 0, s, 0, 0,
                                 0, 0, (Far + Near) / (Far - Near), 1,
                                 0, 0, -2 * Near * Far / (Far - Near), 0);
        // With row vectors, the view is applied first and then the projection.
        return view * clip;
    }
}
