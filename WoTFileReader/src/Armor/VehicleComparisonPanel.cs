namespace WoTFileReader.Armor;

/// <summary>One row of a comparison panel.</summary>
public sealed record CompareRow(
    string Label,
    double? A,
    double? B,
    string Format,
    string Unit,
    BetterWhen Better,
    bool Indent = false)
{
    /// <summary>1 ⇒ vehicle A is better, -1 ⇒ vehicle B is better, 0 ⇒ tied or missing.</summary>
    public int Winner
    {
        get
        {
            if (A is not { } a || B is not { } b || Better == BetterWhen.Neutral) return 0;
            if (Math.Abs(a - b) < 1e-9) return 0;
            // Read as (a > b) == higher-is-better, so under Lower a smaller A wins.
            bool aBetter = a > b == (Better == BetterWhen.Higher);
            return aBetter ? 1 : -1;
        }
    }

    /// <summary>
    /// Signed B minus A, ignoring Better: A=10, B=12 gives 2.
    /// </summary>
    public double? Difference => A.HasValue && B.HasValue ? B.Value - A.Value : null;
}

/// <summary>A heading with rows underneath.</summary>
public sealed record CompareGroup(string Title, IReadOnlyList<CompareRow> Rows);
