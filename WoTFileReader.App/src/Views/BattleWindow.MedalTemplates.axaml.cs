/*
 * Builds the medal display controls in code, with every binding resolved against the control's
 * DataContext. The icon cell shows either a 52×52 image or the title text, and has a tooltip.
 * Items are laid out in a wrap panel, and a small caption is bound to Text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace WoTFileReader.App.Views;

public partial class BattleWindow : Window
{
    private static Panel CreateIconCell()
    {
        var panel = new Panel();
        panel.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
        // A transparent background, unlike a null one, is hit-tested, so the tooltip also appears
        // over the panel's empty area.
        panel.Background = Brushes.Transparent;
        panel.Margin = new Thickness(0, 0, 6, 0);

        var image = new Image();
        panel.Children.Add(image);
        image.Bind(Image.SourceProperty, new Binding("Icon"));
        image.Width = 52;
        image.Height = 52;
        image.Bind(Visual.IsVisibleProperty, new Binding("HasIcon"));

        var label = new TextBlock();
        panel.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new Binding("Title"));
        // The "!" negates HasIcon, so exactly one of the image and the title is visible.
        label.Bind(Visual.IsVisibleProperty, new Binding("!HasIcon"));
        label.VerticalAlignment = VerticalAlignment.Center;

        return panel;
    }

    private static WrapPanel CreateItemsPanel()
    {
        // Items flow left to right and wrap onto new rows.
        return new WrapPanel();
    }

    private static TextBlock CreateCaption()
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding("Text"));
        textBlock.FontSize = 12;
        return textBlock;
    }
}
