/*
 * Immutable records that carry each vehicle's combat record and the allied and enemy team panel
 * rows for the 3D replay view; parameters that are left out default to null, false or zero, with
 * Side defaulting to Own.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using WoTFileReader.Replay;
namespace WoTFileReader.App.Controls;

/// <summary>One vehicle's combat record shown in the 3D view.</summary>
public sealed record Replay3DHud(string Name, string Tank, Color Color, CombatTotals Totals, ReloadState? Reload, bool Destroyed, HeatState? Heat = null, bool HeatEstimated = false, int? Health = null, int? MaxHealth = null, AssistTotals? Assist = null, Replay3DSide Side = Replay3DSide.Own, GunNote? Note = null);

/// <summary>
/// One player's row in a team panel, keyed by Entity; Health and MaxHealth stay null when unknown
/// rather than zero, and Frags is zero unless given.
/// </summary>
public sealed record Replay3DTeamRow(int Entity, string Player, string Tank, string Tag, string VehicleClass, bool Alive, int? Health, int? MaxHealth, bool IsRecorder, bool Followed, int Frags = 0);

/// <summary>Both team panels: allies and enemies.</summary>
public sealed record Replay3DTeams(IReadOnlyList<Replay3DTeamRow> Allies, IReadOnlyList<Replay3DTeamRow> Enemies, TeamState? AllyState, TeamState? EnemyState, IReadOnlyList<Replay3DCapture>? Captures = null);
