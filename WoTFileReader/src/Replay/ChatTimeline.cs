using System.CodeDom.Compiler;
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace WoTFileReader.Replay;

/// <summary>
/// The battle chat and map pings of a replay over time. Typed lines are the
/// chat as recorded; command lines are built from the <c>chat_shortcuts</c>
/// texts by the command's message key. Lines show for 10s and fade over 3s.
/// Typed lines and command lines can be shown or hidden separately.
/// </summary>
public sealed partial class ChatTimeline {
    /// <summary>
    /// Seconds. A line is opaque for LineLife, then fades out over LineFade, so it is gone 13s
    /// after it was sent.
    /// </summary>
    public const float LineLife = 10, LineFade = 3, MarkLife = 6, MuteSeconds = 15;
    public const int MaxLines = 6;
    // Allied chat colours, as the client draws them for players.
    public const string AllyColor = "#80D63A", OwnColor = "#FFC364";

    public IReadOnlyList<ChatLine> Lines { get; }
    public IReadOnlyList<PingMark> Marks { get; }
    public bool HasTyped { get; }
    public bool HasCommandLines { get; }

    private static readonly HashSet<string> Private = ["TURNBACK", "HELPME", "THANKS", "POSITIVE", "COMMENDATION"];

    // Client message keys (messenger_constants.py).
    private static readonly Dictionary<string, string> MessageKeys = new() {
        ["SOS"] = "help_me", ["POSITIVE"] = "positive", ["NEGATIVE"] = "negative",
        ["AFFIRMATIVE"] = "affirmative", ["ATTENTIONTOCELL"] = "attention_to_cell",
        ["ATTENTION_TO_POSITION"] = "attention_to_position",
        ["ATTACK_BASE"] = "attention_to_base_atk", ["DEFEND_BASE"] = "attention_to_base_def",
        ["SPG_AIM_AREA"] = "spg_aim_area", ["ATTACKING_ENEMY_WITH_SPG"] = "attack_enemy_with_SPG",
        ["TURNBACK"] = "turn_back", ["HELPME"] = "help_me_ex", ["ATTACK_ENEMY"] = "attack_enemy",
        ["RELOADINGGUN"] = "reloading_gun", ["THANKS"] = "thanks",
        ["RELOADING_CASSETE"] = "reloading_cassette", ["RELOADING_READY"] = "reloading_ready",
        ["RELOADING_READY_CASSETE"] = "reloading_ready_cassette",
        ["RELOADING_UNAVAILABLE"] = "reloading_unavailable", ["OVERHEATEDGUN"] = "overheated_gun",
        ["GOING_THERE"] = "going_there", ["ATTACKING_ENEMY"] = "attacking_enemy",
        ["SUPPORTING_ALLY"] = "supporting_ally", ["DEFENDING_BASE"] = "defending_base",
        ["ATTACKING_BASE"] = "attacking_base",
    };

    // Pinging commands: the wire name's own ping symbol.
    private static readonly Dictionary<string, PingSymbol> Symbols = new() {
        ["SOS"] = PingSymbol.Help, ["HELPME"] = PingSymbol.Help,
        ["ATTENTION_TO_POSITION"] = PingSymbol.Attention, ["ATTENTIONTOCELL"] = PingSymbol.Attention,
        ["ATTACK_BASE"] = PingSymbol.Attack, ["ATTACKING_BASE"] = PingSymbol.Attack,
        ["DEFEND_BASE"] = PingSymbol.Defend, ["DEFENDING_BASE"] = PingSymbol.Defend,
        ["SPG_AIM_AREA"] = PingSymbol.Artillery, ["ATTACKING_ENEMY_WITH_SPG"] = PingSymbol.Artillery,
        ["TURNBACK"] = PingSymbol.TurnBack, ["ATTACK_ENEMY"] = PingSymbol.Attack,
        ["ATTACKING_ENEMY"] = PingSymbol.Attack, ["RELOADINGGUN"] = PingSymbol.Reload,
        ["RELOADING_CASSETE"] = PingSymbol.Reload, ["RELOADING_UNAVAILABLE"] = PingSymbol.Reload,
        ["OVERHEATEDGUN"] = PingSymbol.Reload, ["THANKS"] = PingSymbol.Thanks,
        ["SUPPORTING_ALLY"] = PingSymbol.Support, ["GOING_THERE"] = PingSymbol.Going,
        ["PREBATTLE_WAYPOINT"] = PingSymbol.Waypoint,
    };

