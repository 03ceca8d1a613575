/*
 * Supplies the replay list's sort and filter option records and a row model that turns one
 * ReplayListItem into display strings, brushes and images. The constructor fixes outcome, status,
 * tier, class, nation and vehicle text once. Date, counters and images are produced on each
 * property read, with images going through Images calls. Static helpers map outcomes to brushes
 * and forward vehicle labels to VehicleLabels.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using WoTFileReader.Localization;
using WoTFileReader.ReplayData;
using WoTFileReader.Statistics;
using WoTFileReader.Storage;

namespace WoTFileReader.App.ViewModels;

public sealed record SortOption(string Key, string Label);

public sealed record FilterOption(string Key, string Label)
{
    /// <summary>
    /// Returning Label lets a control that displays the option object directly show its label
    /// rather than the record's default text.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>Pre-computed row fields – no binding converters in the hot path.</summary>
public sealed class ReplayRow
{
    public ReplayRow(ReplayListItem item)
    {
        Item = item;
        // Extra tanks are shown as a count; for example, TankCount 3 gives "Name +2". A null
        // vehicle leaves only the suffix, or an empty string.
        Vehicle = item.Vehicle?.Name + (item.TankCount > 1 ? $" +{item.TankCount - 1}" : "");
        Mode = item.Mode ?? "";
        // Without a victory, defeat or draw, the status decides between an error and a missing
        // result.
        Outcome = item.Outcome switch
        {
            BattleOutcome.Victory => Tr.L("Sieg"),
            BattleOutcome.Defeat => Tr.L("Niederlage"),
            BattleOutcome.Draw => Tr.L("Unentschieden"),
            _ => item.Status == "error" ? Tr.L("Fehler") : Tr.L("Ohne Ergebnis"),
        };
        OutcomeBrush = Brushes(item.Outcome);
        // Any status other than "ok" or "incomplete", including null, is shown as an error.
        Status = item.Status switch
        {
            "ok" => Tr.L("vollständig"),
            "incomplete" => Tr.L("ohne Ergebnis"),
            _ => Tr.L("Fehler"),
        };
        // A missing vehicle gives tier 0 and an empty class key, which are still passed to the
        // label helpers.
        TierNumber = item.Vehicle?.Tier ?? 0;
        Tier = RomanTier(TierNumber);
        ClassKey = item.Vehicle?.VehicleClass ?? "";
        VehicleClass = ClassShort(ClassKey);
        Nation = NationOf(item.Vehicle?.Tag);
    }

    public ReplayListItem Item { get; }
    /// <summary>
    /// A value of 16 characters or more is cut to its first 16, a shorter one is kept as is, and
    /// null becomes empty.
    /// </summary>
    public string Date => Item.DateTime is { Length: >= 16 } dt ? dt[..16] : Item.DateTime ?? "";
    public string Map => Item.Map ?? "";
    public string Vehicle { get; }
    public string Player => Item.Player ?? "";
    public string Mode { get; }
    public string Outcome { get; }
    public IBrush OutcomeBrush { get; }
    public string Status { get; }
    /// <summary>Roman tier ("X") for display.</summary>
    public string Tier { get; }
    /// <summary>The numeric tier (8) – the tier filter compares this, not the roman numeral.</summary>
    public int TierNumber { get; }
    public string VehicleClass { get; }
    /// <summary>Unabbreviated vehicle class ("AT-SPG") – for filtering and grouping.</summary>
    public string ClassKey { get; }
    public string Nation { get; }
    /// <summary>
    /// Empty parts are skipped, so no doubled separators appear.
    /// </summary>
    public string Subtitle => string.Join(" | ", new[]
    {
        Date, Player, Mode,
    }.Where(s => s.Length > 0));
    public string Credits => format(Item.Credits);
    public string Xp => format(Item.Xp);
    public string Kills => format(Item.Kills);
    public string Damage => format(Item.Damage);
    public string Assist => format(Item.Assist);
    public string Spotted => format(Item.Spotted);
    public bool HasResult => Item.ArenaUniqueId.HasValue;
    public Bitmap? MapImage => Images.MapSmall(Item.MapName, 240);
    public Bitmap? VehicleImage => Images.VehicleLarge(Item.Vehicle?.Tag, 190);

    /// <summary>The list is virtualized, so a container is built per visible row; this loads the
    /// row's images ahead of binding.</summary>
    public void LoadImages()
    {
        // Discarding the getter results forces each image property to be evaluated now.
        _ = MapImage; _ = VehicleImage; _ = MasteryIcon;
    }
    /// <summary>Marksmanship (1..4) from the recorder's own replay data.</summary>
    public Bitmap? MasteryIcon => Item.RecorderMastery is { } mastery and > 0
        ? Images.Load(System.IO.Path.Combine(AppPaths.DataDirectory, "icons", "achievements",
            $"markOfMastery{mastery}.png"), 0)
        : null;
    public Bitmap? DamageIcon => Images.Efficiency("damage");
    public Bitmap? AssistIcon => Images.Efficiency("help");
    public Bitmap? KillsIcon => Images.Efficiency("destruction");
    public Bitmap? SpottedIcon => Images.Efficiency("detection");

    /// <summary>
    /// This variant is for text drawn over images, so an outcome other than victory or defeat uses
    /// light gray instead of the muted colour.
    /// </summary>
    public static IBrush BrushesOnImage(BattleOutcome outcome) => outcome switch
    {
        BattleOutcome.Victory => AppColors.WinOnImage,
        BattleOutcome.Defeat => AppColors.LossOnImage,
        _ => Avalonia.Media.Brushes.LightGray,
    };

    public static IBrush Brushes(BattleOutcome outcome) => outcome switch
    {
        BattleOutcome.Victory => AppColors.Win,
        BattleOutcome.Defeat => AppColors.Loss,
        _ => AppColors.Muted,
    };

    public static string ClassShort(string vehicleClass) => VehicleLabels.ClassShort(vehicleClass);
    public static string RomanTier(int tier) => VehicleLabels.RomanTier(tier);
    public static string ClassName(string vehicleClass) => VehicleLabels.ClassName(vehicleClass);
    public static int ClassOrder(string vehicleClass) => VehicleLabels.ClassOrder(vehicleClass);
    public static string NationOf(string? tag) => VehicleLabels.NationOf(tag);
    public static string NationName(string nation) => VehicleLabels.NationName(nation);

    /// <summary>
    /// Null shows an en dash, and N0 groups thousands in the current culture, for example 12345
    /// becomes "12,345" under en-US.
    /// </summary>
    private static string format(int? value) =>
        value?.ToString("N0", CultureInfo.CurrentCulture) ?? "–";
}
