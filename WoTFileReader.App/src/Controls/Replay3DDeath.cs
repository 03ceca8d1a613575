namespace WoTFileReader.App.Controls;

/// <summary>The banner on a destroyed tank: its title, the line naming the killer, and its opacity.</summary>
public sealed record Replay3DDeath(string Title, string By, double Opacity);