    public ChatTimeline(BattleChatLog log, ReplayMovement movement, MapView? map, ChatTexts? texts, Func<int, string?> label, float? battleStart) {
        var recorder = movement.Vehicles.FirstOrDefault(v => v.IsRecorder);
        var team = recorder?.Team;
        // Entity ids must be unique: ToDictionary throws on a duplicate.
        var byEntity = movement.Vehicles.ToDictionary(v => (long)v.EntityId);

        // What was said, in the words it was said in.
        var lines = log.Messages.Select(m => new ChatLine(m.Time, m.Name, m.Text,
            m.NameColor ?? AllyColor, m.TextColor ?? AllyColor, false, m.Sender,
            recorder is not null && m.Sender == recorder.EntityId)).ToList();

        // What was pinged, and what was announced through the commands. The
        // command names are the client's own wire names.
        var marks = new List<PingMark>();
        var lastPing = new Dictionary<long, float>();
        foreach (var command in log.Commands) {
            var name = command.Name;
            var from = byEntity.GetValueOrDefault(command.Sender);
            // Only a positive argument in int range is looked up as a target vehicle; zero or
            // below means none.
            var target = command.Int32Arg is > 0 and <= int.MaxValue ? byEntity.GetValueOrDefault(command.Int32Arg) : null;
            // Enemy commands are dropped; an unknown sender or an unknown recorder team keeps the
            // command.
            if (from is not null && team is not null && from.Team != team) continue;
            // Private commands count only when sent by or aimed at the recorder.
            var own = recorder is not null && command.Sender == recorder.EntityId;
            if (name is not null && Private.Contains(name) && !own && (recorder is null || command.Int32Arg != recorder.EntityId)) continue;
            var until = command.Time + MarkLife;
            switch (name) {
                case "CLEAR_CHAT_COMMANDS": continue;
                case "REPLY" or "CANCEL_REPLY" or "CONFIRM": continue;
                case "PREBATTLE_WAYPOINT":
                    if (command.Position is { } point) {
                        // A waypoint lasts until the battle starts, or 30s when the start is
                        // unknown.
                        marks.Add(new PingMark(command.Time, battleStart ?? command.Time + 30, PingSymbol.Waypoint,
                                               point, null, waypointName(texts, command.StrArg1), command.Sender, own));
                        continue;
                    }
                    // Without a position a waypoint goes on to the symbol lookup and can still
                    // mark a target; having no message key, it gets no text.
                    break;
                case null:
                    // A free-form area mark: the position, no symbol, no grid.
                    // A command name in its text means it is no such mark.
                    if (command.Position is not { } area) continue;
                    if (ChatCommandLayout.IsCommandName(command.StrArg1)) continue;
                    marks.Add(new PingMark(command.Time, until, PingSymbol.None, area,
                                           null, null, command.Sender, own));
                    continue;
            }
            if (Symbols.TryGetValue(name, out var symbol)) {
                var (point, entityId) = placeOf(command, symbol, target, from, map);
                // A command with no place gets no mark but can still get a text line.
                if (point is not null || entityId is not null)
                    marks.Add(new PingMark(command.Time, until, symbol, point, entityId, null, command.Sender, own));
            }
            // A sender's repeated position pings within the mute window are dropped.
            if (name == "ATTENTION_TO_POSITION") {
                // This runs after the mark is added, so a muted ping still shows on the map and
                // loses only its line. The window runs from the last kept ping: of pings at 0s,
                // 10s and 16s, the first and last are kept.
                if (lastPing.TryGetValue(command.Sender, out var prev) && command.Time - prev < MuteSeconds) continue;
                lastPing[command.Sender] = command.Time;
            }
            if (texts is null || from is null) continue;
            var text = commandText(texts, name, command, map, target);
            if (text is not null) {
                var color = own ? OwnColor : AllyColor;
                lines.Add(new ChatLine(command.Time, label(from.EntityId) ?? from.Name, text, color, color, true, from.EntityId, own));
            }
        }
        // LinesAt and MarksAt stop early on this order. The sort is stable, so at equal times
        // typed lines stay ahead of command lines.
        Lines = lines.OrderBy(l => l.Time).ToList();
        Marks = marks.OrderBy(m => m.Time).ToList();
        // Typed conversation is expected, so its absence means the typed log
        // is missing or failed; commands being absent is normal.
        HasTyped = Lines.Any(l => !l.FromCommand);
        HasCommandLines = Lines.Any(l => l.FromCommand);
    }

    /// <summary>
    /// The lines in view at a moment, at most six, oldest first, each with its alpha.
    /// </summary>
    public IReadOnlyList<(ChatLine Line, float Alpha)> LinesAt(float time, bool typed = true, bool commands = true) {
        var shown = new List<(ChatLine, float)>();
        // Walks back from the newest, so the lines kept are the latest in view.
        for (int i = Lines.Count - 1; i >= 0 && shown.Count < MaxLines; i--) {
            var line = Lines[i];
            // A hidden line still ends the walk once past its life, since all earlier lines are
            // older.
            if (line.FromCommand ? !commands : !typed) {
                if (time - line.Time > LineLife + LineFade) break;
                continue; // hidden ones take no slot either
            }
            var age = time - line.Time;
            if (age < 0) continue;
            if (age > LineLife + LineFade) break;
            // Alpha is 1 up to 10s, then falls linearly: at age 11.5s it is 1 - 1.5/3 = 0.5.
            shown.Add((line, age <= LineLife ? 1 : 1 - (age - LineLife) / LineFade));
        }
        shown.Reverse();
        return shown;
    }

