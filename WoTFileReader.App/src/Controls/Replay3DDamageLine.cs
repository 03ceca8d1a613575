using Avalonia.Media;

namespace WoTFileReader.App.Controls;

/// <summary>One damage entry as the overlay lists it: the amount, the cause and attacker, and the attacker's colour.</summary>
public sealed record Replay3DDamageLine(string Amount, string Text, Color Color);
