/*
 * Turns replay data for one battle into display-ready objects for Avalonia views. These include
 * names with clan tags, short vehicle names with a "+N" count for players who drove more than one
 * tank, icons, localized text, brushes and opacities. PlayerRow wraps one player and builds its
 * AchievementView items. PlayerDetailsView is built from a PlayerRow and reuses that row's name,
 * start vehicle and achievement list. InteractionRow merges the recorder's interactions with one
 * enemy into icon opacities and a tooltip. StatLine carries a label, a value and its styling, and
 * takes its value colors from PlayerRow's Gold and Text brushes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using WoTFileReader.Localization;
using WoTFileReader.ReplayData;
using WoTFileReader.Storage;

namespace WoTFileReader.App.ViewModels;

/// <summary>One earned achievement, with its icon and tooltip.</summary>
public sealed partial class AchievementView
{
    public AchievementView(AchievementInfo info)
    {
        Title = info.Title;
        Icon = Images.Load(info.IconPath);
        var description = CleanDescription(info.Description);
        // When the cleaned description is null or empty, the tooltip is just the title, with no
        // trailing newline.
        Tooltip = string.IsNullOrEmpty(description) ? info.Title : info.Title + "\n" + description;
    }

    public string Title { get; }

    public Bitmap? Icon { get; }

    public bool HasIcon => Icon is not null;

    public string Tooltip { get; }

    /// <summary>
    /// Strips the markup from a description, which in the game's strings is HTML with <c>&lt;br/&gt;</c>
    /// line breaks and a color tag: a TextBlock would show every character of it as written.
    /// </summary>
    private static string? CleanDescription(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Breaks are turned into newlines before tags are stripped, because the tag pattern would
        // otherwise delete them with no line break left. For example, "Hit<br/><font
        // color=x>5</font>" becomes "Hit\n5".
        text = text.Replace("<br/>", "\n").Replace("<br>", "\n");
        text = TagPattern().Replace(text, "");
        return text.Trim();
    }

    /// <summary>
    /// Matches any run from '&lt;' to the next '&gt;'. Break forms not replaced above, such as
    /// "&lt;br /&gt;", are removed without leaving a newline.
    /// </summary>
    [GeneratedRegex("<[^>]+>")]
    private static partial Regex TagPattern();
}

/// <summary>One player row: tank, damage, assist, blocked damage, kills, spotting and XP.</summary>
public sealed class PlayerRow
{
    internal static readonly IBrush Gold = AppColors.Accent;
    internal static readonly IBrush Text = AppColors.Text;

    public PlayerRow(BattlePlayerRow player)
    {
        Player = player;
        // The clan is appended in brackets only when it is non-empty, giving for example "Name
        // [CLAN]". Otherwise a null name becomes "".
        Name = player.Clan is { Length: > 0 } ? player.Name + " [" + player.Clan + "]" : (player.Name ?? "");
        // The fake name is added in parentheses only when it differs from the shown name, so an
        // unchanged name does not appear twice.
        if (!string.IsNullOrEmpty(player.FakeName) && player.FakeName != player.Name)
            Name += " (" + player.FakeName + ")";

        StartVehicle = player.Vehicle?.ShortName ?? "";
        // The starting tank is already named, so one is subtracted from the count. For example,
        // with three tanks in the list the result is "T +2".
        Vehicle = StartVehicle + (player.HasSeveralTanks ? $" +{player.Tanks.Count - 1}" : "");
        VehicleImage = Images.VehicleSmall(player.Vehicle?.Tag);
        Achievements = player.Achievements.Select(a => new AchievementView(a)).ToList();

        // Both links are built once here from the player's name, account id and starting tank.
        TomatoPlayerUrl = Links.TomatoLinks.Player(player.Name, player.AccountDbid);
        TomatoTankUrl = Links.TomatoLinks.Tank(player.TankId, player.Vehicle?.Name, player.AccountDbid);
    }

    /// <summary>Stats page of this player.</summary>
    public string TomatoPlayerUrl { get; }

    /// <summary>Same page on the tank the player started the battle in.</summary>
    public string TomatoTankUrl { get; }

    public BattlePlayerRow Player { get; }

    public string Name { get; }
    public string Vehicle { get; }
    public string StartVehicle { get; }
    public Bitmap? VehicleImage { get; }
    public IReadOnlyList<AchievementView> Achievements { get; }
    public string Damage => Format.Number(Player.Damage);
    /// <summary>
    /// Total assist is the sum of the three kinds. For example, radio 300, track 200 and stun 50
    /// give 550.
    /// </summary>
    public string Assist => Format.Number(Player.AssistRadio + Player.AssistTrack + Player.AssistStun);
    public string AssistDetails => Tr.L("Aufklärung {0:N0} · Ketten {1:N0} · Stun {2:N0}",
        Player.AssistRadio, Player.AssistTrack, Player.AssistStun);
    public string Blocked => Format.Number(Player.Blocked);
    public string Kills => Format.Number(Player.Kills);
    public string Spotted => Format.Number(Player.Spotted);
    public string Xp => Format.Number(Player.Xp);

    /// <summary>
    /// The recorder's own row is bold and uses the gold accent brush. Every other row is normal
    /// weight in the plain text color.
    /// </summary>
    public FontWeight Weight => Player.IsRecorder ? FontWeight.Bold : FontWeight.Normal;
    public IBrush NameBrush => Player.IsRecorder ? Gold : Text;

    /// <summary>Players destroyed during the battle are shown faded.</summary>
    public double Opacity => Player.Survived ? 1 : AppColors.Palette.DestroyedOpacity;

    public string Details
    {
        get
        {
            // For players who used several tanks, Format.Lives with the death count replaces the
            // single survived/destroyed word.
            string status = Player.HasSeveralTanks
                ? Format.Lives(Player.Survived, Player.Extras.DeathCount)
                : Player.Survived ? Tr.L("überlebt") : Tr.L("zerstört");
            return status + " · " + AssistDetails;
        }
    }
}

/// <summary>The expanded detail panel for one player row.</summary>
public sealed class PlayerDetailsView
{
    public PlayerDetailsView(PlayerRow row)
    {
        var player = row.Player;
        var extras = player.Extras;

        Name = row.Name;
        // The full vehicle name is preferred here, and the row's short start name is the fallback.
        Vehicle = (player.Vehicle?.Name ?? row.StartVehicle) + (player.HasSeveralTanks ? $" +{player.Tanks.Count - 1}" : "");
        VehicleImage = Images.VehicleLarge(player.Vehicle?.Tag, 0);
        // A destroyed single-tank player shows their lifetime, formatted as a duration, only when
        // it is above zero. Otherwise only the plain word is shown.
        Status = player.HasSeveralTanks ? Format.Lives(player.Survived, extras.DeathCount)
            : player.Survived ? Tr.L("Überlebt") : extras.LifeTime > 0 ? Tr.L("Zerstört nach {0}", Format.Duration(extras.LifeTime)) : Tr.L("Zerstört");
        // Any destroyed player, including one with several tanks, gets the loss color.
        StatusBrush = player.Survived ? PlayerRow.Text : AppColors.Loss;
        Achievements = row.Achievements;
        HasAchievements = Achievements.Count > 0;

        int assist = player.AssistRadio + player.AssistTrack + player.AssistStun;
        // The list order is the display order. Indented lines are sub-details of the total line
        // just above them.
        var lines = new List<StatLine>
        {
            new(Tr.L("Schüsse"), Format.Number(extras.Shots)),
            new(Tr.L("Treffer / Durchschläge"), $"{extras.DirectHits} / {extras.Piercings}", indent: true),
            new(Tr.L("Schaden"), Format.Number(player.Damage), total: true),
            new(Tr.L("Assist-Schaden"), Format.Number(assist), total: true),
            new(Tr.L("Aufklärung / Ketten / Stun"),
                $"{Format.Number(player.AssistRadio)} / {Format.Number(player.AssistTrack)} / {Format.Number(player.AssistStun)}", indent: true),
            new(Tr.L("Erhaltener Schaden"), Format.Number(extras.DamageReceived)),
            new(Tr.L("Durch Panzerung geblockt"), Format.Number(player.Blocked)),
            new(Tr.L("Aufgeklärte Gegner"), Format.Number(player.Spotted)),
            new(Tr.L("Abschüsse"), Format.Number(player.Kills)),
            new(Tr.L("Eroberungs- / Verteidigungspunkte"), $"{extras.CapturePoints} / {extras.DefensePoints}"),
            new(Tr.L("Zurückgelegte Strecke"), $"{extras.Mileage / 1000.0:0.00} km"),
            new(Tr.L("Erfahrung"), Format.Number(player.Xp), total: true),
        };
        // Players with several tanks get a total line showing their lifetime, followed by one
        // indented line per tank with that tank's damage, kills and time.
        if (player.HasSeveralTanks)
        {
            lines.Add(new StatLine(Tr.L("Eingesetzte Panzer"), Format.Duration(extras.LifeTime), total: true));
            lines.AddRange(player.Tanks.Select(t =>
                new StatLine(t.ShortName, Tr.L("{0} Schaden · {1} · {2}",
                    Format.Number(t.Damage), Format.Kills(t.Kills), Format.Clock(t.LifeTime)), indent: true)));
        }
        Lines = lines;
    }

    public string Name { get; }
    public string Vehicle { get; }
    public Bitmap? VehicleImage { get; }
    public string Status { get; }
    public IBrush StatusBrush { get; }
    public IReadOnlyList<AchievementView> Achievements { get; }
    public bool HasAchievements { get; }
    public IReadOnlyList<StatLine> Lines { get; }
}

/// <summary>One enemy row in the received-damage panel, with the recorder's reaction to it.</summary>
public sealed class InteractionRow
{
    /// <summary>What the game renders for an inactive action: a faint ghost of the icon.</summary>
    private const double Inactive = 0.15;

    public InteractionRow(BattlePlayerRow enemy, IReadOnlyList<EnemyInteraction> interactions)
    {
        Name = enemy.Clan is { Length: > 0 } ? enemy.Name + " [" + enemy.Clan + "]" : (enemy.Name ?? "");
        // Destroyed enemies here are faded 0.1 less than destroyed players in the main table.
        Opacity = enemy.Survived ? 1 : AppColors.Palette.DestroyedOpacity + 0.1;

        // One row per enemy, with every tank of theirs they fought with in the tooltip.
        var attempts = enemy.HasSeveralTanks
            ? interactions.Where(e => e.HasActivity).GroupBy(e => e.EnemyTankIndex)
                .Select(g => (Tank: enemy.Tanks.FirstOrDefault(t => t.Index == g.Key), Totals: EnemyInteraction.Merge(g.ToList())))
                .Where(m => m.Tank is not null).OrderByDescending(m => m.Totals.DamageDealt + m.Totals.DamageReceived).ThenByDescending(m => m.Totals.Assist).ToList()
            : new List<(PlayerTank? Tank, EnemyInteraction Totals)>();
        // The shown tank is the first in that order. With an empty list, the enemy's own vehicle
        // is used instead.
        var showedTank = attempts.Count > 0 ? attempts[0].Tank : null;
        // "+N" counts the other tanks that had activity, not all tanks the enemy drove.
        Vehicle = (showedTank?.ShortName ?? enemy.Vehicle?.ShortName ?? "") + (attempts.Count > 1 ? $" +{attempts.Count - 1}" : "");
        VehicleImage = Images.VehicleSmall(showedTank?.Vehicle?.Tag ?? enemy.Vehicle?.Tag);

        // The icon states and the tooltip totals merge every interaction across all tanks. With no
        // interactions, a default EnemyInteraction is used.
        var i = interactions.Count > 0 ? EnemyInteraction.Merge(interactions) : new EnemyInteraction();
        // Each icon is fully opaque when its action happened, and otherwise drawn at the Inactive
        // ghost opacity.
        SpottedOpacity = i.Spotted ? 1 : Inactive;
        AssistOpacity = i.Assist > 0 ? 1 : Inactive;
        ModuleOpacity = i.Crits ? 1 : Inactive;
        FireOpacity = i.Fire > 0 ? 1 : Inactive;
        DamageOpacity = i.DamageDealt > 0 ? 1 : Inactive;
        KillOpacity = i.Kills > 0 ? 1 : Inactive;
        // The damage number is left empty rather than showing 0 when no damage was dealt.
        DamageText = i.DamageDealt > 0 ? Format.Number(i.DamageDealt) : "";

        Tooltip = Tr.L("Schaden {0:N0} ({1} Durchschläge / {2} Treffer) · Assist {3:N0}", i.DamageDealt, i.Piercings, i.DirectHits, i.Assist) +
            Tr.L(" · Erhalten {0:N0}{1}", i.DamageReceived, i.Kills > 0 ? Tr.L(" · zerstört") : "");
        // A per-tank breakdown is appended only when more than one tank had activity. The Tank!
        // access holds because tankless groups were filtered out above.
        if (attempts.Count > 1)
            Tooltip += string.Concat(attempts.Select(m =>
                Tr.L("\n{0}: Schaden {1:N0} · Assist {2:N0}", m.Tank!.ShortName, m.Totals.DamageDealt, m.Totals.Assist) +
                Tr.L(" · Erhalten {0:N0}{1}", m.Totals.DamageReceived, m.Totals.Kills > 0 ? Tr.L(" · zerstört") : "")));
    }

    public string Name { get; }
    public string Vehicle { get; }
    public Bitmap? VehicleImage { get; }
    public double Opacity { get; }
    public double SpottedOpacity { get; }
    public double AssistOpacity { get; }
    public double ModuleOpacity { get; }
    public double FireOpacity { get; }
    public double DamageOpacity { get; }
    public double KillOpacity { get; }
    public string DamageText { get; }
    public string Tooltip { get; }

    /// <summary>
    /// Each icon getter calls Images.Efficiency on every read instead of storing the result.
    /// </summary>
    public Bitmap? SpottedIcon => Images.Efficiency("detection");
    public Bitmap? AssistIcon => Images.Efficiency("help");
    public Bitmap? ModuleIcon => Images.Efficiency("module");
    public Bitmap? FireIcon => Images.Efficiency("fire");
    public Bitmap? DamageIcon => Images.Efficiency("damage");
    public Bitmap? KillIcon => Images.Efficiency("destruction");
}

/// <summary>A label/value row shown in a detail panel.</summary>
public sealed class StatLine
{
    public StatLine(string label, string value, bool indent = false, bool total = false, bool negative = false)
    {
        Label = label;
        Value = value;
        // An indented line gets a 16-unit left margin, and other lines get no margin.
        Margin = indent ? new Avalonia.Thickness(16, 0, 0, 0) : default;
        Weight = total ? FontWeight.SemiBold : FontWeight.Normal;
        // The negative flag wins over total for the brush: a line flagged both ways is drawn
        // semi-bold in the loss color.
        ValueBrush = negative ? AppColors.Loss : total ? PlayerRow.Gold : PlayerRow.Text;
    }

    public string Label { get; }
    public string Value { get; }
    public Avalonia.Thickness Margin { get; }
    public FontWeight Weight { get; }
    public IBrush ValueBrush { get; }
}

/// <summary>One titled block of rows in a detail panel.</summary>
public sealed record StatSection(string Title, IReadOnlyList<StatLine> Lines);

/// <summary>One of several main tanks, with its own numbers and icon.</summary>
public sealed record TankChoice(string Label, RecorderStats Stats, PlayerTank Tank);
