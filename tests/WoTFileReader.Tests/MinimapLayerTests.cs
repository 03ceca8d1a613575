using System.Numerics;
using GameStandIn;
using WoTFileReader.Replay;
using Xunit;

namespace WoTFileReader.Tests;

public sealed class MinimapLayerTests
{
    /// <summary>
    /// Three entities use the marker prefab of the "strike" folder; the tree prefab lies in no
    /// folder and gives nothing.
    /// </summary>
    static readonly PrefabEntity[] prefabs =
    [
        new(1, "content/events/strike/marker.prefab", new Vector3(5, 0, 7), 40, 50),
        new(2, "content/events/strike/marker.prefab", new Vector3(9, 0, 3), 40, 50),
        new(3, "content/props/tree.prefab", Vector3.Zero, 0, null),
        new(4, "content/events/strike/marker.prefab", new Vector3(1, 0, 1), 90, null),
    ];

    [Fact]
    public void TurnsTheFoldersPrefabsIntoMarksAndShownLayers()
    {
        var game = Directory.CreateTempSubdirectory("minimap-layers").FullName;
        InstallationWriter.Write(game);
        // The stand-in map's arena definition: the folder "strike" with the marker prefab, whose layer "zone" opens 2 s
        // after an appearance and closes at 12 s.
        var (folders, spans) = MinimapLayerReader.ReadMap(game, InstallationWriter.Map, withLayers: true);
        IReadOnlyDictionary<string, string>? paths;
        using (var loader = new MapLoader(game))
            paths = loader.Load(InstallationWriter.Map)!.MinimapLayers;
        // The game folder can be deleted once the loader is disposed, because the spans and
        // picture paths are already in memory.
        Directory.Delete(game, true);
        Assert.Equal([new MinimapLayerSpan("strike", "zone", 2, 12, false)], spans);
        // A span whose layer has no picture is left out.
        spans = [.. spans, new MinimapLayerSpan("strike", "smoke", 0, 0, true)];
        string? folderOf(string name) => folders.GetValueOrDefault(name);

        Assert.Equal([new MapEventMark(40, new Vector3(5, 0, 7)), new MapEventMark(40, new Vector3(9, 0, 3)), new MapEventMark(90, Vector3.One with { Y = 0 })],
            MinimapLayerReader.Events(prefabs, folderOf));
        // Each shown layer runs from an appearance plus the span's 2 s to the appearance plus 12
        // s. An appearance at 40 gives 42–52 and one at 90 gives 92–102, and the two entities at
        // 40 give one layer.
        Assert.Equal([new MinimapLayerShown("zone", "spaces/99_standin/zone.dds", 42, 52), new MinimapLayerShown("zone", "spaces/99_standin/zone.dds", 92, 102)],
            MinimapLayerReader.Timeline(spans, paths, prefabs, folderOf));
    }
}
