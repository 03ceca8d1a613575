using Avalonia;
using Avalonia.Media;

namespace WoTFileReader.App.Controls;

/// <summary>
/// A name label in the 3D view: where it sits on screen, the player and tank names, its colour, the vehicle's
/// health, whether it is dimmed, and optionally the vehicle class, tier and a marked flag.
/// </summary>
public sealed record Replay3DLabel(
    Point At, string Name, string Tank, Color Color, int? Health, int? MaxHealth, bool Dim,
    string? VehicleClass = null, int? Tier = null, bool Marked = false);

/// <summary>
/// The 3D view's cursor: the screen point looked at, the gun's aim point and the radius of the circle drawn
/// around it, in screen px. A missing point is not drawn.
/// </summary>
public sealed record Replay3DCrosshair(Point? Look, Point? Gun, double GunRadius);

/// <summary>
/// One floating damage value in the 3D view: where it sits on screen, its text, colour and opacity.
/// </summary>
public sealed record Replay3DDamage(Point At, string Text, Color Color, double Opacity, bool Result = false);
