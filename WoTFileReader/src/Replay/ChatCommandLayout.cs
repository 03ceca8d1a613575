using System;
using System.Collections.Generic;
using System.Linq;

namespace WoTFileReader.Replay;

/// <summary>
/// Maps the chat command ids stored in battle results to command names, using the layout that fits the
/// battle's client version and the commands the replay holds.
/// </summary>
public static class ChatCommandLayout
{
    private static readonly ValueTuple<string, Form>[] Head =
    [
        ("SOS", Form.None),
        ("POSITIVE", Form.Other),
        ("NEGATIVE", Form.None),
        ("AFFIRMATIVE", Form.None),
        ("ATTENTIONTOCELL", Form.Other),
        ("ATTENTION_TO_POSITION", Form.Position),
        ("REPLY", Form.NameRef),
        ("CANCEL_REPLY", Form.NameRef),
        ("ATTACK_OBJECTIVE", Form.Other),
        ("ATTACKING_OBJECTIVE", Form.Other),
        ("DEFEND_OBJECTIVE", Form.Other),
        ("DEFENDING_OBJECTIVE", Form.Other),
        ("ATTACK_BASE", Form.Small),
        ("DEFEND_BASE", Form.Small),
        ("SPG_AIM_AREA", Form.Position),
        ("ATTACKING_ENEMY_WITH_SPG", Form.VehicleSpg),
        ("TURNBACK", Form.Vehicle),
        ("HELPME", Form.Vehicle),
        ("ATTACK_ENEMY", Form.Vehicle),
        ("RELOADINGGUN", Form.Reload),
        ("THANKS", Form.Vehicle),
        ("RELOADING_CASSETE", Form.Cassette),
        ("RELOADING_READY", Form.None),
        ("RELOADING_READY_CASSETE", Form.Small),
        ("RELOADING_UNAVAILABLE", Form.None),
    ];

    private static readonly ValueTuple<string, Form>[] Overheated =
    [
        ("OVERHEATEDGUN", Form.Other),
    ];

    private static readonly ValueTuple<string, Form>[] Mid =
    [
        ("EPIC_GLOBAL_SAVE_TANKS_ATK", Form.Other),
        ("GOING_THERE", Form.Position),
        ("EPIC_GLOBAL_SAVE_TANKS_DEF", Form.Other),
        ("EPIC_GLOBAL_TIME_ATK", Form.Other),
        ("EPIC_GLOBAL_TIME_DEF", Form.Other),
        ("EPIC_GLOBAL_HQ_ATK", Form.Other),
        ("EPIC_GLOBAL_HQ_DEF", Form.Other),
        ("EPIC_GLOBAL_WEST", Form.Other),
        ("EPIC_GLOBAL_CENTER", Form.Other),
        ("EPIC_GLOBAL_EAST", Form.Other),
    ];

    /// <summary>EVENT_CHAT_ indices 1..7, then the same indices with an _EX suffix.</summary>
    private static readonly ValueTuple<string, Form>[] Event = Enumerable.Range(1, 7)
        .Select(i => (Key: $"EVENT_CHAT_{i}", Form.Other))
        .Concat(Enumerable.Range(1, 7).Select(i => (Key: $"EVENT_CHAT_{i}_EX", Form.Other)))
        .ToArray();

    private static readonly ValueTuple<string, Form>[] Tail =
    [
        ("CLEAR_CHAT_COMMANDS", Form.NameRef),
        ("ATTACKING_ENEMY", Form.Vehicle),
        ("SUPPORTING_ALLY", Form.Vehicle),
        ("DEFENDING_BASE", Form.Small),
        ("ATTACKING_BASE", Form.Small),
        ("PREBATTLE_WAYPOINT", Form.Position),
        ("CONFIRM", Form.None),
        ("VEHICLE_SPOTPOINT", Form.Other),
        ("SHOOTING_POINT", Form.Other),
        ("NAVIGATION_POINT", Form.Other),
        ("FLAG_POINT", Form.Other),
        ("MOVE_TO_TARGET_POINT", Form.Other),
        ("MOVING_TO_TARGET_POINT", Form.Other),
        ("COMMENDATION", Form.Commendation),
    ];

    /// <summary>
    /// Longest is the length of a layout that has both the overheat and the event entries.
    /// </summary>
    private static readonly int Longest =
        Head.Length + Overheated.Length + Mid.Length + Event.Length + Tail.Length;

    /// <summary>The text is longer than two characters, holds only uppercase letters, underscores and digits, and at least one letter.</summary>
    public static bool IsCommandName(string text) =>
        text.Length > 2
        && text.All(ch => ch is >= 'A' and <= 'Z' or '_' or >= '0' and <= '9')
        && text.Any(ch => ch is >= 'A' and <= 'Z');

