/*
 * Hosts the OpenGL armor surface and gives it, on each redraw, a frame built from the vehicle
 * details view model. The frame carries triangle arrays flattened from the armor plates and the
 * visual meshes, the hull, turret and gun pose, and the orbit camera. The triangle arrays and the
 * bounding sphere are rebuilt only when a different model instance arrives, and a version counter
 * rises with each rebuild. Dragging turns the camera and the wheel zooms. Every pointer move casts
 * a ray through the same camera and pose to find the plate under the pointer, which only works
 * once Frame has built the meshes for the current armor model.
 */
using System.ComponentModel;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.OpenGL;
using Avalonia.Rendering;
using Avalonia.Threading;
using Silk.NET.OpenGL;
using WoTFileReader.App.ViewModels;
using WoTFileReader.Armor;
using WoTFileReader.Localization;
using WoTFileReader.Replay;

namespace WoTFileReader.App.Controls;

public enum Replay3DSide
{
    Own,
    Ally,
    Enemy
}

/// <summary>
/// Frame casts the view model's selected mode value straight to this enum, so the member order
/// decides which mode each value selects.
/// </summary>
internal enum ArmorGlMode
{
    Thickness,
    Penetration,
    Visual
}

/// <summary>
/// Die Panzeransicht des Fahrzeugfensters: trägt die OpenGL-Fläche, baut ihr jedes Bild aus dem
/// <see cref="VehicleDetailsViewModel"/>, dreht die Kamera beim Ziehen um das Fahrzeug, zoomt mit dem Mausrad
/// und zeigt zur Platte unter dem Zeiger ihre Stärke und die Schussvorhersage.
/// </summary>
public sealed class ArmorViewport : Panel
{
    private readonly ArmorGlSurface surface = new();
    private VehicleDetailsViewModel? viewModel;
    /// <summary>
    /// Camera state in radians plus a zoom factor; dragging keeps pitch within ±1.5 and the wheel
    /// keeps zoom between 0.5 and 6.
    /// </summary>
    private float orbitYaw = 0.6f, orbitPitch = 0.3f, zoom = 1;
    /// <summary>
    /// dragFrom is the last pointer position while a button is held; pointer is the last position
    /// over the control, used to pick again when the view model changes.
    /// </summary>
    private Point? dragFrom, pointer;
    /// <summary>
    /// Index into the armor model's plates of the highlighted plate, or -1 for none.
    /// </summary>
    private int hovered = -1;

    /// <summary>
    /// The model whose triangles are in the arrays below, compared by reference to decide whether
    /// to rebuild.
    /// </summary>
    private VehicleArmorModel? meshModel;
    private ArmorCollision? collision;
    /// <summary>
    /// One entry per triangle in plates, normals and parts (plate index, face normal, part), while
    /// vertices holds three points per triangle.
    /// </summary>
    private int[] plates = [];
    private Vector3[] vertices = [], normals = [];
    private ArmorPart[] parts = [];
    /// <summary>
    /// Raised on every armor rebuild and passed with each frame, so whoever receives the frame can
    /// tell new arrays from ones it already has.
    /// </summary>
    private int armorVersion;
    private VehicleVisualModel? meshVisual;
    /// <summary>
    /// Same per-triangle layout for the visual meshes, with one texture index per triangle and
    /// three UVs per triangle.
    /// </summary>
    private int[] visualTextures = [];
    private Vector3[] visualVertices = [], visualNormals = [];
    private Vector2[] visualUvs = [];
    private ArmorPart[] visualParts = [];
    private int visualVersion;
    /// <summary>
    /// Bounding-sphere centre and radius of the armor, or of the visual model when there is no
    /// armor; the radius is never below 0.5.
    /// </summary>
    private Vector3 center;
    private float radius = 1;

    /// <summary>Brennweite im Verhältnis zur kürzeren Seite und Abstand in Fahrzeugradien ohne Zoom.</summary>
    private const float FocalShare = 1.1f, DistanceRadii = 3;

