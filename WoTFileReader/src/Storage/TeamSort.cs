/*
 * Sorts team table rows by a chosen column. Sort accepts any row type plus a selector that
 * extracts its BattlePlayerRow. The Player column sorts by name, ignoring case under the current
 * culture; every other column sorts by the integer from Value. DescendingByDefault supplies the
 * direction for a first click before the caller flips it.
 */
namespace WoTFileReader.Storage;

/// <summary>Teamkiste getrennt von UI: Standardsortierung je Spalte vor dem Umkehren.</summary>
public static class TeamSort
{
    /// <summary>Erster Klick auf eine Spalte: Spielername A–Z; Zahlen zuerst absteigend.</summary>
    public static bool DescendingByDefault(TeamColumn column) =>
        column is not TeamColumn.Player; // Name allein aufwärts

    /// <summary>
    /// LINQ ordering is stable, so rows with equal keys keep their input order; each call returns a
    /// new list.
    /// </summary>
    public static List<T> Sort<T>(
        IEnumerable<T> rows,
        Func<T, BattlePlayerRow> player,
        TeamColumn column,
        bool descending) =>
        column switch
        {
            TeamColumn.Player =>
                descending
                    ? rows.OrderByDescending(r => player(r).Name, StringComparer.CurrentCultureIgnoreCase).ToList()
                    : rows.OrderBy(r => player(r).Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
            _ => (descending ? rows.OrderByDescending(row => Value(player(row), column))
                : rows.OrderBy(row => Value(player(row), column))).ToList()
        };

    /// <summary>
    /// Assist is the sum of radio, track and stun, so 300, 200 and 0 give 500. Unlisted columns
    /// fall back to Xp.
    /// </summary>
    private static int Value(BattlePlayerRow p, TeamColumn column) => column switch
    {
        TeamColumn.Damage => p.Damage,
        TeamColumn.Assist => p.AssistRadio + p.AssistTrack + p.AssistStun,
        TeamColumn.Blocked => p.Blocked,
        TeamColumn.Kills => p.Kills,
        _ => p.Xp
    };
}
