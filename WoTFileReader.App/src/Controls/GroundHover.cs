using System.Numerics;
using Avalonia;

namespace WoTFileReader.App.Controls;

/// <summary>The mouse over this view: its <see cref="Screen"/> position and the <see cref="World"/> point under it.</summary>
public readonly record struct GroundHover(Point Screen, Vector3 World);
