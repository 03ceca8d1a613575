using System.Numerics;

namespace WoTFileReader.Replay;

public readonly record struct AimCircleState(double Dispersion, double Aimed);

/// <summary>
/// The own gun's accuracy circle as it closes over time. A reference circle is taken from a
/// plateau of the recorded marker sizes, or from the gun's accuracy when no plateau fits it.
/// </summary>
public sealed class AimCircle
{
    private const float MinDistance = 30;
    private const int PlateauSamples = 10;
    private const double PlateauWidth = 1.03;

    /// <summary>The share of the gun's accuracy below which a plateau is not trusted.</summary>
    public const double MinPlateauShare = 0.6;

    private readonly PlayerView view;
    private readonly Func<float, Vector3?> gunAt;

    /// <summary>The fully closed circle: the recorded plateau, else the gun's accuracy, else
    /// absent.</summary>
    public double? Reference { get; }
    /// <summary>The reference is the gun's accuracy rather than a recorded plateau.</summary>
    public bool FromSpecs { get; }

    public AimCircle(PlayerView view, Func<float, Vector3?> gunAt, double? accuracy)
    {
        this.view = view;
        this.gunAt = gunAt;
        List<double> dispersions = [];
        foreach (AimSample aim in view.Aim)
            if (dispersion(aim, MinDistance) is { } value)
                dispersions.Add(value);
        dispersions.Sort();
        // Without a positive accuracy the floor is 0, so both plateau searches give the same
        // answer.
        double floor = accuracy is > 0 ? accuracy.Value * MinPlateauShare : 0;
        // A plateau below 60% of the gun's accuracy is passed over first; only when none lies
        // above that floor is the lowest plateau taken. Accuracy 0.4 gives a floor of 0.24.
        Reference = plateau(dispersions, floor) ?? plateau(dispersions, 0);
        // A plateau wider than the gun's accuracy, or no plateau at all, yields to the accuracy
        // itself.
        if (accuracy is > 0 && (Reference is null || Reference > accuracy.Value))
        {
            Reference = accuracy.Value;
            FromSpecs = true;
        }
    }

    /// <summary>The spread right now, and how far it has closed toward the reference (1 when
    /// fully aimed).</summary>
    public AimCircleState? At(float time)
    {
        if (Reference is not { } reference ||
            view.AimAt(time) is not { } aim ||
            dispersion(in aim, 1) is not { } value)
            return null;
        // Aimed is capped at 1. A reference of 0.4 and a spread of 0.8 give 0.5.
        return new AimCircleState(value, Math.Min(1, reference / value));
    }

    /// <summary>A marker's size over its own distance from the gun, as a radius at 100 m.</summary>
    private double? dispersion(in AimSample aim, float minDistance)
    {
        if (aim.MarkerSize <= 0 || gunAt(aim.Time) is not { } gun)
            return null;
        float distance = Vector3.Distance(gun, aim.GunPoint);
        // Samples nearer than the given distance are dropped: 30 m when finding the reference, 1 m
        // when reading a moment. A marker of 2 at 50 m gives 2 / 100 * 100 = 2.
        return distance < minDistance ? null : aim.MarkerSize / (2 * distance) * 100f;
    }

    /// <summary>The lowest value at or above the floor that starts a run of ten samples within
    /// 3% of it.</summary>
    private static double? plateau(List<double> sorted, double floor)
    {
        // The list is sorted ascending, so the first match is the lowest one. Fewer than ten
        // samples always give null. A start of 0.40 needs its tenth sample at 0.412 or below.
        for (int i = 0; i + PlateauSamples <= sorted.Count; i++)
            if (sorted[i] >= floor && sorted[i + PlateauSamples - 1] <= sorted[i] * PlateauWidth)
                return sorted[i];
        return null;
    }
}
