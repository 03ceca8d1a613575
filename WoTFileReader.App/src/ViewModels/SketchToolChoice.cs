using Avalonia.Media;
using WoTFileReader.Replay;

namespace WoTFileReader.App.ViewModels;

// One entry in the sketch tool menu: the tool, the glyph it shows
// and its tooltip.
public sealed record SketchToolChoice(SketchTool Tool, Geometry Icon, string Tip);
