using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace WoTFileReader.GameData;

/// Die Missionen (Aufgaben) aus den Spieldateien: Quellcode und Beschreibung.
public static partial class MissionReader
{
    const string Root = "scripts/item_defs/potapov_quests/";
    static readonly string[] Categories = new[] { "lightTank", "mediumTank", "heavyTank", "AT-SPG", "SPG", "Assault", "Sniper", "Support", "Scout", "Universal" };

    /// Die Missionen aus scripts.pkg: potapov_quests/list.xml nennt je Mission (Kindname = Schlüssel, etwa
    /// regular_1_1_1) id, userString, classes und description; die Datei &lt;Schlüssel&gt;.xml darunter (etwa
    /// regular/tile_1/chain_1/) hält quests/potapovQuest mit den Bedingungen, die Hauptaufgabe hat die id
    /// &lt;Schlüssel&gt;_main. <paramref name="text"/> löst #katalog:schlüssel auf, <paramref name="details"/> sind
    /// die Beschreibungsvorlagen.
    public static IReadOnlyList<MissionDefinition> Read(ZipArchive scripts, Func<string?, string?> text, MoCatalog? details)
    {
        var result = new List<MissionDefinition>();
        if (scripts.GetEntry(Root + "list.xml") is not { } list)
            return result;
        // Mission files are found by file name anywhere below the root; the first of a name wins.
        var files = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        foreach (ZipArchiveEntry entry in scripts.Entries.Where(e => e.FullName.StartsWith(Root, StringComparison.Ordinal) && e.Name.EndsWith(".xml", StringComparison.Ordinal)))
            files.TryAdd(entry.Name[..^4], entry);

        foreach (PackedXmlNode node in PackedXml.Parse(read(list)).Children)
        {
            // A list entry without an id or without its mission file is skipped.
            if (node.Child("id")?.Value is not { } id || !files.TryGetValue(node.Name, out var file))
                continue;
            PackedXmlNode? main = PackedXml.Parse(read(file)).Child("quests")?.Children
                .FirstOrDefault(q => q.Name == "potapovQuest" && q.ChildText("id")?.EndsWith("_main", StringComparison.Ordinal) == true);
            var (campaign, operation) = position(node.Name);
            var classes = node.ChildText("classes")?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? [];
            // "In N battles" comes from the main task's bonus/battles/count; unique asks for different vehicles.
            var battles = main?.Child("conditions")?.Child("bonus")?.Child("battles");
            result.Add(new MissionDefinition(
                Convert.ToInt32(id, System.Globalization.CultureInfo.InvariantCulture), node.Name,
                text(node.ChildText("userString")?.Trim()) ?? node.Name, campaign, operation,
                Categories.FirstOrDefault(classes.Contains) ?? "",
                describe(node.Name, node, main!, text, details),
                battles?.Child("count")?.Value is { } count ? Convert.ToInt32(count, System.Globalization.CultureInfo.InvariantCulture) : null,
                battles?.Child("unique")?.Value is true or "true"));
        }
        return result;
    }

