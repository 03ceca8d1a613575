/*
 * Lists the files with the .wotreplay extension in a folder, optionally including subfolders and
 * skipping folders it cannot access, and drops temp.wotreplay through the same IsReplayFile check
 * that callers can use on any path.
 */
namespace WoTFileReader.Repos;

public class ReplayFiles {
    public static StringComparer PathComparer => StringComparer.OrdinalIgnoreCase;

    public IEnumerable<FileInfo> GetReplayFiles(string folderPath, bool recursive)
    {
        EnumerationOptions enumerationOptions = new()
        {
            RecurseSubdirectories = recursive,
            IgnoreInaccessible = true,
            MatchCasing = MatchCasing.CaseInsensitive,
        };
        DirectoryInfo directory = new(folderPath);
        return directory.EnumerateFiles("*.wotreplay", enumerationOptions)
            .Where(file => IsReplayFile(file.FullName));
    }

    public static bool IsReplayFile(string path)
    {
        string fileName = Path.GetFileName(path);
        // Only the file name is compared, ignoring case, so TEMP.wotreplay is rejected while a
        // file inside a folder named temp.wotreplay still passes.
        return fileName.EndsWith(".wotreplay", StringComparison.OrdinalIgnoreCase)
            && !fileName.Equals("temp.wotreplay", StringComparison.OrdinalIgnoreCase);
    }
}
