using System;
using System.Diagnostics;
using System.Globalization;
using Avalonia.Threading;

namespace WoTFileReader.App;

/// <summary>
/// Watches for the UI thread being stuck for a noticeable time after the window shows. The timer
/// tick lags by far more than its 50 ms interval whenever the dispatcher is blocked;
/// <see cref="Stop"/> sums up those pauses in one log line.
/// </summary>
internal sealed class UiStallMeter
{
    /// <summary>A pause shorter than this is normal (paint, input, GC) and would drown the signal.</summary>
    private const long NoticeableMs = 250;

    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    /// <summary>
    /// Starts at 0 with the clock started in the constructor, so the first gap counts from
    /// construction.
    /// </summary>
    private long lastTick;
    private long longest;
    private long longestAt;
    private long total;
    private int count;

    public UiStallMeter()
    {
        timer.Tick += (_, _) => tick();
        timer.Start();
    }

    private void tick()
    {
        var now = clock.ElapsedMilliseconds;
        // The gap includes the 50 ms interval itself. Normal ticks give about 50 and are ignored,
        // while a 400 ms gap adds one count and 400 to total.
        var gap = now - lastTick;
        lastTick = now;
        if (gap < NoticeableMs)
            return;
        count++;
        total += gap;
        if (gap > longest)
        {
            longest = gap;
            // Milliseconds since the meter was created, not since a window event.
            longestAt = now;
        }
    }

    /// <summary>Stops measuring and returns a human-readable log line.</summary>
    public string Stop()
    {
        // Counters are not reset, so calling Stop again reports the same totals.
        timer.Stop();
        return string.Create(CultureInfo.InvariantCulture,
            $"UI-Thread blockiert: {count}-mal ab {NoticeableMs} ms, zusammen {total} ms, längstes {longest} ms ({longestAt} ms nach dem Öffnen des Fensters)");
    }
}
