using System;
using System.Collections.Generic;

namespace WoTFileReader.Replay;

internal static class Timelines
{
  /// <summary>Binäre Suche: Index des letzten Eintrags mit Zeit &lt;= <paramref name="time"/>, sonst -1.</summary>
  public static int LastAtOrBefore<T>(IReadOnlyList<T> list, float time, Func<T, float> timeOf)
  {
    int low = 0;
    int high = list.Count - 1;
    int found = -1;
    while (low <= high)
    {
      int mid = (low + high) / 2;
      // The list must be sorted ascending by time. Example: times 1, 3, 5 and time 4 give index 1;
      // time 0 gives -1.
      if (timeOf(list[mid]) <= time)
      {
        found = mid;
        low = mid + 1;
      }
      else
      {
        high = mid - 1;
      }
    }
    return found;
  }
}