    public ArmorViewport()
    {
        ClipToBounds = true;
        Background = Brushes.Transparent;
        Children.Add(surface);
        // The surface asks for each frame through this callback, passing its pixel size.
        surface.FrameSource = Frame;
        // Surface failures are shown in the view model's status, and are dropped while no view
        // model is attached.
        surface.Failed += ex =>
        {
            if (viewModel is not null)
                viewModel.Status = Tr.L("3D-Ansicht nicht verfügbar: {0}", ErrorLog.Describe(ex));
        };
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unsubscribing from the previous view model first keeps it from redrawing a control that
        // no longer shows it.
        if (viewModel is not null) viewModel.PropertyChanged -= changed;
        viewModel = DataContext as VehicleDetailsViewModel;
        if (viewModel is not null) viewModel.PropertyChanged += changed;
        surface.Redraw();
    }

    private void changed(object? sender, PropertyChangedEventArgs e)
    {
        // A pose or shell change can move another plate under a still pointer, so the hover and
        // tooltip are picked again before redrawing.
        if (pointer is { } at) Pick(at);
        surface.Redraw();
    }

    /// <summary>Das Bild zu einer Größe in Pixeln; ohne Platten (im sichtbaren Modus ohne sichtbares Modell) keins,
    /// dann steht der Grund im Status.</summary>
    internal ArmorGlFrame? Frame(int width, int height)
    {
        if (viewModel is not { Model: { } model } vm) return null;
        var mode = (ArmorGlMode)vm.SelectedViewMode.Value;
        // Visual mode needs a visual model, and the other modes need at least one plate.
        if (mode == ArmorGlMode.Visual ? vm.VisualModel is null : model.Plates.Count == 0) return null;
        updateMeshes(model, vm.VisualModel);
        var (hull, turret, gun) = pose(vm, model);
        return new ArmorGlFrame(width, height, mode,
            model, plates, vertices, normals, parts, armorVersion,
            meshVisual, visualTextures, visualVertices, visualNormals, visualUvs, visualParts, visualVersion,
            hovered, vm.Shell, (float)vm.CaliberValue, (float)vm.PenetrationValue,
            view(), hull, turret, gun, center, distance(), radius, FocalShare * Math.Min(width, height));
    }

    /// <summary>Wanne um ihren Neigungspunkt, Turm um seinen Drehpunkt, Kanone um ihre Achse; die Kanone nimmt
    /// nur den Teil der Erhöhung, den der Turm trägt (<see cref="AimPose.Split"/>).</summary>
    private static (Matrix4x4 Hull, Matrix4x4 Turret, Matrix4x4 Gun) pose(VehicleDetailsViewModel vm, VehicleArmorModel model)
    {
        static float radians(double degrees) => (float)(degrees * Math.PI / 180);
        // With specs, the gun gets only the turret's share of the requested pitch from
        // AimPose.Split; without specs it gets the full pitch.
        double gunPitch = vm.Specs is { } specs ? AimPose.Split(specs, vm.GunPitch, vm.TurretYaw).Turret : vm.GunPitch;
        // Elevation is a negative X rotation (nose up).
        var hull = Matrix4x4.CreateRotationX(-radians(vm.HullPitch), new Vector3(0, 0, (float)vm.HullPitchCenterZ));
        // System.Numerics multiplies row vectors, so A * B applies A first: the turret rotation,
        // then the hull's, and the gun likewise goes through turret and hull.
        var turret = VehicleTimeline.TurretToHull(radians(vm.TurretYaw), model.TurretPivot) * hull;
        return (hull, turret, VehicleTimeline.GunToTurret(-radians(gunPitch), model.GunPivot) * turret);
    }

    /// <summary>
    /// Yaw about Y, then pitch about X; Pick inverts this by transposing, which works because the
    /// product is a pure rotation.
    /// </summary>
    private Matrix4x4 view() => Matrix4x4.CreateRotationY(orbitYaw) * Matrix4x4.CreateRotationX(orbitPitch);

    /// <summary>
    /// Example: a radius of 2 at zoom 1 puts the camera 6 units from the centre, and zoom 2 halves
    /// that to 3.
    /// </summary>
    private float distance() => DistanceRadii * radius / zoom;

