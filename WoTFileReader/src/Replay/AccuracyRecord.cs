namespace WoTFileReader.Replay;

using System.Buffers.Binary;

/// <summary>One sample of the accuracy module's effect payload.</summary>
/// <param name="Level">Stages currently reached; 0 = none.</param>
/// <param name="MaxLevel">The battle's maximum stage (2 to 10).</param>
/// <param name="Elapsed">Seconds spent in the current stage.</param>
/// <param name="NextStart">Time the next stage begins; -1 = none.</param>
/// <param name="NextEnd">Time it completes; -1 = none.</param>
/// <param name="SpeedLimit">Configured speed limit, in (0, 100].</param>
/// <param name="GainTime">Configured gain time in seconds, in [0.5, 60].</param>
/// <param name="Bonus">Fraction by which each stage reduces dispersion, in (0, 0.5].</param>
public readonly record struct AccuracyRecord(byte Level, byte MaxLevel, float Elapsed, float NextStart, float NextEnd,
    float SpeedLimit, float GainTime, float Bonus)
{
    /// <summary>
    /// Two bytes plus six little-endian floats of four bytes each: 2 + 6 × 4 = 26.
    /// </summary>
    public const int Length = 26;

    /// <summary>
    /// A start above zero and an end after it; the -1/-1 "none" pair never counts as gaining.
    /// </summary>
    public bool Gaining => NextStart > 0f && NextEnd > NextStart;

    /// <summary>
    /// Returns null when any field is out of range. The span needs at least Length bytes.
    /// </summary>
    public static AccuracyRecord? TryRead(ReadOnlySpan<byte> f)
    {
        var record = new AccuracyRecord(f[0], f[1], BinaryPrimitives.ReadSingleLittleEndian(f[2..]),
            BinaryPrimitives.ReadSingleLittleEndian(f[6..]), BinaryPrimitives.ReadSingleLittleEndian(f[10..]),
            BinaryPrimitives.ReadSingleLittleEndian(f[14..]), BinaryPrimitives.ReadSingleLittleEndian(f[18..]),
            BinaryPrimitives.ReadSingleLittleEndian(f[22..]));

        // -1 marks "no pending gain" and comes for both timestamps; a set pair lies no more than 60 s apart.
        bool none = record.NextStart == -1f && record.NextEnd == -1f;
        // The end may lie up to 0.5 s before the start, a tolerance for rounding.
        bool pair = record.NextStart > 1f && record.NextEnd >= record.NextStart - 0.5f && record.NextEnd - record.NextStart <= 60f;

        // The negated range tests also reject NaN, since every comparison with NaN is false.
        if (record.MaxLevel is < 2 or > 10 || record.Level > record.MaxLevel || !(record.Elapsed >= 0f && record.Elapsed <= 60f)
            || !(none || pair) || !(record.SpeedLimit > 0f && record.SpeedLimit <= 100f)
            || !(record.GainTime >= 0.5f && record.GainTime <= 60f) || !(record.Bonus > 0f && record.Bonus <= 0.5f))
        {
            return null;
        }

        return record;
    }
}
