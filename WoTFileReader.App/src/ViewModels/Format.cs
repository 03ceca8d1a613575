using System.Globalization;

using WoTFileReader.Localization;

namespace WoTFileReader.App.ViewModels;

/// <summary>
/// Formatting of numbers for the tables. Stateless; localized texts go through Tr.L.
/// </summary>
internal static class Format
{
    /// <summary>A count, grouped.</summary>
    public static string Number(int value) => value.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Zero stays unsigned; any other value gets a minus before its grouped form, so 1234 gives
    /// -1,234 in English.
    /// </summary>
    public static string Signed(int value) => value == 0 ? "0" : "-" + Number(value);

    /// <summary>
    /// Minutes never roll into hours: 3725 gives 62 min 05 s.
    /// </summary>
    public static string Duration(int seconds) => $"{seconds / 60} min {seconds % 60:00} s";

    public static string Clock(int seconds) => $"{seconds / 60}:{seconds % 60:00}";

    /// <summary>
    /// Only exactly one takes the singular text; zero uses the plural.
    /// </summary>
    public static string Battles(int count) =>
        count == 1 ? Tr.L("1 Gefecht") : Tr.L("{0:N0} Gefechte", count);

    public static string Kills(int count) =>
        count == 1 ? Tr.L("1 Abschuss") : Tr.L("{0:N0} Abschüsse", count);

    /// <summary>
    /// The life reading, in one of three forms.
    /// </summary>
    public static string Lives(bool aliveAtEnd, int deaths) => aliveAtEnd
        ? (deaths == 0 ? Tr.L("Nie zerstört") : Tr.L("{0}× zerstört, am Ende am Leben", deaths))
        : Tr.L("{0}× zerstört", deaths);
}
