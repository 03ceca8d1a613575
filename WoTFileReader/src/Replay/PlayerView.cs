using System.Buffers.Binary;
using System.Numerics;

namespace WoTFileReader.Replay;

/// <summary>One aim tick: the aimed target, the gun's position and direction, and the marker size.</summary>
public readonly record struct AimSample(float Time, Vector3 Target, Vector3 GunPoint, Vector3 GunDirection, float MarkerSize);

/// <summary>One camera tick. The offset is relative to the vehicle.</summary>
public readonly record struct CameraSample(float Time, Quaternion Rotation, Vector3 Offset, float Fov);

/// <summary>Camera exactly where the game drew it this frame.</summary>
public readonly record struct CameraPose(Vector3 Eye, Quaternion Rotation, float Fov);

/// <summary>Gunner and camera views reconstructed from the replay's aim and camera packets, together with
/// the view modes and zoom changes the client recorded. Read straight from the raw packet stream.</summary>
public sealed class PlayerView
{
    const int AimLength = 60;
    const int OldAimLength = 52;
    const int CameraLength = 40;
    const float MaxGap = 1.5f;
    public const float BaseFov = 0.93f;

    public IReadOnlyList<AimSample> Aim { get; }
    public IReadOnlyList<CameraSample> Camera { get; }
    public IReadOnlyList<(float Time, string Name)> Modes { get; }
    public IReadOnlyList<(float Time, double Factor)> Zooms { get; }

    public int? ViewpointAt(float time) => ViewpointReader.At(Viewpoints, time);

    public IReadOnlyList<ViewpointChange> Viewpoints { get; internal set; } = [];
    public IReadOnlyList<RemoteAim> RemoteAims { get; internal set; } = [];

    public PlayerView(IReadOnlyList<AimSample> aim, IReadOnlyList<CameraSample> camera,
        IReadOnlyList<(float Time, string Name)> modes, IReadOnlyList<(float Time, double Factor)> zooms)
    {
        Aim = aim;
        Camera = camera;
        Modes = modes;
        Zooms = zooms;
    }

    /// <summary>Reads the aim and camera streams, view modes and zooms from the packets. Returns null only for a
    /// packet set with neither an aim nor a camera stream.</summary>
    public static PlayerView? Read(IEnumerable<ReplayPacket> packets)
    {
        var aimGroups = new Dictionary<uint, List<AimSample>>();
        var cameraGroups = new Dictionary<uint, List<CameraSample>>();
        var modeGroups = new Dictionary<uint, List<(float Time, string Name)>>();
        var zooms = new List<(float Time, double Factor)>();
        foreach (var (type, time, data) in packets)
        {
            var span = data.Span;
            // Aim packets are recognised only by their size, 52 or 60 bytes, and are tested before
            // camera packets. A packet that fails validation falls through to the later checks
            // rather than being dropped.
            if ((span.Length == OldAimLength || span.Length == AimLength) && parseAim(span, time) is { } sample)
            {
                add(aimGroups, type, sample);
                continue;
            }

            if (span.Length == CameraLength && parseCamera(span, time) is { } cameraSample)
            {
                add(cameraGroups, type, cameraSample);
                continue;
            }

            // Size-prefixed ASCII names: zoom changes carry a payload, mode switches are the bare name.
            if (span.Length > 4)
            {
                int length = BinaryPrimitives.ReadInt32LittleEndian(span);
                // The length range and printable-ASCII test keep binary payloads from being read
                // as names.
                if (length is >= 3 and <= 32 && 4 + length <= span.Length && isText(span.Slice(4, length)))
                {
                    var name = System.Text.Encoding.ASCII.GetString(span.Slice(4, length));
                    // A name followed by further bytes counts as a mode switch only when it is
                    // "applyZoom". Any other name must fill the packet exactly.
                    if (name == "applyZoom") { if (parseZoom(span[(4 + length)..]) is { } zoom) zooms.Add((time, zoom)); }
                    else if (4 + length == span.Length) add(modeGroups, type, (time, name));
                }
            }
        }

        // Several packet types can pass the size and range checks. The type that produced the most
        // samples is taken as the real stream, and the other types are discarded.
        var aim = aimGroups.Values.MaxBy(list => list.Count);
        var camera = cameraGroups.Values.MaxBy(list => list.Count);
        if (aim is null && camera is null) return null;

        // Only the first group that contains a known mode name is kept. If none matches, the mode
        // list is empty.
        var modes = modeGroups.Values.FirstOrDefault(list =>
            list.Any(m => m.Name is "arcade" or "sniper" or "strategic" or "arty")) ?? [];
        return new(aim ?? [], camera ?? [], modes, zooms);
    }

    static void add<T>(Dictionary<uint, List<T>> groups, uint type, T value)
    {
        if (!groups.TryGetValue(type, out var list)) groups[type] = list = [];
        list.Add(value);
    }

    static float at(ReadOnlySpan<byte> data, int index) => BinaryPrimitives.ReadSingleLittleEndian(data[(index * 4)..]);

