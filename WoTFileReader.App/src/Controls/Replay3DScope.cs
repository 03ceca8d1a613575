using WoTFileReader.Armor;

namespace WoTFileReader.App.Controls;

/// <summary>The gun sight's overlay state: whether the frame shows, the aimed value (<see cref="Aimed"/> null when there is none), the shot forecast, the zoom and the distance.</summary>
public sealed record Replay3DScope(bool Frame, double? Aimed, ShotForecast? Forecast, double Zoom, double Distance);
