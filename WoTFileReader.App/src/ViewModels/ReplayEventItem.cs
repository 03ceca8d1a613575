using Avalonia.Media;
using WoTFileReader.Replay;

namespace WoTFileReader.App.ViewModels;

// One row of the event list.
public sealed record ReplayEventItem(
    ReplayEvent Event, float Time, string TimeText,
    string Icon, string Text, IBrush Brush);