    /// <summary>
    /// Maps a key such as "pm12_4_x" to (12, 4) and "regular_3_x" to (1, 3). Any key the pattern
    /// does not match gives (0, 0).
    /// </summary>
    static (int, int) position(string key)
    {
        Match match = KeyPattern().Match(key);
        return match.Success ? (match.Groups[1].Value == "regular" ? 1 : int.Parse(match.Groups[1].Value[2..], System.Globalization.CultureInfo.InvariantCulture), int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture)) : (0, 0);
    }

    /// Die Beschreibung als Klartext: die Details aus den Übersetzungen mit den Werten der
    /// Bedingungen vervollständigt, sonst der Text aus der Aufgabe selbst.
    static string describe(string key, PackedXmlNode node, PackedXmlNode main, Func<string?, string?> text, MoCatalog? details)
    {
        var lines = new List<string>();
        // With no main node there are no goals, so every placeholder in the templates becomes X.
        var goals = main == null ? new List<PackedXmlNode>() : conditionNodes(main.Child("conditions")?.Child("postBattle"));

        if (details != null)
        {
            string prefix = key + "_description_";
            // The part of the key after the prefix is the description type that picks the goal;
            // for example "q_description_kills" gives "kills". Sorting keeps the lines in a fixed
            // order.
            foreach ((string type, string template) in details.Entries.Where(e => e.Key.StartsWith(prefix, StringComparison.Ordinal)).OrderBy(e => e.Key))
                lines.Add(fillGoals(template, type[prefix.Length..], goals));
        }

        // The task's own description is used only when the catalog produced no line.
        if (lines.Count == 0)
        {
            string? descriptionText = text(node.ChildText("description"));
            if (descriptionText?.Length > 0)
                lines.Add(descriptionText);
        }

        // Lines that are empty after tags are removed are dropped.
        return string.Join("\n", lines.Select(clean).Where(l => l.Length > 0));
    }

    /// Die Bedingungen der Aufgabe (postBattle) als flache Liste.
    static List<PackedXmlNode> conditionNodes(PackedXmlNode? postBattle)
    {
        var result = new List<PackedXmlNode>();
        void visit(PackedXmlNode node)
        {
            // "and" and "or" groups are flattened at any depth. Only nodes that have a
            // greaterOrEqual child count as goals; other nodes are ignored.
            foreach (PackedXmlNode child in node.Children)
                if (child.Name == "or" || child.Name == "and")
                    visit(child);
                else if (child.Child("greaterOrEqual") != null)
                    result.Add(child);
        }
        if (postBattle != null)
            visit(postBattle);
        return result;
    }

    /// Vervollständigt %(goal)s und %(uniqueGoal)s mit den Schwellen der Bedingungen; übrige
    /// Platzhalter werden zu X.
    static string fillGoals(string text, string type, List<PackedXmlNode> goals)
    {
        // A single goal serves every type. Otherwise the goal is chosen by node name from the
        // type; a type that fits none of the three rules matches nothing.
        PackedXmlNode? goal = goals.Count == 1 ? goals[0]
            : goals.FirstOrDefault(
                g => g.Name == (type.Contains("Assist", StringComparison.OrdinalIgnoreCase) ? "results"
                    : type.StartsWith("kills", StringComparison.OrdinalIgnoreCase) ? "vehicleKills"
                    : type.StartsWith("damage", StringComparison.OrdinalIgnoreCase) ? "vehicleDamage" : null));

        if (goal != null)
        {
            text = text.Replace("%(goal)s", number(goal.Child("greaterOrEqual")?.Value));
            if (goal.Child("classesDiversity")?.Value is { } unique)
                text = text.Replace("%(uniqueGoal)s", number(unique));
        }
        // Any placeholder still left, including %(goal)s when no goal was found, becomes X.
        return PlaceholderPattern().Replace(text, "X");
    }

    /// <summary>
    /// Only long and float values are formatted; any other type or null gives X. For example, 1500
    /// becomes "1,500" under an English culture.
    /// </summary>
    static string number(object? value) => value switch { long number => number.ToString("N0", System.Globalization.CultureInfo.CurrentCulture), float number => number.ToString("N0", System.Globalization.CultureInfo.CurrentCulture), _ => "X" };
    /// <summary>
    /// "&lt;br/&gt;" becomes a space before other tags are stripped, so the words on either side
    /// stay apart.
    /// </summary>
    static string clean(string text) => TagPattern().Replace(text.Replace("<br/>", " "), "").Trim();
    static byte[] read(ZipArchiveEntry entry)
    {
        using Stream stream = entry.Open();
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// Group 1 is "regular" or "pm" followed by digits, and group 2 is the number. Both must be
    /// followed by an underscore.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(regular|pm\d+)_(\d+)_")]
    private static partial System.Text.RegularExpressions.Regex KeyPattern();

    [System.Text.RegularExpressions.GeneratedRegex(@"%\([a-zA-Z]+\)[sd]")]
    private static partial System.Text.RegularExpressions.Regex PlaceholderPattern();

    [System.Text.RegularExpressions.GeneratedRegex(@"<[^>]+>")]
    private static partial System.Text.RegularExpressions.Regex TagPattern();
}
