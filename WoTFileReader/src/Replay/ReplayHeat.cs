using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace WoTFileReader.Replay;

/// <summary>A decoded heat grid cell, its indices counted in cells of the map's coordinates.</summary>
public readonly record struct HeatCell(short X, short Z, ushort Weight);

/// <summary>The heat layers of one battle, encoded for the blob they are stored in.</summary>
public sealed record ReplayHeat(string GameplayId,
    byte[] Presence,
    byte[] Deaths,
    byte[] Shots,
    byte[] DamageTaken,
    byte[] DamageDealt,
    byte[]? HitsDealt = null,
    byte[]? HitsTaken = null)
{
    /// <summary>One layer's encoded cells, by what the analysis asks of it.</summary>
    public byte[] Layer(HeatLayer layer) => layer switch
    {
        HeatLayer.Deaths => Deaths,
        HeatLayer.Shots => Shots,
        HeatLayer.DamageTaken => DamageTaken,
        HeatLayer.DamageDealt => DamageDealt,
        _ => Presence,
    };
}

/// <summary>A sparse heat grid: each occupied cell as X int16, Z int16, weight uint16, little-endian, in row-major order.</summary>
public static class HeatCodec
{
    private const int CellBytes = 6;

    public static byte[] Encode(IReadOnlyDictionary<(short X, short Z), double> cells)
    {
        // Keys are unique, so the buffer is exactly six bytes per cell.
        var bytes = new byte[cells.Count * CellBytes];
        var offset = 0;
        // Sorting by Z then X gives the row-major order the format promises.
        foreach (var (key, weight) in cells.OrderBy(c => c.Key.Z).ThenBy(c => c.Key.X))
        {
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(offset), key.X);
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(offset + 2), key.Z);
            // Rounding then clamping keeps every stored cell at least 1, so a weight of 0.3 still
            // writes 1 and nothing above 65535 wraps.
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(offset + 4), (ushort)Math.Clamp(Math.Round(weight), 1, ushort.MaxValue));
            offset += CellBytes;
        }
        return bytes;
    }

    public static IEnumerable<HeatCell> Decode(byte[] data)
    {
        // An empty array yields no cells, and trailing bytes short of a whole cell are ignored.
        for (var at = 0; at + CellBytes <= data.Length; at += CellBytes)
        {
            yield return new HeatCell(
                BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(at)),
                BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(at + 2)),
                BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 4)));
        }
    }
}

public static class ReplayHeatReader
{
    public const float CellSize = 10f;

    /// <summary>How far the vehicle must move from its spawn before the battle counts as started.</summary>
    private const float StartDistance = 2f;

    /// <summary>Used as the start, after the first fix, when the vehicle never leaves its spawn.</summary>
    private const float CountdownFallback = 30f;

    /// <summary>Longest stretch between fixes that is not treated as a gap.</summary>
    private const float MaxGap = 2f;

    public static ReplayHeat? Read(ReplayMovement movement)
    {
        var recorder = movement.Vehicles.FirstOrDefault(v => v.IsRecorder);
        // Returns null when there is no recording vehicle or its track has no samples.
        if (recorder is null || movement.TrackOf(recorder.EntityId) is not { Samples: var samples and [_, ..] })
            return null;

        // The battle starts when the vehicle first moves away from where it spawned.
        var startTime = samples[0].Time + CountdownFallback;
        // If no sample leaves StartDistance of the spawn, startTime stays 30 s after the first
        // sample.
        foreach (var sample in samples)
        {
            if (Vector3.Distance(sample.Position, samples[0].Position) > StartDistance)
            {
                startTime = sample.Time;
                break;
            }
        }

        var presence = new Dictionary<(short X, short Z), double>();
        for (var at = 0; at + 1 < samples.Count; at++)
        {
            var span = samples[at + 1].Time - samples[at].Time;
            // Samples before the start, spans that are zero or run backwards, and gaps over MaxGap
            // add no presence.
            if (samples[at].Time < startTime || span <= 0 || span > MaxGap)
                continue;
            // Time after the recorder's own destruction does not count as presence.
            if (movement.IsDestroyedAt(recorder.EntityId, samples[at].Time))
                continue;
            // Weight is seconds times CellSize, so 0.5 s in a cell adds 5.
            Add(presence, samples[at].Position, span * CellSize);
        }

        var deaths = new Dictionary<(short X, short Z), double>();
        var shots = new Dictionary<(short X, short Z), double>();
        var damageTaken = new Dictionary<(short X, short Z), double>();
        var damageDealt = new Dictionary<(short X, short Z), double>();
        foreach (var evt in movement.EventList)
        {
            if (evt.Kind == ReplayEventKind.Destroyed && evt.Target == recorder.EntityId)
                Add(deaths, PositionAt(samples, evt.Time), 1);
            else if (evt.Kind == ReplayEventKind.Shot && evt.Source == recorder.EntityId)
                Add(shots, PositionAt(samples, evt.Time), 1);
            else if (evt.Kind == ReplayEventKind.Damage && evt.Amount > 0)
            {
                // Damage to the recorder counts as taken even when the recorder is also its
                // source.
                if (evt.Target == recorder.EntityId)
                    Add(damageTaken, PositionAt(samples, evt.Time), evt.Amount);
                else if (evt.Source == recorder.EntityId)
                    Add(damageDealt, PositionAt(samples, evt.Time), evt.Amount);
            }
        }

        // Hit counts rest on the shot impacts; without them those layers stay empty.
        var counts = movement.Impacts is { Count: > 0 }
            ? HitCounts.Read(movement)
            : ((HitCounts, HitCounts)?)null;

        return new ReplayHeat(movement.GameplayId,
            HeatCodec.Encode(presence),
            HeatCodec.Encode(deaths),
            HeatCodec.Encode(shots),
            HeatCodec.Encode(damageTaken),
            HeatCodec.Encode(damageDealt),
            counts?.Item1.Pack(),
            counts?.Item2.Pack());
    }

    private static void Add(Dictionary<(short X, short Z), double> cells, Vector3 position, double weight)
    {
        // Floor rather than truncation puts X = -3 in cell -1, not cell 0, so negative coordinates
        // do not share cell 0.
        var key = ((short)Math.Clamp(MathF.Floor(position.X / CellSize), short.MinValue, short.MaxValue),
            (short)Math.Clamp(MathF.Floor(position.Z / CellSize), short.MinValue, short.MaxValue));
        cells[key] = cells.GetValueOrDefault(key) + weight;
    }

    private static Vector3 PositionAt(IReadOnlyList<PositionSample> samples, float time)
    {
        var lo = 0;
        var hi = samples.Count - 1;
        while (lo < hi)
        {
            // Rounding the midpoint up keeps the loop moving when hi is lo + 1; this finds the
            // last sample at or before the time, or the first sample for earlier times.
            var mid = (lo + hi + 1) / 2;
            if (samples[mid].Time <= time)
                lo = mid;
            else
                hi = mid - 1;
        }
        return samples[lo].Position;
    }
}
