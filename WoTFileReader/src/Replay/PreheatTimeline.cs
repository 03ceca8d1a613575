/*
 * Reconstructs a gun preheat charge timeline from replay packet bytes. PreheatReader.Read scans
 * every packet for candidate (id, interval) patterns and keeps those seen at least twice. For each
 * kept candidate, parse collects state and level records, and candidates with at least two states
 * become a PreheatTimeline. PreheatTimeline.From merges those records in time order, learns
 * heating and cooling rates, and stores one point per event. NoteAt finds the last point at or
 * before the query time and extrapolates linearly from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WoTFileReader.Replay;

/// <summary>Vorheiz-Ladung der Kanone aus State- und Level-Events. Aufladung (<see cref="Heating"/>) und
/// Abkühlung (<see cref="Cooling"/>) verlaufen linear über die Zeit. Die Raten werden aus den Abständen
/// zwischen den Events gelernt. Ohne Messwerte gilt <see cref="Max"/> / <see cref="DefaultSeconds"/>.</summary>
public sealed class PreheatTimeline : IShotChargeTimeline
{
  public const byte AfterShot = 0x02;
  public const byte Heating = 0x10;
  public const byte Cooling = 0x20;
  public const byte Full = 0x80;
  private const float Max = 255;
  private const float DefaultSeconds = 10.0f;
  private readonly List<(float Time, float Level, byte State)> points;
  private readonly float up;
  private readonly float down;

  private PreheatTimeline(List<(float Time, float Level, byte State)> points, float up, float down, List<float> resets)
  {
    this.points = points;
    this.up = up;
    this.down = down;
    Resets = resets;
  }

  /// <summary>Zeitpunkte der States <see cref="AfterShot"/>.</summary>
  public IReadOnlyList<float> Resets { get; }

  /// <summary>Verschmilzt States und Level zur Timeline. Die Raten werden aus Abständen über einer Sekunde
  /// nach einem Heiz- oder Abkühl-State gelernt; <see cref="AfterShot"/> setzt die Ladung auf 0,
  /// <see cref="Full"/> auf 255.</summary>
  public static PreheatTimeline From(IReadOnlyList<(float Time, byte Value)> states, IReadOnlyList<(float Time, byte Value)> levels)
  {
    // Kind 0 marks a state and 1 a level, so at equal timestamps the state comes first and the
    // level then overwrites any reset or full value.
    var ordered = states.Select(s => (s.Time, Kind: 0, s.Value))
      .Concat(levels.Select(l => (l.Time, Kind: 1, l.Value)))
      .OrderBy(e => e.Time)
      .ThenBy(e => e.Kind)
      .ToList();
    var ups = new List<float>();
    var downs = new List<float>();
    float? prevLevel = null;
    float prevTime = 0;
    byte prevState = 0;
    foreach (var e in ordered)
    {
      if (e.Kind == 0)
      {
        // Only AfterShot gives a known starting level (0); any other state clears it, so no rate
        // is learned until a fresh level arrives.
        prevLevel = e.Value == AfterShot ? 0 : null;
        prevTime = e.Time;
        prevState = e.Value;
      }
      else
      {
        // A rate is learned only when the gap exceeds one second and the latest state is Heating
        // or Cooling. Example under Heating: level 50 at t=2, then 150 at t=4, adds 100/2 = 50 per
        // second to ups.
        if (prevLevel is float p && e.Time - prevTime > 1.0f && (prevState == Heating || prevState == Cooling))
        {
          float rate = Math.Abs(e.Value - p) / (e.Time - prevTime);
          if (rate > 0)
            (prevState == Heating ? ups : downs).Add(rate);
        }
        prevLevel = e.Value;
        prevTime = e.Time;
      }
    }
    // Without measurements both rates default to 255/10 = 25.5 per second, which is a full charge
    // in ten seconds.
    float up = ups.Count > 0 ? ShotChargeReader.Offset(ups) : Max / DefaultSeconds;
    float down = downs.Count > 0 ? ShotChargeReader.Offset(downs) : Max / DefaultSeconds;
    // Extrapolation zwischen den Updates: die Ladung verläuft linear.
    var points = new List<(float Time, float Level, byte State)>();
    float level = 0;
    float pt = 0;
    byte state = 0;
    foreach (var e in ordered)
    {
      // The level is first advanced under the previous state up to this event. The initial state 0
      // leaves the level unchanged.
      level = advance(level, state, e.Time - pt, up, down);
      pt = e.Time;
      if (e.Kind == 0)
      {
        state = e.Value;
        // Only AfterShot and Full force a level; other states keep the extrapolated one.
        if (state == AfterShot) level = 0;
        else if (state == Full) level = Max;
      }
      else
      {
        level = e.Value;
      }
      points.Add((pt, level, state));
    }
    var resets = states.Where(s => s.Value == AfterShot).Select(s => s.Time).ToList();
    return new PreheatTimeline(points, up, down, resets);
  }

  /// <summary>
  /// Heating is capped at 255 and Cooling floored at 0; any other state holds the level.
  /// </summary>
  private static float advance(float level, byte state, float seconds, float up, float down) =>
    state switch
    {
      Heating => Math.Min(Max, level + seconds * up),
      Cooling => Math.Max(0, level - seconds * down),
      _ => level
    };

  /// <summary>Anzeige; <c>null</c> vor dem ersten Event.</summary>
  public GunNote? NoteAt(float time)
  {
    int i = Timelines.LastAtOrBefore(points, time, p => p.Time);
    if (i < 0)
      return null;
    var (eventTime, eventLevel, state) = points[i];
    float now = advance(eventLevel, state, time - eventTime, up, down);
    // For example, a level of 127.5 gives floor(50.0) = 50 %.
    string percent = (MathF.Floor(now / Max * 100)).ToString("0", CultureInfo.CurrentCulture);
    // The note counts as full from 254.5 upward, absorbing float drift below 255.
    return new GunNote(Localization.Tr.L("Vorheizen {0} %", percent), now >= Max - 0.5f);
  }
}

/// <summary>Liest Vorheiz-States und -Level aus den Paketdaten eines Replays.</summary>
internal static class PreheatReader
{
  private const int MaxGap = 12;

  /// <summary>
  /// True only for bytes with exactly one bit set: 0x10 passes, 0x30 and 0 fail.
  /// </summary>
  private static bool isState(byte b) => b != 0 && (b & (b - 1)) == 0;

  public static IEnumerable<ShotChargeSource> Read(List<(float Time, byte[] Packet)> packets)
  {
    // Kandidaten (id, interval) zählen; nur solche mit mindestens zwei Funden werden gelesen.
    var runs = new Dictionary<(int Id, int Interval), int>();
    foreach (var (_, data) in packets)
      for (int i = 4; i + 7 <= data.Length; i++)
      {
        int id = (data[i] << 8) | data[i + 1];
        int interval = (data[i + 3] << 8) | data[i + 4];
        int gap = interval - id;
        // The candidate pattern is a 2-byte id, a state byte, a 2-byte interval 3 to 12 above id,
        // then 0x00 0x08. The loop bound keeps bytes i to i+6 in range.
        if (isState(data[i + 2]) && gap >= 3 && gap <= MaxGap && data[i + 5] == 0x00 && data[i + 6] == 0x08)
          runs[(id, interval)] = runs.GetValueOrDefault((id, interval)) + 1;
      }
    foreach (var ((id, interval), _) in runs)
    {
      if (runs[(id, interval)] < 2)
        continue;
      var states = new List<(float Time, byte Value)>();
      var levels = new List<(float Time, byte Value)>();
      foreach (var (time, data) in packets)
        parse(time, data, id, interval, states, levels);
      if (states.Count >= 2)
        yield return new ShotChargeSource(ShotChargeKind.Preheat, id.ToString("X4"), PreheatTimeline.From(states, levels));
    }
  }

  private static void parse(float time, byte[] data, int id, int interval, List<(float, byte)> states, List<(float, byte)> levels)
  {
    int i = 4;
    while (i + 2 < data.Length)
    {
      int next = (data[i] << 8) | data[i + 1];
      // The id and id+1 records carry one value byte. Keys between them and interval carry four
      // bytes. The interval record, followed by 00 08, carries ten bytes; anything else is
      // unmatched.
      int recSize = next == id || next == id + 1 ? 1
        : next > id + 1 && next < interval ? 4
        : next == interval && i + 4 < data.Length && data[i + 2] == 0 && data[i + 3] == 0x08 ? 10
        : -1;
      // Unmatched keys, truncated records and id records without a single-bit state shift the scan
      // by one byte.
      if (recSize < 0 || i + 2 + recSize > data.Length || next == id && !isState(data[i + 2]))
      {
        i++;
        continue;
      }
      if (next == id)
        states.Add((time, data[i + 2]));
      else if (next == id + 1)
        levels.Add((time, data[i + 2]));
      // The scan skips the 2-byte key plus the payload.
      i += 2 + recSize;
    }
  }
}
