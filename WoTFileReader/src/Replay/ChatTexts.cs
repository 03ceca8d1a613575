using System.IO;
using WoTFileReader.GameData;

namespace WoTFileReader.Replay;

/// <summary>
/// The chat wording the client uses, out of its ingame_gui text catalog.
/// </summary>
public sealed class ChatTexts(MoCatalog catalog)
{
    /// <summary>The ingame_gui text catalog under the game directory, or none where the
    /// client files are not at hand.</summary>
    public static ChatTexts? Load(string? gameDirectory)
    {
        if (gameDirectory is null)
            return null;
        var path = Path.Combine([gameDirectory, "res", "text", "lc_messages", "ingame_gui.mo"]);
        // A missing catalog file gives null, as a missing game directory does, rather than an
        // exception.
        return File.Exists(path) ? new(MoCatalog.LoadFile(path)) : null;
    }

    public string? Get(string key) => catalog.Get(key);
}
