using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using WoTFileReader.Replay;

namespace WoTFileReader.App.Controls;

/// <summary>
/// Immutable minimap layer overlay item: the shown layer together with
/// its rendered bitmap.
/// </summary>
public sealed record MinimapOverlay(MinimapLayerShown Shown, Bitmap Image);
