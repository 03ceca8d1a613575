/*
 * Builds the display text for one mission from a single replay: a title, a subtitle, a condition
 * text and a list of status lines. The subtitle joins campaign, operation and a translated vehicle
 * category. The condition text is extended with the battle goal. The status lines come from the
 * recorder's mission progress records, matched by mission key and split into main and bonus, plus
 * an operation-points line found by a token built from campaign and operation. Everything is
 * computed once in the constructor and exposed read-only.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using WoTFileReader.Localization;
using WoTFileReader.ReplayData;
using WoTFileReader.Storage;

namespace WoTFileReader.App.ViewModels;

/// <summary>
/// One mission and what the replay's recorder fulfilled of it, read from the replay itself – the
/// player's own progress records and the operation's points.
/// </summary>
public sealed class MissionView
{
    private static readonly IBrush Fulfilled = AppColors.Win;

    public MissionView(MissionInfo mission, RecorderStats stats)
    {
        Title = mission.Name;
        // Campaign and operation are dropped when zero or below, and null entries are filtered
        // out, so a mission with neither shows only its category, or an empty subtitle when the
        // category is null too.
        Subtitle = string.Join(" · ", new[]
        {
            mission.Campaign > 0 ? Tr.L("Kampagne {0}", mission.Campaign) : null,
            mission.Operation > 0 ? Tr.L("Operation {0}", mission.Operation) : null,
            categoryName(mission.Category),
        }.Where(s => s is not null));
        var condition = mission.Description;
        // Only goals above one are appended; for example, goal 3 with unique vehicles adds "In 3
        // Gefechten mit verschiedenen Panzern."
        if (mission.BattlesGoal is { } goal and > 1)
        {
            condition += Tr.L("\nIn {0} Gefechten{1}.", goal,
                mission.UniqueVehicles ? Tr.L(" mit verschiedenen Panzern") : "");
        }
        Conditions = condition;

        // FirstOrDefault keeps only the first matching record, so further records for the same key
        // and kind are ignored.
        var main = stats.MissionProgress.FirstOrDefault(
            p => p.MissionKey == mission.Key && p.IsMain);
        var bonus = stats.MissionProgress.FirstOrDefault(
            p => p.MissionKey == mission.Key && !p.IsMain);
        // The main line is always present and reads "not fulfilled" without a record, while the
        // bonus line appears only when a bonus record exists.
        var lines = new List<StatusLine> { status(Tr.L("Hauptbedingung"), main, mission.BattlesGoal) };
        if (bonus is not null) { lines.Add(status(Tr.L("Nebenbedingung"), bonus, mission.BattlesGoal)); }
        // For campaign 1 and operation 2, the token looked up is "pm1:2:points".
        var points = stats.OperationPoints.FirstOrDefault(
            p => p.Token == $"pm{mission.Campaign}:{mission.Operation}:points");
        if (points is not null)
        {
            lines.Add(new StatusLine(Tr.L("Operationspunkte"),
                Tr.L("+{0:N0} (Stand {1:N0})", points.Diff, points.Total), Fulfilled));
        }
        Status = lines;
    }

    public string Title { get; }
    public string Subtitle { get; }
    public string Conditions { get; }
    public IReadOnlyList<StatusLine> Status { get; }

    /// <summary>
    /// A missing record gives plain text colour, and completion takes precedence over the counter.
    /// Otherwise the counter is shown only for goals above one; for example, BattlesAfter 2 with
    /// goal 3 yields " (Gefecht 2 von 3)".
    /// </summary>
    private static StatusLine status(string label, MissionProgress? progress, int? battlesGoal)
    {
        if (progress is null)
        {
            return new StatusLine(label, Tr.L("in diesem Gefecht nicht erfüllt"), PlayerRow.Text);
        }
        if (progress.CompletedNow)
        {
            return new StatusLine(label, Tr.L("erfüllt – Mission abgeschlossen ✓"), Fulfilled);
        }
        string counter = battlesGoal is { } goal and > 1
            ? Tr.L(" (Gefecht {0} von {1})", progress.BattlesAfter, goal) : "";
        return new StatusLine(label, Tr.L("erfüllt{0}", counter), Fulfilled);
    }

    /// <summary>
    /// Unknown categories pass through unchanged, and null stays null so the subtitle filter drops
    /// it.
    /// </summary>
    private static string? categoryName(string? category) => category switch
    {
        "lightTank" => Tr.L("Leichte Panzer"),
        "mediumTank" => Tr.L("Mittlere Panzer"),
        "heavyTank" => Tr.L("Schwere Panzer"),
        "AT-SPG" => Tr.L("Jagdpanzer"),
        "SPG" => Tr.L("Artillerie"),
        _ => category,
    };
}

public sealed record StatusLine(string Label, string Value, IBrush Brush);