    /// <summary>Target at floats 0..2, marker size at 3; gun point and direction follow, one float later in the
    /// longer layout.</summary>
    static AimSample? parseAim(ReadOnlySpan<byte> data, float time)
    {
        // The 60-byte layout has one extra float after the marker size, so the gun fields start at
        // float 5 instead of 4.
        int shift = data.Length == OldAimLength ? 0 : 1;
        var target = new Vector3(at(data, 0), at(data, 1), at(data, 2));
        var gun = new Vector3(at(data, 4 + shift), at(data, 5 + shift), at(data, 6 + shift));
        var direction = new Vector3(at(data, 7 + shift), at(data, 8 + shift), at(data, 9 + shift));
        var size = at(data, 3);
        // The negated comparisons also reject NaN, since any comparison with NaN is false. A
        // non-finite Y or Z component makes Length() non-finite too, so those are caught as well.
        // The direction must be within 0.02 of unit length.
        if (!float.IsFinite(target.X) || !float.IsFinite(gun.X) || !float.IsFinite(size) || !float.IsFinite(direction.X)
            || !(MathF.Abs(direction.Length() - 1) < 0.02f) || !(target.Length() < 20000) || !(gun.Length() < 20000))
            return null;
        return new AimSample(time, target, gun, direction, size);
    }

    static CameraSample? parseCamera(ReadOnlySpan<byte> data, float time)
    {
        var rotation = new Quaternion(at(data, 0), at(data, 1), at(data, 2), at(data, 3));
        var offset = new Vector3(at(data, 4), at(data, 5), at(data, 6));
        var fov = at(data, 7);
        // Same NaN-rejecting pattern. The rotation must be within 0.01 of a unit quaternion, and
        // the fov must lie strictly between 0.01 and 3.2.
        if (!float.IsFinite(rotation.W) || !(MathF.Abs(rotation.Length() - 1) < 0.01f) || !float.IsFinite(offset.X) ||
            !(offset.Length() < 5000) || !(fov > 0.01f) || !(fov < 3.2f)) return null;
        return new CameraSample(time, rotation, offset, fov);
    }

    static bool isText(ReadOnlySpan<byte> data)
    {
        foreach (byte value in data) if (value is < 32 or >= 127) return false;
        return true;
    }

    /// <summary>The zoom factor is a big-endian double right after the first 'G' marker.</summary>
    static double? parseZoom(ReadOnlySpan<byte> rest)
    {
        int marker = rest.IndexOf((byte)'G');
        // Eight bytes must follow the marker. For example, a marker at index 2 needs at least 11
        // bytes.
        if (marker < 0 || marker + 9 > rest.Length) return null;
        double factor = BinaryPrimitives.ReadDoubleBigEndian(rest[(marker + 1)..]);
        // Out-of-range or NaN factors yield null, and the zoom is skipped.
        return factor is > 0 and < 100 ? factor : null;
    }

    public string? ModeAt(float time)
    {
        string? mode = null;
        foreach (var (start, name) in Modes)
        {
            // Assumes Modes is in time order. Before the first switch the result is null.
            if (start > time) break;
            mode = name;
        }
        return mode;
    }

    /// <summary>The aim at a moment, interpolated towards the next tick when it follows within the gap limit.</summary>
    public AimSample? AimAt(float time)
    {
        var i = lastIndex(Aim, a => a.Time, time);
        if (i < 0) return null;
        var current = Aim[i];
        // When the next tick is 1.5 seconds or more away, the current sample is held instead of
        // blended.
        if (i + 1 < Aim.Count && Aim[i + 1].Time - current.Time < MaxGap)
        {
            var next = Aim[i + 1];
            // Example: ticks at 10.0 and 10.5 with time 10.2 give t = 0.4. The floor of 0.001
            // avoids dividing by zero for ticks with equal times.
            var t = Math.Clamp((time - current.Time) / Math.Max(0.001f, next.Time - current.Time), 0f, 1f);
            return new AimSample(time,
                Vector3.Lerp(current.Target, next.Target, t),
                Vector3.Lerp(current.GunPoint, next.GunPoint, t),
                Vector3.Normalize(Vector3.Lerp(current.GunDirection, next.GunDirection, t)),
                current.MarkerSize + (next.MarkerSize - current.MarkerSize) * t);
        }
        return current;
    }

    /// <summary>The camera at a moment, placed relative to the given vehicle position and interpolated towards
    /// the next tick when it follows within the gap limit.</summary>
    public CameraPose? CameraAt(float time, Vector3 vehicle)
    {
        var i = lastIndex(Camera, c => c.Time, time);
        if (i < 0) return null;
        var current = Camera[i];
        if (i + 1 < Camera.Count && Camera[i + 1].Time - current.Time < MaxGap)
        {
            var next = Camera[i + 1];
            var t = Math.Clamp((time - current.Time) / Math.Max(0.001f, next.Time - current.Time), 0f, 1f);
            return new CameraPose(vehicle + Vector3.Lerp(current.Offset, next.Offset, t),
                Quaternion.Slerp(current.Rotation, next.Rotation, t),
                current.Fov + (next.Fov - current.Fov) * t);
        }
        return new CameraPose(vehicle + current.Offset, current.Rotation, current.Fov);
    }

    /// <summary>
    /// Binary search for the last item with time not after the given time. Items must be in
    /// ascending time order. Returns -1 for an empty list or a time before the first item.
    /// </summary>
    static int lastIndex<T>(IReadOnlyList<T> items, Func<T, float> timeOf, float time)
    {
        var low = 0; var high = items.Count - 1; var found = -1;
        while (low <= high) { var mid = (low + high) / 2; if (timeOf(items[mid]) <= time) { found = mid; low = mid + 1; } else high = mid - 1; }
        return found;
    }
}

/// <summary>One prefab instance on the map: its id, name, position, the times it was created and removed, and its
/// own orientation.</summary>
public readonly record struct PrefabEntity(int Id, string Name, Vector3 Position, float Created, float? Removed, Vector3 Direction = default);
