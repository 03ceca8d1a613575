using Avalonia.OpenGL.Controls;
using Avalonia.Rendering;

namespace WoTFileReader.App.Controls;

public sealed partial class Replay3DView : OpenGlControlBase, ICustomHitTest
{
}