    /// <summary>Dreiecke, Normalen und Bauteile je Dreieck, nur neu, wenn ein anderes Modell kommt.</summary>
    private void updateMeshes(VehicleArmorModel model, VehicleVisualModel? visual)
    {
        if (!ReferenceEquals(model, meshModel))
        {
            meshModel = model;
            collision = new ArmorCollision(model);
            var (p, v, n, a) = (new List<int>(), new List<Vector3>(), new List<Vector3>(), new List<ArmorPart>());
            for (int i = 0; i < model.Plates.Count; i++)
            {
                var plate = model.Plates[i];
                // Steps three points at a time, so one or two trailing points that make no full
                // triangle are skipped.
                for (int t = 0; t + 2 < plate.Triangles.Length; t += 3)
                {
                    p.Add(i); a.Add(plate.Part);
                    add(plate.Triangles.AsSpan(t, 3), v, n);
                }
            }
            (plates, vertices, normals, parts) = (p.ToArray(), v.ToArray(), n.ToArray(), a.ToArray());
            armorVersion++;
            // The bounds follow the armor whenever it changes.
            bounds();
        }
        if (!ReferenceEquals(visual, meshVisual))
        {
            meshVisual = visual;
            var (t, v, n, u, a) = (new List<int>(), new List<Vector3>(), new List<Vector3>(), new List<Vector2>(), new List<ArmorPart>());
            foreach (var mesh in visual?.Meshes ?? [])
                for (int i = 0; i + 2 < mesh.Triangles.Length; i += 3)
                {
                    t.Add(mesh.Texture); a.Add(mesh.Part);
                    add(mesh.Triangles.AsSpan(i, 3), v, n);
                    // Meshes with too few UVs get zero UVs, keeping three UVs per triangle in step
                    // with the vertices.
                    u.AddRange(i + 2 < mesh.Uvs.Length ? mesh.Uvs.AsSpan(i, 3) : [default, default, default]);
                }
            (visualTextures, visualVertices, visualNormals, visualUvs, visualParts) = (t.ToArray(), v.ToArray(), n.ToArray(), u.ToArray(), a.ToArray());
            visualVersion++;
            // The visual model only sets the bounds when there is no armor geometry.
            if (vertices.Length == 0) bounds();
        }
    }

    private static void add(ReadOnlySpan<Vector3> triangle, List<Vector3> vertices, List<Vector3> normals)
    {
        vertices.AddRange(triangle);
        var normal = Vector3.Cross(triangle[1] - triangle[0], triangle[2] - triangle[0]);
        // A zero-area triangle has a zero cross product, which Normalize would turn into NaN, so
        // it gets straight up instead.
        normals.Add(normal == Vector3.Zero ? Vector3.UnitY : Vector3.Normalize(normal));
    }

    private void bounds()
    {
        var all = vertices.Length > 0 ? vertices : visualVertices;
        if (all.Length == 0) return;
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        foreach (var v in all) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
        center = (min + max) / 2;
        // Half the box diagonal: a box from (-2,0,-3) to (2,2,3) has diagonal (4,2,6) of length
        // about 7.48, giving a radius of about 3.74.
        radius = Math.Max(0.5f, (max - min).Length() / 2);
    }

