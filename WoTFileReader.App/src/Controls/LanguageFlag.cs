using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace WoTFileReader.App.Controls;

/// <summary>The UI language flag: the black/red/gold German tricolour, or the Union Jack for
/// English. Drawn from scratch, so it does not depend on what fonts the renderer has or what
/// emoji/flag an OS font carries.</summary>
public sealed class LanguageFlag : Control
{
    public static readonly StyledProperty<string> LanguageProperty =
        AvaloniaProperty.Register<LanguageFlag, string>(nameof(Language));

    private static readonly IBrush Black = new SolidColorBrush(Color.Parse("#000000"));
    private static readonly IBrush Red = new SolidColorBrush(Color.Parse("#dd0000"));
    private static readonly IBrush Gold = new SolidColorBrush(Color.Parse("#ffce00"));
    private static readonly IBrush Navy = new SolidColorBrush(Color.Parse("#012169"));
    private static readonly IBrush UkRed = new SolidColorBrush(Color.Parse("#c8102e"));

    public string Language { get => GetValue(LanguageProperty); set => SetValue(LanguageProperty, value); }

    static LanguageFlag()
    {
        // Without this, setting Language would not redraw the flag until something else
        // invalidated it.
        AffectsRender<LanguageFlag>(LanguageProperty);
    }

    public override void Render(DrawingContext context)
    {
        double width = Bounds.Width, height = Bounds.Height;
        // The thick diagonal pens reach past the corners; the clip keeps them inside the control.
        using var clip = context.PushClip(new Rect(Bounds.Size));
        // Only the exact string "en" gives the Union Jack; any other value, null included, draws
        // the tricolour.
        if (Language == "en")
        {
            renderUnionJack(context, width, height);
            return;
        }
        context.FillRectangle(Black, new Rect(0, 0, width, height / 3));
        context.FillRectangle(Red, new Rect(0, height / 3, width, height / 3));
        // The last band takes whatever height remains, so the three bands always end at the bottom
        // edge: h = 10 gives 3.33 each.
        context.FillRectangle(Gold, new Rect(0, 2 * height / 3, width, height - 2 * height / 3));
    }

    /// <summary>A small Union Jack: a navy field with white/red diagonal crosses and a white
    /// cross with a narrower red one over it.</summary>
    private static void renderUnionJack(DrawingContext context, double w, double h)
    {
        context.FillRectangle(Navy, new Rect(0, 0, w, h));
        // Diagonals: wide white then a thinner red on top.
        var white = new Pen(Brushes.White, h * 0.2);
        var red = new Pen(UkRed, h * 0.08);
        // White goes first so the thinner red line lies on top of it.
        foreach (var pen in new[] { white, red })
        {
            context.DrawLine(pen, new Point(0, 0), new Point(w, h));
            context.DrawLine(pen, new Point(0, h), new Point(w, 0));
        }
        // Upright cross: a wide white one and a narrower red one over the middle.
        double whiteCross = h * 0.34;
        context.FillRectangle(Brushes.White, new Rect((w - whiteCross) / 2, 0, whiteCross, h));
        context.FillRectangle(Brushes.White, new Rect(0, (h - whiteCross) / 2, w, whiteCross));
        double redCross = h * 0.2;
        context.FillRectangle(UkRed, new Rect((w - redCross) / 2, 0, redCross, h));
        context.FillRectangle(UkRed, new Rect(0, (h - redCross) / 2, w, redCross));
    }
}