    /// <summary>
    /// Resolves the command ids to names for the battle's version. Versions before 1.10.0.4 resolve nothing.
    /// Otherwise every layout that fits the version and that no command rules out is kept, and an id gets a
    /// name only where all kept layouts agree on it.
    /// </summary>
    public static Resolved Resolve(string? version, IReadOnlyList<CommandShape> commands, Func<long, bool> isVehicle)
    {
        int[]? v = parse(version);
        // A null version skips this cutoff and goes on to the layout checks.
        if (v is not null && compare(v, 1, 10, 0, 4) < 0)
        {
            return new Resolved(new Dictionary<int, string>(), known: false);
        }

        List<Candidate> survivors = (from start in new[] { 23, 24 }
                from heat in new[] { false, true }
                from events in new[] { true, false }
                select new Candidate(start, heat, events))
            .Where(c => v is null
                || (c.Start == (compare(v, 1, 14) < 0 ? 23 : 24) && c.Heat == compare(v, 2, 1, 1) >= 0))
            .Where(c => !commands.Any(a => violates(c, a, isVehicle)))
            .ToList();

        Dictionary<int, string> names = new();
        if (survivors.Count == 0)
        {
            // Known is false here because no layout fitted, which is not the same as fitting with
            // no agreed names.
            return new Resolved(names, known: false);
        }

        foreach (int action in commands.Select(a => a.Action).Distinct())
        {
            // A layout that has no entry at the id yields null. So an id that no kept layout
            // covers gives only null and stays unnamed, the same as an id the layouts disagree on.
            List<string> line = survivors.Select(c => c.At(action)?.Key).Distinct().ToList();
            if (line is [{} key])
            {
                names[action] = key;
            }
        }

        return new Resolved(names, known: true);
    }

    /// <summary>Whether a recorded command cannot belong to the layout's entry at its id.</summary>
    private static bool violates(Candidate c, CommandShape a, Func<long, bool> isVehicle)
    {
        // Ids outside the longest possible span never rule a layout out. With every part included
        // the span is 25 + 1 + 10 + 14 + 14 = 64 entries, so for start 23 only ids 23 to 86 are
        // checked.
        if (a.Action < c.Start || a.Action >= c.Start + Longest)
        {
            return false;
        }
        // An id inside that span but past the end of this shorter layout has no entry, so it rules
        // the layout out.
        if (c.At(a.Action) is not ({ } text, { } form))
        {
            return true;
        }

        bool nameLike = IsCommandName(a.StrArg1);
        // A name-like first string argument fits only NameRef entries, and NameRef entries require
        // one. Commendation accepts either.
        if (form != Form.Commendation && nameLike != (form == Form.NameRef))
        {
            return true;
        }
        if (form == Form.Position && !a.HasPosition)
        {
            return true;
        }
        if (a.HasPosition && form is Form.None or Form.Vehicle or Form.VehicleSpg or Form.Reload or Form.Small or Form.Cassette)
        {
            return true;
        }

        bool vehicle = isVehicle(a.Int32Arg);
        if ((form == Form.Vehicle || form == Form.VehicleSpg) && !vehicle)
        {
            return true;
        }
        if (vehicle && form is Form.None or Form.Position or Form.Reload or Form.Cassette)
        {
            return true;
        }
        if (form == Form.Reload && a.FloatArg <= 0)
        {
            return true;
        }
        // A nonzero float argument rules out these forms, and Reload needs it positive.
        return a.FloatArg != 0 && form is Form.None or Form.NameRef or Form.Vehicle or Form.Small;
    }

    /// <summary>Splits a dotted version into numbers; null when absent or when a part is not a number.</summary>
    private static int[]? parse(string? version)
    {
        if (version is null)
        {
            return null;
        }
        string[] parts = version.Split('.');
        int[] numbers = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], out numbers[i]))
            {
                return null;
            }
        }
        return numbers;
    }

    private static int compare(int[] a, params int[] b)
    {
        for (int i = 0; i < b.Length; i++)
        {
            // Missing parts count as zero, so "1.10" compares below 1.10.0.4. It stops at index 3,
            // where 0 is less than 4.
            int av = i < a.Length ? a[i] : 0;
            if (av != b[i])
            {
                return av.CompareTo(b[i]);
            }
        }
        return 0;
    }

    /// <summary>A layout that runs from <see cref="Start"/>, with or without the overheat entry (<see cref="Heat"/>) and the event entries (<see cref="Events"/>).</summary>
    private sealed record Candidate(int Start, bool Heat, bool Events)
    {
        /// <summary>
        /// The optional parts sit before Mid and Tail, so including them shifts every later id.
        /// With the overheat entry, GOING_THERE moves from start + 26 to start + 27.
        /// </summary>
        public readonly ValueTuple<string, Form>[] List = [..Head, .. Heat ? Overheated : [], .. Mid,
            .. Events ? Event : [], .. Tail];

        public (string Key, Form Form)? At(int id) =>
            id >= Start && id - Start < List.Length ? List[id - Start] : null;
    }

    /// <summary>What the translated line is of the action that produced it.</summary>
    public enum Form
    {
        Other,
        None,
        Position,
        NameRef,
        Vehicle,
        VehicleSpg,
        Reload,
        Small,
        Cassette,
        Commendation,
    }

    /// <summary>
    /// The resolved command names, each <c>null</c> where none resolved, and whether any layout fitted the
    /// recorded commands.
    /// </summary>
    public sealed class Resolved
    {
        private readonly IReadOnlyDictionary<int, string> names;

        public Resolved(IReadOnlyDictionary<int, string> names, bool known)
        {
            this.names = names;
            Known = known;
        }

        public bool Known { get; }

        /// <summary>
        /// Returns null for an id that has no agreed name.
        /// </summary>
        public string NameOf(int action) => names.GetValueOrDefault(action);
    }
}
