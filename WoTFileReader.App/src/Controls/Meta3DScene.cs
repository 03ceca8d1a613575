using System.Collections.Generic;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.OpenGL;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.Sqlite;
using WoTFileReader.GameData;
using WoTFileReader.Replay;

namespace WoTFileReader.App.Controls;

// 3D viewer data shape.

public sealed record Replay3DCapture(double Share, string Text, bool ByAllies);

/// <summary>One row of the player's ammunition or consumable list.</summary>
public readonly record struct OwnSlot(string Label, string Value, IBrush Brush, bool Marked = false,
    string? Note = null);

/// <summary>Player tank state overlaid on the 3D viewer: shells, consumables,
/// module conditions, problems and an optional damage panel.</summary>
public sealed record Replay3DOwn(
    IReadOnlyList<OwnSlot> Shells,
    IReadOnlyList<OwnSlot> Consumables,
    IReadOnlyDictionary<string, DeviceCondition> Modules,
    IReadOnlyList<(string Text, IBrush Brush)> Problems,
    bool HasDevices,
    bool HasTurret,
    Replay3DPanel? Panel = null);

/// <summary>Damage-panel config for a vehicle: layout, plate art, crew,
/// turret yaw and whether the vehicle is destroyed.</summary>
public sealed record Replay3DPanel(
    PanelLayout Layout,
    DamagePanelArt Art,
    IReadOnlyList<string> Crew,
    double TurretYaw,
    bool Destroyed);
