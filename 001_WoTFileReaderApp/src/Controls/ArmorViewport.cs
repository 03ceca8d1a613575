using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.OpenGL;
using Avalonia.Rendering;
using Avalonia.Threading;
using Silk.NET.OpenGL;
using WoTFileReader.App.ViewModels;

namespace WoTFileReader.App.Controls;

public enum Replay3DSide
{
    Own,
    Ally,
    Enemy
}

/// <summary>
/// Same names and order as ArmorViewMode, so underlying values match.
/// </summary>
internal enum ArmorGlMode
{
    Thickness,
    Penetration,
    Visual
}
