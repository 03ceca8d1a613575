namespace WoTFileReader;

public static class AppPaths
{
	/// <summary>
	/// Ordner aus der Umgebungsvariablen WOTFILEREADER_DATA, sonst ein Unterordner im lokalen
	/// Anwendungsdatenordner des Benutzers.
	/// </summary>
	public static string DataDirectory { get; } =
		Environment.GetEnvironmentVariable("WOTFILEREADER_DATA") is { Length: > 0 } env
			? Path.GetFullPath(env)
			: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "WoTFileReader");

	public static string DatabasePath => Path.Combine(DataDirectory, "replays.db");
	public static string SettingsPath => Path.Combine(DataDirectory, "settings.json");

	/// <summary>
	/// Must run before anything opens DatabasePath or SettingsPath, because these getters only
	/// build paths and never create the folder.
	/// </summary>
	public static void EnsureDataDirectory() => Directory.CreateDirectory(DataDirectory);
}
