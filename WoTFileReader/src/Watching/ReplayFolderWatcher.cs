/*
 * Turns file-system events under a set of folders into batched notifications about replay files.
 * Each watcher feeds paths into a shared pending set with no duplicates. Every new path restarts a
 * one-shot timer, so flush reports the batch only after no event has arrived for the quiet period.
 * A generation counter, raised by Watch and Stop, cancels retries for watchers that failed
 * earlier. Both events are raised on background threads, outside the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WoTFileReader.Repos;

namespace WoTFileReader.Watching;

/// <summary>
/// Beobachtet Replay-Ordner. Neue oder geänderte Dateien werden gesammelt und erst nach einer
/// Ruhephase gemeldet, da das Spiel das Replay noch schreiben kann.
/// </summary>
public sealed class ReplayFolderWatcher : IDisposable
{
	private readonly List<FileSystemWatcher> watchers = [];
	private readonly TimeSpan quietPeriod;
	private readonly TimeSpan retryDelay;
	private readonly HashSet<string> pending = new(ReplayFiles.PathComparer);
	private readonly object sync = new();
	private readonly Timer timer;
	/// <summary>
	/// generation identifies the current watch set, and a retry carrying an older value stops.
	/// </summary>
	private int generation;
	private bool recursive = true;

	public event Action<IReadOnlyList<FileInfo>>? FilesChanged;

	/// <summary>Ereignisse gingen verloren oder eine Überwachung wurde neu angelegt: Ordner neu einlesen.</summary>
	public event Action? RescanNeeded;

	public ReplayFolderWatcher(TimeSpan? quietPeriod = null, TimeSpan? retryDelay = null)
	{
		this.quietPeriod = quietPeriod ?? TimeSpan.FromSeconds(3);
		this.retryDelay = retryDelay ?? TimeSpan.FromSeconds(5);
		timer = new(_ => flush());
	}

	/// <summary>
	/// Unterordner sind standardmäßig dabei. Nicht vorhandene Ordner werden still übergangen; die
	/// neue Liste ersetzt die bisherige Überwachung.
	/// </summary>
	public void Watch(IEnumerable<string> folders, bool recursive = true)
	{
		lock (sync)
		{
			// Old watchers are disposed first. recursive is stored before create reads it, so
			// retries in this generation use the same value.
			stopWatchers();
			generation++;
			this.recursive = recursive;
			foreach (var folder in folders.Where(Directory.Exists))
				watchers.Add(create(folder));
		}
	}

	private FileSystemWatcher create(string folder)
	{
		var watcher = new FileSystemWatcher(folder, "*.wotreplay")
		{
			IncludeSubdirectories = recursive,
			NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
			InternalBufferSize = 64 * 1024
		};
		watcher.Created += (_, e) => enqueue(e.FullPath);
		watcher.Changed += (_, e) => enqueue(e.FullPath);
		watcher.Renamed += (_, e) => enqueue(e.FullPath);
		watcher.Error += (_, e) => OnError(watcher, e.GetException());
		watcher.EnableRaisingEvents = true;
		return watcher;
	}

	internal void OnError(FileSystemWatcher watcher, Exception error)
	{
		// On overflow the watcher keeps running, but events were lost, so listeners are asked to
		// rescan.
		if (error is InternalBufferOverflowException)
		{
			RescanNeeded?.Invoke();
			return;
		}
		// Ausgefallene Überwachung (z. B. ein getrenntes Netzlaufwerk) verwerfen und verzögert neu anlegen.
		ErrorLog.Write("Ordnerüberwachung: " + watcher.Path, error);
		int run;
		lock (sync)
		{
			// If the watcher is no longer in the list, Watch, Stop or an earlier error already
			// removed it, so no retry is scheduled.
			if (!watchers.Remove(watcher))
				return;
			watcher.Dispose();
			run = generation;
		}
		retry(watcher.Path, run);
	}

	private void retry(string folder, int forGeneration) =>
		Task.Delay(retryDelay).ContinueWith(_ =>
		{
			lock (sync)
			{
				// Retries repeat every retryDelay until the folder exists and a watcher can be
				// created, or until generation changes. RescanNeeded follows a successful retry
				// because events were missed while the watcher was down.
				if (forGeneration != generation)
					return;
				if (!Directory.Exists(folder))
				{
					retry(folder, forGeneration);
					return;
				}
				try { watchers.Add(create(folder)); }
				catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
				{
					retry(folder, forGeneration);
					return;
				}
			}
			RescanNeeded?.Invoke();
		}, TaskScheduler.Default);

	/// <summary>Anzahl der aktiven Beobachter.</summary>
	internal int WatchedCount
	{
		get { lock (sync) return watchers.Count; }
	}

	public void Stop()
	{
		lock (sync)
		{
			stopWatchers();
			generation++;
			pending.Clear();
			timer.Change(Timeout.Infinite, Timeout.Infinite);
		}
	}

	private void enqueue(string path)
	{
		if (!ReplayFiles.IsReplayFile(path))
			return;
		lock (sync)
		{
			pending.Add(path);
			// Each event pushes the deadline back. With the 3 s default, events at 0 s and 2 s
			// lead to one flush at 5 s.
			timer.Change(quietPeriod, Timeout.InfiniteTimeSpan);
		}
	}

	private void flush()
	{
		List<FileInfo> files;
		lock (sync)
		{
			// Files deleted or renamed away before the batch fires are dropped, and an empty batch
			// raises nothing.
			files = [.. pending.Select(p => new FileInfo(p)).Where(f => f.Exists)];
			pending.Clear();
		}
		if (files.Count > 0)
			FilesChanged?.Invoke(files);
	}

	private void stopWatchers()
	{
		foreach (var w in watchers)
			w.Dispose();
		watchers.Clear();
	}

	public void Dispose()
	{
		Stop();
		timer.Dispose();
	}
}
