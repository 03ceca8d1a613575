/*
 * Records timed startup steps to start.log in the log folder, measured from process start. Mark
 * and Finish format each step into a queue under one lock. flush empties the queue under a second
 * lock that serializes file writes, so lines reach the file in queue order whether flush runs on
 * the thread pool or synchronously. The first write per instance rotates an oversized file and
 * adds a header, and after Finish no further steps are accepted.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace WoTFileReader;

/// <summary>
/// Protokolliert den Weg vom Start bis zum Formular mit Sekundenzählern. Nach <see cref="Finish"/>
/// werden keine weiteren Schritte mehr aufgenommen.
/// </summary>
public sealed class StartupLog
{
	private const long MaxSize = 200_000;

	/// <summary>Gemeinsames Startprotokoll im Log-Ordner, gezählt ab Prozessstart.</summary>
	public static StartupLog Current { get; } = new(Path.Combine(ErrorLog.LogDirectory, "start.log"),
		Process.GetCurrentProcess().StartTime.ToUniversalTime());

	private readonly string path;
	private readonly DateTime startUtc;
	/// <summary>
	/// gate guards pending, lastSeconds and finished, while writeGate guards the file and
	/// headerWritten.
	/// </summary>
	private readonly object gate = new();
	private readonly object writeGate = new();
	private readonly Queue<string> pending = new();
	private double lastSeconds;
	private bool finished;
	private bool headerWritten;

	public StartupLog(string path, DateTime startUtc)
	{
		this.path = path;
		this.startUtc = startUtc;
	}

	public void Mark(string step)
	{
		if (add(step))
			Task.Run(flush);
	}

	/// <summary>Markiert das Ende des Starts und schreibt sofort; spätere Schritte werden ignoriert.</summary>
	public void Finish(string step)
	{
		// The Finish step is queued before finished is set, so it is still written. flush runs
		// synchronously, so the line is on disk when Finish returns, and a second Finish writes
		// nothing.
		if (add(step))
		{
			lock (gate)
				finished = true;
			flush();
		}
	}

	private bool add(string step)
	{
		var seconds = (DateTime.UtcNow - startUtc).TotalSeconds;
		lock (gate)
		{
			if (finished)
				return false;
			// Invariant culture keeps the decimal point, so at 1.5 s after a step at 1.2 s the
			// line reads "   1.500 s  +  0.300 s  step".
			pending.Enqueue(string.Create(CultureInfo.InvariantCulture,
				$"{seconds,8:0.000} s  +{seconds - lastSeconds,7:0.000} s  {step}"));
			lastSeconds = seconds;
			return true;
		}
	}

	private void flush()
	{
		try
		{
			lock (writeGate)
			{
				List<string> lines;
				lock (gate)
				{
					lines = pending.ToList();
					pending.Clear();
				}
				// A task started by Mark can find the queue already emptied by an earlier flush.
				if (lines.Count == 0)
					return;
				Directory.CreateDirectory(Path.GetDirectoryName(path)!);
				if (!headerWritten)
				{
					if (File.Exists(path) && new FileInfo(path).Length > MaxSize)
						File.Move(path, Path.ChangeExtension(path, ".alt.log"), true);
					lines.InsertRange(0, header());
					headerWritten = true;
				}
				File.AppendAllLines(path, lines);
			}
		} catch (Exception) { }
	}

	/// <summary>Bei Nutzermeldungen sieht man sofort, welcher Build und auf welchem System.</summary>
	private List<string> header()
	{
		var exe = Environment.ProcessPath;
		// Integer division truncates, so a file of 75,400,000 bytes shows as 75 MB.
		var exeMb = exe != null && File.Exists(exe) ? new FileInfo(exe).Length / 1_000_000 : 0;
		return
		[
			"",
			$"===== {startUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss} · App {ErrorLog.AppVersion}",
			$"{RuntimeInformation.OSDescription} · .NET {Environment.Version} · {Environment.ProcessorCount} Threads · " +
			$"Windows läuft seit {TimeSpan.FromMilliseconds(Environment.TickCount64).TotalMinutes:0} min",
			$"Programm: {exe} ({exeMb} MB)",
			$"Daten: {AppPaths.DataDirectory}",
		];
	}
}
