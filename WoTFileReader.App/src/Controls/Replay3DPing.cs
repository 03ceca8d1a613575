using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using WoTFileReader.Replay;

namespace WoTFileReader.App.Controls;

/// <summary>Ping-marker anchored in world space.</summary>
public sealed record Replay3DPing(
    Point At,
    PingMark Mark,
    Color Color,
    double Opacity,
    /// <summary>
    /// Whether the marker lies on the vehicle's surface or in free space.
    /// </summary>
    bool OnVehicle);
