/*
 * Holds two patterns: one finds a height such as 12m in tree file names, the other the lod0
 * folder.
 */
using System.Text.RegularExpressions;

namespace WoTFileReader.Replay;

public static partial class MapObjectLoader
{
    private static readonly Regex TreeHeight = new(@"(\d+(?:\.\d+)?)m",
        RegexOptions.Compiled);

    /// <summary>The lod0 folder of a model path.</summary>
    private static readonly Regex LodFolder = new(@"/lod0/", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
