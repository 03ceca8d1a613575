using Avalonia.Media;

namespace WoTFileReader.App.ViewModels;

/// <summary>
/// One row of the tank table. It holds the already formatted cell texts and the
/// presentation attributes the view reads: colour, font weight and marker opacity.
/// </summary>
public sealed record TankRow(
    string Name,
    string Time,
    string Deaths,
    string Damage,
    string Kills,
    string Xp,
    IBrush Color,
    FontWeight Weight = FontWeight.Normal,
    double MarkerOpacity = 1);
