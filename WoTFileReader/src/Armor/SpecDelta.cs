using System.Globalization;

namespace WoTFileReader.Armor;

/// <summary>
/// Numeric difference of two parameter texts formatted as "a / b / c".
/// The first component that differs decides; if it is not numeric
/// on both sides, there is no result.
/// </summary>
public static class SpecDelta
{
    public static (double Value, string Text)? Between(string now, string before, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        // Identical texts have no delta.
        if (now == before) return null;
        string[] currentParts = now.Split(" / ");
        string[] previousParts = before.Split(" / ");
        // Texts with different component counts are not compared.
        if (currentParts.Length != previousParts.Length) return null;
        for (int i = 0; i < currentParts.Length; i++)
        {
            if (currentParts[i] == previousParts[i]) continue;
            if (!double.TryParse(currentParts[i], NumberStyles.Number, culture, out double a) ||
                !double.TryParse(previousParts[i], NumberStyles.Number, culture, out double b))
                return null;
            // The finer precision of the two inputs is used, so 1.5 vs 1.25 rounds to 2 places and
            // float noise disappears.
            int decimals = Math.Max(Decimals(currentParts[i], culture), Decimals(previousParts[i], culture));
            double diff = Math.Round(a - b, decimals);
            // A difference that rounds to zero moves on to the next component.
            if (diff != 0)
            {
                bool up = diff > 0;
                // Negative values use the "−" minus sign (U+2212), not a hyphen.
                return (diff, (up ? "+" : "−") + Math.Abs(diff).ToString("N" + decimals, culture));
            }
        }
        return null;
    }

    private static int Decimals(string text, CultureInfo culture)
    {
        string separator = culture.NumberFormat.NumberDecimalSeparator;
        int index = text.IndexOf(separator, StringComparison.Ordinal);
        return index < 0 ? 0 : text.Length - index - separator.Length;
    }
}
