/*
 * Answers, for any time, the gun's normalized temperature together with either an overheat lock
 * and its remaining cooling time, or a dispersion value taken from the gun spec. The constructor
 * precomputes one lock flag per record. Reaching within 0.5 of the maximum sets the flag, and it
 * stays set while records remain in the cooling state above zero.
 */
using WoTFileReader.Armor;

namespace WoTFileReader.Replay;

public sealed class GunTemperatureTimeline
{
    private const float LockMargin = 0.5f;

    private readonly IReadOnlyList<GunTemperatureRecord> records;
    private readonly TemperatureGunSpec spec;
    private readonly bool overheats;
    private readonly bool[] locked;

    public GunTemperatureTimeline(
        IReadOnlyList<GunTemperatureRecord> records, TemperatureGunSpec spec, bool overheats = false)
    {
        this.records = records;
        this.spec = spec;
        this.overheats = overheats;
        locked = new bool[records.Count];

        var maxTemperature = (float)spec.MaxTemperature;
        var isLocked = false;
        for (var i = 0; i < records.Count; i++)
        {
            var record = records[i];
            if (record.Temperature >= maxTemperature - LockMargin)
                isLocked = true;
            else if (record.State != GunTemperatureRecord.Cooling || record.Temperature <= 0)
                isLocked = false;
            // Flags are stored only when overheats is true; otherwise all stay false.
            locked[i] = overheats & isLocked;
        }
    }

    public HeatState At(float time)
    {
        var maxTemperature = (float)spec.MaxTemperature;
        var temperature = 0f;
        var lo = 0;
        var hi = records.Count - 1;
        var index = -1;
        // Binary search for the last record at or before time, which requires records sorted by
        // time; index stays -1 before the first record, giving temperature 0.
        while (lo <= hi)
        {
            var mid = (lo + hi) / 2;
            if (records[mid].Time <= time)
            {
                index = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }
        if (index >= 0)
            temperature = records[index].At(time, maxTemperature);

        var normalized = maxTemperature > 0 ? temperature / maxTemperature : 0f;
        if (overheats)
        {
            var overheated = index >= 0 && locked[index] && temperature > 0;
            var rate = index >= 0 ? records[index].RatePerSecond : 0f;
            // Remaining time is temperature over the negated rate: 300 degrees at -50 per second
            // gives 6 seconds. It is 0 unless locked with a negative rate.
            return new HeatState(normalized, overheated, overheated && rate < 0 ? temperature / -rate : 0, null);
        }
        // Without overheating, dispersion comes from the spec at the current temperature.
        return new HeatState(normalized, false, 0, (float)spec.DispersionAt(temperature));
    }
}
