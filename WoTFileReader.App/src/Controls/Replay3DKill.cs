using Avalonia.Media;

namespace WoTFileReader.App.Controls;

/// <summary>A kill notice as the overlay draws it: the killer and its colour, the victim and its colour, the verb, and the notice's opacity.</summary>
public sealed record Replay3DKill(string Killer, Color KillerColor, string Victim, Color VictimColor, string Verb,
    double Opacity);