    /// <summary>Die Platte unter einem Punkt der Ansicht mit der Vorhersage für die eingestellte Granate; setzt
    /// die Hervorhebung und den Tooltip.</summary>
    internal (ArmorLayer Layer, ShotForecast Forecast)? Pick(Point at)
    {
        (ArmorLayer, ShotForecast)? result = null;
        string? tip = null;
        hovered = -1;
        // Needs the meshes Frame built for this same model and a control that has been laid out.
        if (viewModel is { Model: { } model } vm && ReferenceEquals(model, meshModel) && collision is not null
            && Bounds.Width > 0 && Bounds.Height > 0)
        {
            // The inverse of the shader's projection: x is mirrored, y grows upwards.
            float focal = FocalShare * (float)Math.Min(Bounds.Width, Bounds.Height);
            // The pixel offset from the centre is divided by the focal length: in an 800 by 600
            // view (focal 660), the centre pixel gives (0,0,-1), a ray straight into the scene.
            var ray = new Vector3((float)(Bounds.Width / 2 - at.X) / focal, (float)(Bounds.Height / 2 - at.Y) / focal, -1);
            var toWorld = Matrix4x4.Transpose(view());
            // The camera sits distance() along the view's +Z axis, turned into world space around
            // the bounding centre.
            var origin = center + Vector3.TransformNormal(new Vector3(0, 0, distance()), toWorld);
            var direction = Vector3.Normalize(Vector3.TransformNormal(ray, toWorld));
            var (hull, turret, gun) = pose(vm, model);
            var layers = collision.Cast(origin, direction, hull, turret, gun);
            if (layers.Count > 0)
            {
                // layers[0] is taken as the plate under the pointer, while the forecast below
                // still weighs every layer along the ray.
                var layer = layers[0];
                // The plate index is found by reference, so the layer's plate must be the same
                // instance as in the model; First throws if it is not.
                hovered = Enumerable.Range(0, model.Plates.Count).First(i => ReferenceEquals(model.Plates[i], layer.Plate));
                var effective = Penetration.Hit(layer.Plate.Thickness, layer.Angle, vm.CaliberValue, vm.Shell).Effective;
                var forecast = ShotForecasts.Of(vm.Shell, vm.CaliberValue, vm.PenetrationValue, layers);
                result = (layer, forecast);
                tip = Tr.L("{0}: {1:0} mm · effektiv {2:0} mm bei {3:0}°", layer.Plate.Name, layer.Plate.Thickness, effective, layer.Angle);
                // Outside penetration mode the tooltip shows only the thickness line.
                if (vm.IsPenetrationMode)
                    tip += "\n" + forecast switch
                    {
                        ShotForecast.Sure => Tr.L("Durchschlag sicher"),
                        ShotForecast.Risky => Tr.L("Durchschlag möglich"),
                        ShotForecast.NotEnoughPen => Tr.L("Kein Durchschlag"),
                        ShotForecast.Blocked => Tr.L("Abpraller oder vorher aufgehalten"),
                        _ => Tr.L("Keine Durchschlagskraft eingestellt"),
                    };
            }
        }
        // This also runs when nothing is hit, clearing a tooltip left over from the last pick.
        ToolTip.SetTip(this, tip);
        ToolTip.SetIsOpen(this, tip is not null);
        return result;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        dragFrom = e.GetPosition(this);
        // Capture keeps move and release events coming while the drag leaves the control.
        e.Pointer.Capture(this);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        dragFrom = null;
        e.Pointer.Capture(null);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var at = e.GetPosition(this);
        pointer = at;
        if (dragFrom is { } from)
        {
            // Half a turn per view width; the pitch stops short of straight up and down.
            orbitYaw += (float)((at.X - from.X) / Math.Max(1, Bounds.Width) * Math.PI);
            // ±1.5 stays just below pi/2, so the camera never looks straight up or down.
            orbitPitch = Math.Clamp(orbitPitch + (float)((at.Y - from.Y) / Math.Max(1, Bounds.Height) * Math.PI), -1.5f, 1.5f);
            dragFrom = at;
        }
        Pick(at);
        surface.Redraw();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        pointer = null;
        hovered = -1;
        // Leaving ends the hover so nothing stays highlighted; the tip text stays but is closed.
        ToolTip.SetIsOpen(this, false);
        surface.Redraw();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Each notch multiplies zoom by 1.15: one notch up from 1 gives 1.15 and one down gives
        // about 0.87, with zoom held between 0.5 and 6.
        zoom = Math.Clamp(zoom * MathF.Pow(1.15f, (float)e.Delta.Y), 0.5f, 6f);
        // Marks the wheel as used, so it does not bubble on to a scrolling parent.
        e.Handled = true;
        surface.Redraw();
    }
}
