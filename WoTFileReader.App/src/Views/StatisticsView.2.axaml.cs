/*
 * Builds, in code, the item templates and item panels for the statistics view. Each builder binds
 * its controls by property name to whatever data context the item carries, so the item view models
 * must expose those names. SetTranslatedTip supplies the filter chip's tooltips through the
 * translation markup extension.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using WoTFileReader.App.ViewModels;

namespace WoTFileReader.App.Views;

public partial class StatisticsView : UserControl
{
    private static Control BuildMessageRow()
    {
        var panel = new DockPanel();

        // The note is added first and docked right, so the text block added last fills the
        // remaining width, since a DockPanel's last child fills by default.
        var note = new TextBlock();
        DockPanel.SetDock(note, Dock.Right);
        note.Bind(TextBlock.TextProperty, new Binding("Note"));
        note.FontSize = 11;
        note.Classes.Add("muted");
        // The leading "!" negates the bound value, so the note shows only while IsNoteHidden is
        // false.
        note.Bind(Visual.IsVisibleProperty, new Binding("!IsNoteHidden"));
        note.VerticalAlignment = VerticalAlignment.Top;
        note.Margin = new Thickness(6, 2, 0, 0);
        panel.Children.Add(note);

        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        text.TextWrapping = TextWrapping.Wrap;
        text.MaxLines = 3;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        // The full text repeats as a tooltip because wrapping is capped at three lines and
        // anything longer is cut with an ellipsis.
        text.Bind(ToolTip.TipProperty, new Binding("Text"));
        panel.Children.Add(text);

        return panel;
    }

    private static Panel BuildWrapItemsPanel() => new WrapPanel();

    private static Control BuildFilterChip()
    {
        var chip = new Border();
        chip.Classes.Add("chip");

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        chip.Child = row;

        var edit = new Button();
        edit.Bind(ContentControl.ContentProperty, new Binding("Label"));
        edit.Bind(Button.CommandProperty, new Binding("EditCommand"));
        SetTranslatedTip(edit, "Filter ändern");
        row.Children.Add(edit);

        var remove = new Button();
        remove.Classes.Add("remove");
        remove.Content = "×";
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        SetTranslatedTip(remove, "Filter entfernen");
        row.Children.Add(remove);

        return chip;
    }

    private static Control BuildOptionCheckBox()
    {
        var checkBox = new CheckBox();
        checkBox.Bind(ContentControl.ContentProperty, new Binding("Name"));
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        checkBox.Margin = new Thickness(0, 0, 14, 0);
        return checkBox;
    }

    /// <summary>
    /// With Rows = 1, every item sits side by side in one row and gets an equal share of the width.
    /// </summary>
    private static Panel BuildSingleRowItemsPanel() => new UniformGrid { Rows = 1 };

    private static void SetTranslatedTip(Control control, string key)
    {
        // ProvideValue gets no service provider. A binding result is bound so the tip follows it,
        // and any other value is set once as a plain tip.
        var tip = new TrExtension(key).ProvideValue(null!);
        if (tip is BindingBase binding)
            control.Bind(ToolTip.TipProperty, binding);
        else
            ToolTip.SetTip(control, tip);
    }
}
