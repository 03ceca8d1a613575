/*
 * Builds, in code rather than markup, one row of a battle interaction list: a four-column grid
 * holding the player name, the vehicle image, the vehicle name, and a strip of efficiency icons
 * followed by a damage figure. Every shown value is a binding path resolved against the row's data
 * context. The controls hold no data themselves, so a row stays blank until a context exposing
 * those property names is set. Each efficiency icon is made by CreateEfficiencyIcon, which passes
 * its tooltip to SetTip so that either a binding or a plain value can serve as the tip.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using WoTFileReader.App.ViewModels;

namespace WoTFileReader.App.Views;

public partial class BattleWindow : Window
{
    private static Control BuildInteractionRow(IServiceProvider serviceProvider)
    {
        // The name column takes the remaining width, the image column is fixed at 64, and the last
        // two columns size to their content. A transparent brush, unlike no background, is
        // hit-tested, so the row tooltip also appears over empty space.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,64,Auto,Auto"),
            Height = 30,
            Background = new SolidColorBrush(Colors.Transparent)
        };
        row.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

        // No column is set, so the name panel stays in column 0.
        var namePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        namePanel.Bind(Visual.OpacityProperty, new Binding("Opacity"));
        var playerName = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        playerName.Bind(TextBlock.TextProperty, new Binding("Name"));
        namePanel.Children.Add(playerName);
        row.Children.Add(namePanel);

        var vehicleIcon = new Image { Width = 56, Height = 22 };
        Grid.SetColumn(vehicleIcon, 1);
        vehicleIcon.Bind(Image.SourceProperty, new Binding("VehicleImage"));
        vehicleIcon.Bind(Visual.OpacityProperty, new Binding("Opacity"));
        row.Children.Add(vehicleIcon);

        var vehicleName = new TextBlock
        {
            Width = 110,
            FontSize = 12,
            Margin = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(vehicleName, 2);
        vehicleName.Classes.Add("muted");
        vehicleName.Bind(TextBlock.TextProperty, new Binding("Vehicle"));
        row.Children.Add(vehicleName);

        var efficiencyPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(efficiencyPanel, 3);
        // Tooltip texts come from TrExtension.ProvideValue as object, and SetTip takes either kind
        // of result; "Assist" is passed as a plain string.
        efficiencyPanel.Children.Add(CreateEfficiencyIcon("SpottedIcon", "SpottedOpacity",
            new TrExtension("Aufgeklärt").ProvideValue(serviceProvider)));
        efficiencyPanel.Children.Add(CreateEfficiencyIcon("AssistIcon", "AssistOpacity", "Assist"));
        efficiencyPanel.Children.Add(CreateEfficiencyIcon("ModuleIcon", "ModuleOpacity",
            new TrExtension("Module / Besatzung beschädigt").ProvideValue(serviceProvider)));
        efficiencyPanel.Children.Add(CreateEfficiencyIcon("FireIcon", "FireOpacity",
            new TrExtension("In Brand gesetzt").ProvideValue(serviceProvider)));
        efficiencyPanel.Children.Add(CreateEfficiencyIcon("DamageIcon", "DamageOpacity",
            new TrExtension("Schaden").ProvideValue(serviceProvider)));
        efficiencyPanel.Children.Add(CreateEfficiencyIcon("KillIcon", "KillOpacity",
            new TrExtension("Zerstört").ProvideValue(serviceProvider)));

        // Sits after the six icons in the same horizontal panel, at the right end of column 3; the
        // fixed, right-aligned width keeps figures lined up from row to row.
        var damageText = new TextBlock
        {
            Width = 48,
            TextAlignment = TextAlignment.Right,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        damageText.Classes.Add("gold");
        damageText.Bind(TextBlock.TextProperty, new Binding("DamageText"));
        efficiencyPanel.Children.Add(damageText);
        row.Children.Add(efficiencyPanel);

        return row;
    }

    private static Image CreateEfficiencyIcon(string sourcePath, string opacityPath, object? tip)
    {
        var icon = new Image();
        icon.Classes.Add("efficiency");
        icon.Bind(Image.SourceProperty, new Binding(sourcePath));
        icon.Bind(Visual.OpacityProperty, new Binding(opacityPath));
        SetTip(icon, tip);
        return icon;
    }

    private static void SetTip(Control control, object? tip)
    {
        // A binding has to be attached with Bind so it resolves against the control's data
        // context; SetTip would store the binding object itself as the tip.
        if (tip is BindingBase binding)
            control.Bind(ToolTip.TipProperty, binding);
        else
            ToolTip.SetTip(control, tip);
    }
}
