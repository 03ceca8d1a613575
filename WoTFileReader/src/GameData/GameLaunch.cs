using System.Text.RegularExpressions;

namespace WoTFileReader.GameData;

/// <summary>Where a replay goes when a game installation is started from WoTFr.</summary>
/// <param name="Executable">Full path of <c>WorldOfTanks.exe</c> in the installation.</param>
/// <param name="Directory">The installation's directory.</param>
/// <param name="Version">
/// The client version the installation actually is, not what the replay expects.
/// <c>null</c> when the installation cannot be read.
/// </param>
/// <param name="SameRelease">False on a different release; the replay
/// may still be played there — a warning, never a block.</param>
public sealed record GameLaunchTarget(
    string Executable, string Directory, string? Version, bool SameRelease);

/// <summary>Chooses the game installation a replay is started with.</summary>
public static class GameLaunch
{
    /// <summary>
    /// Choose requires this file in the directory itself. Unlike IsInstallation, scripts.pkg is not
    /// checked.
    /// </summary>
    public const string ExecutableName = "WorldOfTanks.exe";

    /// <summary>
    /// The installation to start for <paramref name="replayVersion"/>, <c>null</c> when
    /// <paramref name="gameDirectory"/> has no game executable.
    /// </summary>
    public static GameLaunchTarget? Choose(string? gameDirectory, string? replayVersion)
    {
        if (string.IsNullOrWhiteSpace(gameDirectory) ||
            !File.Exists(Path.Combine(gameDirectory, ExecutableName))) return null;
        var directory = Path.GetFullPath(gameDirectory);
        // Null when version.xml is missing or unreadable. SameRelease then treats the versions as
        // the same release, so no warning appears.
        var installed = GameVersion.Installed(directory);
        return new GameLaunchTarget(Path.Combine(directory, ExecutableName), directory, installed,
            GameVersion.SameRelease(GameVersion.Parse(replayVersion), installed));
    }
}

/// <summary>The client version of an installation and of a replay, parsed for comparison.</summary>
public static partial class GameVersion
{
    /// <summary>
    /// The version text starts <c>v.&lt;number&gt;</c> (replay string:
    /// <c>v. 0.9.24.0, 5347</c>) — only the number counts.
    /// </summary>
    [GeneratedRegex(@"v\.\s*(\d+(?:\.\d+)+)")] private static partial Regex Number();

    public static string? Parse(string? text)
    {
        if (text is null) return null;
        // Replays store the separator as U+00A0 among other things.
        var match = Number().Match(text.Replace('\u00A0', ' '));
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Only the first version element is read.
    /// </summary>
    [GeneratedRegex(@"<version>([^<]*)</version>")] private static partial Regex VersionElement();

    /// <summary>What <c>version.xml</c> of the installation says, <c>null</c> when unknown.</summary>
    public static string? Installed(string gameDirectory)
    {
        try
        {
            var versionFile = Path.Combine(gameDirectory, "version.xml");
            var match = File.Exists(versionFile)
                ? VersionElement().Match(File.ReadAllText(versionFile)) : null;
            // The element's text goes through Parse, so it must contain the "v." prefix itself.
            // Otherwise the installed version stays unknown.
            return match is { Success: true } ? Parse(match.Groups[1].Value) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Same release: the first three parts of both versions match. An unknown
    /// version counts as the same release.
    /// </summary>
    public static bool SameRelease(string? replay, string? installed)
    {
        static string release(string version) => string.Join('.', version.Split('.').Take(3));
        return replay is null || installed is null || release(replay) == release(installed);
    }
}
