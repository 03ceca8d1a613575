using Avalonia;
using Avalonia.Media;

namespace WoTFileReader.App.Controls;

/// <summary>
/// A simple paint value made of a solid color and a tip.
/// </summary>
/// <param name="Color">The color to paint with.</param>
/// <param name="Tip">The tip text for this paint.</param>
public sealed record SketchPaint(Color Color, string Tip);
