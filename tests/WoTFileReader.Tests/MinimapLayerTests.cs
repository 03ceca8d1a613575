using System.Numerics;
using WoTFileReader.Replay;
using Xunit;

namespace WoTFileReader.Tests;

public sealed class MinimapLayerTests
{
    static readonly PrefabEntity[] prefabs =
    [
        new(1, "content/events/strike/marker.prefab", new Vector3(5, 0, 7), 40, 50),
        new(2, "content/events/strike/marker.prefab", new Vector3(9, 0, 3), 40, 50),
        new(3, "content/props/tree.prefab", Vector3.Zero, 0, null),
        new(4, "content/events/strike/marker.prefab", new Vector3(1, 0, 1), 90, null),
    ];
    static string? folderOf(string name) => name.Contains("/strike/") ? "strike" : null;

    [Fact]
    public void TurnsTheFoldersPrefabsIntoMarksAndShownLayers()
    {
        var spans = new[] { new MinimapLayerSpan("strike", "zone", 2, 12, false), new MinimapLayerSpan("strike", "smoke", 0, 0, true) };
        var paths = new Dictionary<string, string> { ["zone"] = "spaces/m/zone.dds" };

        Assert.Equal([new MapEventMark(40, new Vector3(5, 0, 7)), new MapEventMark(40, new Vector3(9, 0, 3)), new MapEventMark(90, Vector3.One with { Y = 0 })],
            MinimapLayerReader.Events(prefabs, folderOf));
        Assert.Equal([new MinimapLayerShown("zone", "spaces/m/zone.dds", 42, 52), new MinimapLayerShown("zone", "spaces/m/zone.dds", 92, 102)],
            MinimapLayerReader.Timeline(spans, paths, prefabs, folderOf));
    }
}
