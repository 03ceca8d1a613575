using Avalonia.Media;

namespace WoTFileReader.App.ViewModels;

// One entry in the sketch colour menu.
public sealed record SketchColorChoice(int Index, IBrush Brush, string Tip);
