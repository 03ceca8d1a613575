namespace WoTFileReader.Replay;

using System.Buffers.Binary;

/// <summary>One sample of the propellant enhancement module's effect payload.</summary>
/// <param name="State">1 while charging.</param>
/// <param name="Stage">0..3.</param>
/// <param name="Charge">The charge level in percent.</param>
/// <param name="OverchargeEnabled">Raises the charge limit to 100 %.</param>
/// <param name="Updated">The module's clock at the sample.</param>
/// <param name="LastShot">The module's clock at the last shot.</param>
/// <param name="LastShotCharge">The charge level at the last shot.</param>
public readonly record struct PropellantRecord(byte State, byte Stage, float Charge, bool OverchargeEnabled,
    float Updated, float LastShot, float LastShotCharge)
{
    /// <summary>
    /// Byte 0 holds the state, byte 1 State, byte 2 Stage, bytes 3–6 Charge, byte 7 the overcharge
    /// flag and byte 8 a flag. Bytes 9–12 hold Updated, byte 13 a flag, bytes 14–17 LastShot and
    /// bytes 18–21 LastShotCharge.
    /// </summary>
    public const int Length = 22;
    public const byte Charging = 1;

    public static PropellantRecord? TryRead(ReadOnlySpan<byte> f)
    {
        // Bytes 8 and 13 must be 0 or 1 but are not kept.
        if (f[0] != Charging || f[1] > 3 || f[2] > 3 || f[7] > 1 || f[8] > 1 || f[13] > 1)
        {
            return null;
        }
        var record = new PropellantRecord(f[1], f[2], BinaryPrimitives.ReadSingleLittleEndian(f[3..]),
            f[7] == 1, BinaryPrimitives.ReadSingleLittleEndian(f[9..]),
            BinaryPrimitives.ReadSingleLittleEndian(f[14..]), BinaryPrimitives.ReadSingleLittleEndian(f[18..]));

        // The upper bound of 100.5 admits a slight overshoot. The negated tests also reject NaN.
        if (!(record.Charge >= 0f && record.Charge <= 100.5f) || !(record.Updated > 1f) ||
            !float.IsFinite(record.Updated) || !(record.LastShot >= 0f) || !float.IsFinite(record.LastShot) || !(record.LastShotCharge >= 0f && record.LastShotCharge <= 100.5f))
        {
            return null;
        }
        return record;
    }
}
