using System.Reflection;
using System.Runtime.InteropServices;

namespace WoTFileReader;

/// <summary>
/// Sammelt unerwartete Fehler persistent: Für Endnutzer verschwinden Ausnahmen sonst in einem
/// geschlossenen Fenster, ohne dass je ein Bericht entsteht.
/// </summary>
public static class ErrorLog
{
	private const long MaxSize = 1_000_000;
	private static readonly object gate = new();

	public static string LogDirectory => Path.Combine(AppPaths.DataDirectory, "logs");
	public static string LogPath => Path.Combine(LogDirectory, "fehler.log");

	/// <summary>
	/// Fälle, nach deren Auftreten die Anwendung in einem undefinierten Zustand ist oder die
	/// gewollt abgebrochen wurden, gelten als nicht behandelbar.
	/// </summary>
	public static bool IsRecoverable(Exception ex) =>
		ex is not (OperationCanceledException or StackOverflowException or AccessViolationException or OutOfMemoryException);

	public static void Write(string context, Exception ex)
	{
		try
		{
			// The lock stops the rotation and the append from interleaving when several threads
			// report at once.
			lock (gate)
			{
				Directory.CreateDirectory(LogDirectory);
				// Keeps at most one older file: a log over 1,000,000 bytes replaces
				// fehler.alt.log, so disk use stays near two megabytes.
				if (File.Exists(LogPath) && new FileInfo(LogPath).Length > MaxSize)
					File.Move(LogPath, Path.Combine(LogDirectory, "fehler.alt.log"), true);
				File.AppendAllText(LogPath,
					$"===== {DateTime.Now:yyyy-MM-dd HH:mm:ss} · {context}{Environment.NewLine}" +
					$"App {AppVersion} · {RuntimeInformation.OSDescription} · .NET {Environment.Version}{Environment.NewLine}" +
					$"{ex}{Environment.NewLine}{Environment.NewLine}");
			}
		}
		catch (Exception) { } // das Protokoll darf die Meldung nie selbst riskieren
	}

	/// <summary>
	/// Uses the informational version, then the assembly version, and gives "?" when there is no
	/// entry assembly.
	/// </summary>
	public static string AppVersion =>
		Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
		?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "?";

	/// <summary>
	/// Kurze Erklärung für den Benutzer; bei unbekannten Fehlerarten wird der Typname angehängt.
	/// Texte laufen über <see cref="Localization.Tr"/>, damit sie im gewählten Gebietsschema sind.
	/// </summary>
	public static string Describe(Exception ex) => ex switch
	{
		InvalidDataException or System.Text.Json.JsonException or EndOfStreamException => ex.Message,
		UnauthorizedAccessException => WoTFileReader.Localization.Tr.L("Kein Zugriff: {0}", ex.Message),
		IOException => ex.Message,
		_ => ex.Message + " (" + ex.GetType().Name + ")",
	};
}
