using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using WoTFileReader.App.ViewModels;
using WoTFileReader.Armor;
using WoTFileReader.Localization;
using WoTFileReader.Replay;
using WoTFileReader.Settings;

namespace WoTFileReader.App.Controls;

/// <summary>
/// Lays out over the 3D view what it computes each frame: name labels, HUD, team lists, own vehicle state, crosshair
/// and scope, kill feed, damage log, hit arrows, death notice, the hovered vehicle and the minimap. It takes no
/// pointer input itself; the view asks it through <see cref="Replay3DView.OverlayPick"/> which vehicle a point shows.
/// </summary>
public sealed class Replay3DHost : Control
{
    private Replay3DView? view;
    // Team rows and labels as drawn in the last frame, for the view's picking.
    private readonly List<(Rect Area, int Entity)> picks = new();
    private static readonly IBrush Panel = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0));

    /// <summary>
    /// Pointer input passes through to the view beneath, which asks pick instead.
    /// </summary>
    public Replay3DHost() => IsHitTestVisible = false;

    /// <summary>The 3D view whose overlay this is.</summary>
    public Replay3DView? View
    {
        get => view;
        set
        {
            // The old view is detached first so it neither keeps invalidating this overlay nor
            // picks from its rows.
            if (view != null) { view.LabelsChanged -= changed; view.OverlayPick = null; }
            view = value;
            if (value != null) { value.LabelsChanged += changed; value.OverlayPick = pick; }
        }
    }

    /// <summary>Side length of the minimap in px; the choice is kept for the next replay.</summary>
    public double MinimapSize { get; private set; } = ReplayViewModel.StartMinimapSize;

    public void ResizeMinimap(double factor)
    {
        // The size stays between 120 and 600 px: 500 enlarged by 1.25 stops at 600.
        MinimapSize = Math.Clamp(MinimapSize * factor, 120, 600);
        ReplayViewModel.StartMinimapSize = MinimapSize;
        ReplayViewModel.MinimapSizeChosen?.Invoke(MinimapSize);
        InvalidateVisual();
    }

    /// <summary>
    /// The redraw is queued on the UI thread, so the event can be raised from any thread.
    /// </summary>
    private void changed() => Dispatcher.UIThread.Post(InvalidateVisual);

    /// <summary>
    /// Answers from the team rows of the last frame; null when no row contains the point.
    /// </summary>
    private int? pick(Point at)
    {
        // Rows drawn later lie on top.
        for (int i = picks.Count - 1; i >= 0; i--)
            if (picks[i].Area.Contains(at)) return picks[i].Entity;
        return null;
    }

    private static FormattedText text(string value, IBrush brush, double size = 12, bool bold = false) =>
        new(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, bold ? FontWeight.Bold : FontWeight.Normal), size, brush);

    private static IBrush brush(Color color, double opacity = 1) => new SolidColorBrush(color, opacity);

    /// <summary>Writes lines into a dark box; returns its area.</summary>
    private static Rect box(DrawingContext context, Point at, IReadOnlyList<FormattedText> lines, bool rightAligned = false)
    {
        // An empty list draws nothing and returns an empty rectangle at the origin.
        if (lines.Count == 0) return default;
        // 6 px padding left and right, 4 above and below.
        double width = lines.Max(l => l.Width) + 12, height = lines.Sum(l => l.Height) + 8;
        var area = new Rect(rightAligned ? at.X - width : at.X, at.Y, width, height);
        context.FillRectangle(Panel, area, 4);
        double y = area.Y + 4;
        foreach (var line in lines)
        {
            context.DrawText(line, new Point(rightAligned ? area.Right - 6 - line.Width : area.X + 6, y));
            y += line.Height;
        }
        return area;
    }

    public override void Render(DrawingContext context)
    {
        picks.Clear();
        // Picks are cleared before this early return, so nothing can be picked while nothing is
        // drawn.
        if (view is not { } v || DataContext is not ReplayViewModel replay || replay.Terrain == null) return;
        var size = Bounds.Size;
        var center = new Point(size.Width / 2, size.Height / 2);

        // Name labels, far ones first.
        foreach (var label in v.Labels)
        {
            double opacity = label.Dim ? 0.55 : 1;
            var lines = new List<FormattedText>();
            if (replay.MarkerPlayer) lines.Add(text(label.Name, brush(label.Color, opacity), 11, label.Marked));
            if (replay.MarkerTank) lines.Add(text(label.Tier is { } tier ? $"{label.Tank} ({tier})" : label.Tank, brush(label.Color, opacity), 11));
            // A health bar reserves 6 px: a 1 px gap, the 4 px bar and 1 px below.
            double height = lines.Sum(l => l.Height) + (replay.MarkerHealth && label.MaxHealth > 0 ? 6 : 0);
            // Without text lines the width falls back to the bar's 40 px for the marking frame.
            double y = label.At.Y - height, width = lines.Count == 0 ? 40 : lines.Max(l => l.Width);
            foreach (var line in lines)
            {
                context.DrawText(line, new Point(label.At.X - line.Width / 2, y));
                y += line.Height;
            }
            if (replay.MarkerHealth && label.MaxHealth is int max and > 0)
            {
                var bar = new Rect(label.At.X - 20, y + 1, 40, 4);
                context.FillRectangle(Panel, bar);
                // The fill is clamped to 0..1, so 300 of 1200 fills 10 px and missing health
                // leaves it empty.
                context.FillRectangle(brush(label.Color, opacity), bar.WithWidth(40 * Math.Clamp((label.Health ?? 0) / (double)max, 0, 1)));
            }
            if (label.Marked) context.DrawRectangle(new Pen(brush(label.Color), 1), new Rect(label.At.X - width / 2 - 3, label.At.Y - height - 2, width + 6, height + 4));
        }
        foreach (var number in v.DamageNumbers)
        {
            var line = text(number.Text, brush(number.Color, number.Opacity), number.Result ? 11 : 14, !number.Result);
            context.DrawText(line, new Point(number.At.X - line.Width / 2, number.At.Y - line.Height));
        }
        foreach (var ping in v.Pings)
            using (context.PushOpacity(ping.Opacity))
                PingSymbols.Draw(context, ping.At, ping.Mark.Symbol, ping.Color, ping.OnVehicle ? 9 : 12);

        // The scope frame darkens all but a circle; the crosshair sits over it.
        if (v.Scope is { } scope)
        {
            if (scope.Frame)
            {
                // The stroke is as wide as the longer side and centred at radius plus half of it,
                // so its inner edge lies at radius and its outer edge passes every corner: 1920 by
                // 1080 gives radius 486 and an outer edge of 2406 against a half-diagonal near
                // 1101.
                double radius = Math.Min(size.Width, size.Height) * 0.45, ring = Math.Max(size.Width, size.Height);
                context.DrawEllipse(null, new Pen(Brushes.Black, ring), center, radius + ring / 2, radius + ring / 2);
            }
            var lines = new List<FormattedText> { text($"×{scope.Zoom:0.#} · {scope.Distance:0} m", AppColors.Text) };
            if (scope.Aimed is { } aimed) lines.Add(text(Tr.L("Panzerung {0:0} mm", aimed), AppColors.Text));
            if (scope.Forecast is { } forecast && forecast != ShotForecast.None)
                lines.Add(forecast switch
                {
                    ShotForecast.Sure => text(Tr.L("Durchschlag sicher"), OwnPanel.Good, 12, true),
                    ShotForecast.Risky => text(Tr.L("Durchschlag möglich"), OwnPanel.Warning, 12, true),
                    _ => text(Tr.L("Kein Durchschlag"), OwnPanel.Bad, 12, true),
                });
            box(context, new Point(center.X + 40, center.Y + 40), lines);
        }
        if (v.Crosshair is { } crosshair)
        {
            var pen = new Pen(Brushes.White, 1.5);
            if (crosshair.Look is { } look)
            {
                context.DrawLine(pen, new Point(look.X - 8, look.Y), new Point(look.X + 8, look.Y));
                context.DrawLine(pen, new Point(look.X, look.Y - 8), new Point(look.X, look.Y + 8));
            }
            if (crosshair.Gun is { } gun) context.DrawEllipse(null, new Pen(OwnPanel.Warning, 1.5), gun, crosshair.GunRadius, crosshair.GunRadius);
        }

        // The followed vehicle's record, top left.
        double left = 8;
        if (v.Hud is { } hud)
        {
            var lines = new List<FormattedText>
            {
                text(hud.Name, brush(hud.Color), 13, true),
                text(hud.Health is { } health ? $"{hud.Tank} · {health:N0} / {hud.MaxHealth:N0}" : hud.Tank, AppColors.Text),
                text(Tr.L("Schüsse {0} · Schaden {1:N0} · Abschüsse {2}", hud.Totals.Shots, hud.Totals.Damage, hud.Totals.Kills), AppColors.Text),
            };
            if (hud.Destroyed) lines.Add(text(Tr.L("zerstört"), OwnPanel.Bad));
            else if (hud.Reload is { } reload)
                lines.Add(text(reload.Remaining > 0 ? Tr.L("Nachladen {0:0.0} s", reload.Remaining) : Tr.L("geladen"), reload.Remaining > 0 ? OwnPanel.Warning : OwnPanel.Good));
            // Allied rows start below the HUD box, or at 8 px when there is none.
            left = box(context, new Point(8, 8), lines).Bottom + 8;
        }

        // Team lists down both edges, as the chosen mode shows them.
        if (v.Teams is { } teams && replay.TeamList != TeamListMode.Off)
        {
            void column(IReadOnlyList<Replay3DTeamRow> rows, bool allies, double top)
            {
                double y = top;
                foreach (var row in rows)
                {
                    var color = row.IsRecorder ? AppColors.MarkerOwn : allies ? AppColors.MarkerAlly : AppColors.MarkerEnemy;
                    // Symbols mode leaves the text empty, so the row shrinks to the 26 px that
                    // also hold the symbol margin.
                    string value = replay.TeamList switch
                    {
                        TeamListMode.Symbols => "",
                        TeamListMode.Tanks => row.Tank,
                        TeamListMode.TanksHealth => row.Health is { } h ? $"{row.Tank}  {h:N0}" : row.Tank,
                        _ => row.Health is { } hp ? $"{row.Player} · {row.Tank}  {hp:N0}" : $"{row.Player} · {row.Tank}",
                    };
                    var line = text(value, row.Alive ? AppColors.Text : AppColors.Muted, 11, row.Followed);
                    double width = line.Width + 26;
                    var area = new Rect(allies ? 8 : size.Width - 8 - width, y, width, 18);
                    context.FillRectangle(Panel, area);
                    using (context.PushOpacity(row.Alive ? 1 : 0.4))
                        VehicleSymbol.Draw(context, new Point(allies ? area.X + 10 : area.Right - 10, y + 9), row.VehicleClass, color, new Pen(Brushes.Black, 1), 12);
                    context.DrawText(line, new Point(allies ? area.X + 20 : area.X + 6, y + 1));
                    picks.Add((area, row.Entity));
                    // Rows are 18 px high and step 19, leaving 1 px between them.
                    y += 19;
                }
            }
            column(teams.Allies, true, left);
            // The enemy list always starts at 60 px, whatever the HUD's height.
            column(teams.Enemies, false, 60);
        }

        // Kill feed, top right above the enemies' list.
        double feedY = 8;
        foreach (var kill in v.KillFeed)
        {
            var parts = new[] { text(kill.Killer, brush(kill.KillerColor, kill.Opacity), 12, true), text(" " + kill.Verb + " ", brush(Colors.White, kill.Opacity)), text(kill.Victim, brush(kill.VictimColor, kill.Opacity), 12, true) };
            // Widths including trailing whitespace keep the spaces around the verb; plain Width
            // leaves trailing spaces out, which would run the parts together and shift the right
            // edge.
            double x = size.Width - 8 - parts.Sum(p => p.WidthIncludingTrailingWhitespace);
            foreach (var part in parts)
            {
                context.DrawText(part, new Point(x, feedY));
                x += part.WidthIncludingTrailingWhitespace;
            }
            // Each entry advances by the killer part's height plus 2 px.
            feedY += parts[0].Height + 2;
        }

        // Own vehicle: shells, consumables and the damage panel's conditions, bottom left; the damage taken above it.
        var own = new List<FormattedText>();
        if (v.OwnState is { } state)
        {
            foreach (var slot in state.Shells.Concat(state.Consumables))
                own.Add(text($"{(slot.Marked ? "▶ " : "")}{slot.Label}  {slot.Value}{(slot.Note is { } note ? " · " + note : "")}", slot.Brush, 11, slot.Marked));
            foreach (var (problem, problemBrush) in state.Problems)
                own.Add(text(problem, problemBrush, 11));
            // Module conditions are listed only when there are no problem lines.
            if (state.Problems.Count == 0)
                foreach (var (part, condition) in state.Modules)
                    own.Add(text($"{part}: {(condition == DeviceCondition.Destroyed ? Tr.L("zerstört") : Tr.L("beschädigt"))}", condition == DeviceCondition.Destroyed ? OwnPanel.Bad : OwnPanel.Warning, 11));
        }
        // Bottom is the own box's top, keeping its lower edge 8 px above the window; with no lines
        // it is that edge itself.
        double bottom = size.Height - 8 - (own.Count == 0 ? 0 : own.Sum(l => l.Height) + 8);
        box(context, new Point(8, bottom), own);
        var damage = v.DamageLog.Select(d => text($"{d.Amount}  {d.Text}", brush(d.Color), 11)).ToList();
        // The 16 covers the box's 8 px padding and an 8 px gap above the own box.
        if (damage.Count > 0) box(context, new Point(8, bottom - damage.Sum(l => l.Height) - 16), damage);

        foreach (var arrow in v.HitArrows)
        {
            // Angle 0 is straight ahead (up), growing clockwise.
            double dx = Math.Sin(arrow.Angle), dy = -Math.Cos(arrow.Angle);
            Point along(double distance, double across) => new(center.X + dx * distance - dy * across, center.Y + dy * distance + dx * across);
            // The tip lies 150 px from the centre, the 24 px wide base at 126 px; the amount sits
            // at 110 px.
            var geometry = new PolylineGeometry(new[] { along(150, 0), along(126, 12), along(126, -12) }, true);
            context.DrawGeometry(brush(Colors.Red, arrow.Opacity), null, geometry);
            var amount = text(arrow.Amount, brush(Colors.White, arrow.Opacity), 12, true);
            var label = along(110, 0);
            context.DrawText(amount, new Point(label.X - amount.Width / 2, label.Y - amount.Height / 2));
        }

        if (v.Death is { } death)
            using (context.PushOpacity(death.Opacity))
            {
                var lines = new List<FormattedText> { text(death.Title, OwnPanel.Bad, 20, true) };
                if (death.By is { } by) lines.Add(text(by, AppColors.Text, 14));
                // Centred on the widest line, a quarter of the way down the view.
                box(context, new Point(center.X - lines.Max(l => l.Width) / 2 - 6, size.Height * 0.25), lines);
            }

        // The vehicle under the pointer, bottom centre.
        if (v.HoveredEntity is { } hovered && v.Teams?.Allies.Concat(v.Teams.Enemies).FirstOrDefault(r => r.Entity == hovered) is { } shown)
        {
            // Only vehicles present in the team lists get a box; health is shown only when known.
            var line = text($"{shown.Player} · {shown.Tank}" + (shown.Health is { } h ? $" · {h:N0} / {shown.MaxHealth:N0}" : ""), AppColors.Text, 13);
            box(context, new Point(center.X - line.Width / 2 - 6, size.Height - line.Height - 24), new[] { line });
        }

        drawMinimap(context, v, replay, size);
    }

    /// <summary>The minimap, bottom right: the map picture, the vehicles and the free camera's field of view.</summary>
    private void drawMinimap(DrawingContext context, Replay3DView v, ReplayViewModel replay, Size size)
    {
        if (replay.Map is not { } map || replay.Movement is not { } movement) return;
        double side = MinimapSize;
        var area = new Rect(size.Width - side - 8, size.Height - side - 8, side, side);
        // Minimap positions are fractions 0..1 of the side, so (0.5, 0.5) is the centre.
        Point at(System.Numerics.Vector2 p) => new(area.X + p.X * side, area.Y + p.Y * side);
        context.FillRectangle(Panel, area);
        if (replay.Minimap is { } picture) context.DrawImage(picture, area);
        // Without a recorded vehicle, team 1 counts as own.
        int ownTeam = movement.Vehicles.FirstOrDefault(x => x.IsRecorder)?.Team ?? 1;
        foreach (var track in movement.Tracks)
        {
            // Hidden entities and tracks without a pose at the current time are left off.
            if (track.Vehicle is not { } vehicle || replay.HiddenEntities.Contains(track.EntityId)
                || VehicleTimeline.At(movement, track, (float)v.Time, ownTeam) is not { } pose)
                continue;
            var fill = vehicle.IsRecorder ? AppColors.MarkerOwn : vehicle.Team == ownTeam ? AppColors.MarkerAlly : AppColors.MarkerEnemy;
            // Destroyed takes precedence: 0.35 when destroyed, else 1 when visible and 0.6 when
            // not.
            using (context.PushOpacity(pose.Destroyed ? 0.35 : pose.Visible ? 1 : 0.6))
                context.DrawEllipse(fill, new Pen(track.EntityId == v.FollowedEntity ? Brushes.White : Brushes.Black, 1), at(map.ToMinimap(pose.Position)), 4, 4);
        }
        if (v.MinimapCamera is { } camera)
        {
            var cone = camera.On(map, 0.15f);
            context.DrawGeometry(null, new Pen(Brushes.White, 1), new PolylineGeometry(new[] { at(cone.Left), at(cone.Apex), at(cone.Right) }, false));
        }
        // The border is drawn last so it lies over dots at the edge.
        context.DrawRectangle(new Pen(AppColors.Muted, 1), area);
    }
}
