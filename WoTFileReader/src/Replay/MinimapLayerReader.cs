using System.Globalization;
using System.IO.Compression;
using WoTFileReader.GameData;

namespace WoTFileReader.Replay;

/// <summary>
/// The minimap's marker layers and the map events behind them. The arena definition's
/// <c>minimapLayers</c> names, beside each <c>layer</c> (<c>layerId</c>, <c>path</c>), the prefab folders
/// (<c>folder</c>: <c>name</c> and its <c>prefab</c> paths) and, on a layer, the <c>folder</c> whose
/// entities open it, the seconds after their appearance at which it opens (<c>open</c>) and closes
/// (<c>close</c>; without one the layer stays).
/// </summary>
public static class MinimapLayerReader
{
    /// <summary>Prefab path to folder name, and the spans of the layers that folders open (only with
    /// <paramref name="withLayers"/>). Both are empty for a map without a definition.</summary>
    public static (IReadOnlyDictionary<string, string> Folders, IReadOnlyList<MinimapLayerSpan> Spans) ReadMap(
        string gameDirectory, string mapName, bool withLayers)
    {
        var folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var spans = new List<MinimapLayerSpan>();
        using var scripts = ZipFile.OpenRead(Path.Combine(gameDirectory, "res", "packages", "scripts.pkg"));
        var entry = scripts.GetEntry($"scripts/arena_defs/{mapName}.xml");
        if (entry is null) return (folders, spans);
        using var stream = entry.Open();
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        var layers = PackedXml.Parse(memory.ToArray()).Child("minimapLayers");
        foreach (var folder in layers?.Children.Where(c => c.Name == "folder") ?? [])
            if (folder.ChildText("name")?.Trim() is { Length: > 0 } name)
                foreach (var prefab in folder.Children.Where(c => c.Name == "prefab"))
                    if (prefab.Value?.ToString()?.Trim() is { Length: > 0 } path)
                        folders[path] = name;
        if (withLayers)
            foreach (var layer in layers?.Children.Where(c => c.Name == "layer") ?? [])
                if (layer.ChildText("folder")?.Trim() is { Length: > 0 } folder
                    && layer.ChildText("layerId")?.Trim() is { Length: > 0 } id)
                    spans.Add(new MinimapLayerSpan(folder, id, seconds(layer.Child("open")),
                        seconds(layer.Child("close")), layer.Child("close") is null));
        return (folders, spans);
    }

    private static float seconds(PackedXmlNode? node) => Convert.ToSingle(node?.Value, CultureInfo.InvariantCulture);

    /// <summary>Each prefab entity that belongs to a layer folder, as a ground mark at its appearance, in
    /// time order.</summary>
    public static IReadOnlyList<MapEventMark> Events(IReadOnlyList<PrefabEntity> prefabs, Func<string, string?> folderOf)
        => prefabs.Where(p => folderOf(p.Name) is not null).OrderBy(p => p.Created)
            .Select(p => new MapEventMark(p.Created, p.Position)).ToList();

    /// <summary>The layers shown over time: every appearance of a folder's prefab opens that folder's
    /// layers for their spans. Layers without a picture path are left out; entities appearing together
    /// open a layer once.</summary>
    public static IReadOnlyList<MinimapLayerShown> Timeline(IReadOnlyList<MinimapLayerSpan> spans,
        IReadOnlyDictionary<string, string>? layerPaths, IReadOnlyList<PrefabEntity> prefabs, Func<string, string?> folderOf)
        => prefabs.Select(p => (Prefab: p, Folder: folderOf(p.Name)))
            .SelectMany(p => spans.Where(s => string.Equals(s.Folder, p.Folder, StringComparison.OrdinalIgnoreCase))
                .Select(s => layerPaths?.GetValueOrDefault(s.LayerId) is { } path
                    ? new MinimapLayerShown(s.LayerId, path, p.Prefab.Created + s.Start, s.Stays ? null : p.Prefab.Created + s.End)
                    : null))
            .OfType<MinimapLayerShown>().Distinct().OrderBy(l => l.From).ToList();
}