    public IEnumerable<(PingMark Mark, float Alpha)> MarksAt(float time) {
        foreach (var mark in Marks) {
            // The first mark not yet started ends the scan. Until is not ordered, since waypoints
            // last to the battle start, so expired marks are only skipped.
            if (mark.Time > time) break;
            // A mark fades out over its last second: 0.4s left gives alpha 0.4.
            if (time < mark.Until) yield return (mark, Math.Clamp(mark.Until - time, 0, 1));
        }
    }

    /// <summary>
    /// Where a base ping marks: the base the sender aimed at, by its number,
    /// among the team's base and control points. A single candidate is taken
    /// as it is; without a match the ping stays off the map.
    /// </summary>
    private static Vector3? baseAt(MapView map, long arg) {
        // The team sits above the low four bits and the base number in them: 0x23 gives team 2,
        // number 3, matching point Id 4. Team 0 on either side matches any team.
        var team = (int)(arg >> 4);
        var number = (int)(arg & 0xF);
        var candidates = map.Points.Where(p => p.Kind is MapPointKind.Base or MapPointKind.ControlPoint
                                               && (p.Team == team || team == 0 || p.Team == 0)).ToList();
        var owner = candidates.Count == 1 ? candidates[0] : candidates.FirstOrDefault(p => p.Id == number + 1);
        return owner is null ? null : new Vector3(owner.Position.X, 0, owner.Position.Y);
    }

    /// <summary>
    /// Where an announcement is aimed at: its own position, its target vehicle,
    /// a base by its number, or, for help and reload pings, the sender; the
    /// first that applies wins.
    /// </summary>
    private static (Vector3? Position, int? Entity) placeOf(ChatCommand command, PingSymbol symbol, ReplayVehicle? target,
                                                            ReplayVehicle? sender, MapView? map) {
        if (command.Position is { } at) return (at, null);
        if (target is not null) return (null, target.EntityId);
        if (command.Name is "ATTACK_BASE" or "DEFEND_BASE" or "ATTACKING_BASE" or "DEFENDING_BASE"
            && map is not null && baseAt(map, command.Int32Arg) is { } basePosition) return (basePosition, null);
        // With no place, help and reload pings mark the sender's vehicle; other pings get no mark.
        return (null, sender is not null && symbol is PingSymbol.Help or PingSymbol.Reload ? sender.EntityId : null);
    }

    private static string? waypointName(ChatTexts? texts, string key) {
        // Only an "#ingame_gui" key with a colon is looked up, by the part after the first colon;
        // anything else, or no texts, gives no name.
        var separator = key.IndexOf(':');
        return key.StartsWith("#ingame_gui", StringComparison.Ordinal) && separator >= 0
            ? texts?.Get(key[(separator + 1)..]) : null;
    }

    [GeneratedRegex("%\\((\\w+)\\)([sd])")]
    private static partial Regex Placeholder();

    /// <summary>
    /// The command's localised text: the grid variant when a cell is known,
    /// then the variant, then the bare key. A text with holes not filled from
    /// the command is left off rather than shown incomplete.
    /// </summary>
    private static string? commandText(ChatTexts texts, string name, ChatCommand command, MapView? map, ReplayVehicle? target) {
        if (!MessageKeys.TryGetValue(name, out var key)) return null;
        var point = command.Position;
        // The cell comes only from the command's own position, never from its target.
        var grid = map is not null && point is { } at ? MapGrid.CellName(map, at.X, at.Z) : null;
        // Artillery texts vary with the reload state; base texts get a
        // numbered variant when the sender named a base.
        var suffix = key;
        // A positive FloatArg adds "_reloading", a negative one "_empty", zero nothing:
        // spg_aim_area with 12.5 looks up spg_aim_area_reloading.
        if (name is "SPG_AIM_AREA" or "ATTACKING_ENEMY_WITH_SPG")
            suffix += command.FloatArg > 0 ? "_reloading" : command.FloatArg < 0 ? "_empty" : "";
        if (name is "ATTACK_BASE" or "DEFEND_BASE" or "ATTACKING_BASE" or "DEFENDING_BASE" && command.StrArg1.Length > 0) suffix += "_numbered";
        var text = (grid is null ? null : texts.Get("chat_shortcuts/" + suffix + "_gridInfo"))
                   ?? texts.Get("chat_shortcuts/" + suffix) ?? texts.Get("chat_shortcuts/" + key);
        if (text is null) return null;
        var unfilled = false;
        // Every hole is replaced; an unknown name or a missing value marks the text unfilled.
        var formatted = Placeholder().Replace(text, m => {
            string? value = m.Groups[1].Value switch {
                "target" => target?.Name,
                "gridId" or "cellName" => grid,
                // The reload time in whole seconds; its sign only picks the variant.
                "floatArg1" or "reloadTime" => ((int)Math.Abs(command.FloatArg)).ToString(CultureInfo.InvariantCulture),
                "int32Arg1" => command.Int32Arg.ToString(CultureInfo.InvariantCulture),
                "strArg1" => command.StrArg1,
                _ => null,
            };
            unfilled |= value is null;
            return value ?? "";
        });
        return unfilled ? null : formatted;
    }
}
