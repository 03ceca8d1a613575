namespace WoTFileReader.App.Controls;

/// <summary>A hit marker: its angle, the damage amount and its opacity.</summary>
public sealed record Replay3DHitArrow(double Angle, string Amount, double Opacity);
