/*
 * Loads and saves AppSettings as JSON through the source-generated context, at
 * AppPaths.SettingsPath unless another path is given. A missing file or folder silently yields
 * default settings. A malformed or unreadable file is logged, copied to settings.kaputt.json
 * beside it, and replaced by defaults. Saving writes a .tmp file first and then moves it over the
 * target.
 */
using System.Text.Json;

namespace WoTFileReader.Settings;

public class SettingsStore(string? path = null)
{
    private readonly string path = path ?? AppPaths.SettingsPath;

    public string BrokenCopyPath
    {
        get { return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, "settings.kaputt.json"); }
    }

    public AppSettings Load()
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            // A file containing only the JSON literal null deserializes to null, so defaults are
            // returned in that case too.
            return JsonSerializer.Deserialize(stream, SettingsJsonContext.Default.AppSettings) ?? new();
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return new();
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Einstellungen lesen", exception);
            // The copy keeps the bad content, because a later Save replaces the original file.
            keepBrokenCopy();
            return new();
        }
    }

    private void keepBrokenCopy()
    {
        try
        {
            File.Copy(path, BrokenCopyPath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Einstellungen sichern", exception);
        }
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temporaryPath = path + ".tmp";
        using (FileStream stream = File.Create(temporaryPath))
        {
            JsonSerializer.Serialize(stream, settings, SettingsJsonContext.Default.AppSettings);
        }

        // The target is replaced only after the temporary file is completely written and closed,
        // so a failed write leaves the previous settings file intact.
        File.Move(temporaryPath, path, overwrite: true);
    }
}
