using System;
using Avalonia.Markup.Xaml;
using WoTFileReader.Localization;

namespace WoTFileReader.App;

/// <summary>Markup: <c>Text="{c:Tr Geben Sie einen Namen ein}"</c> → English translation when active.</summary>
public sealed class TrExtension : MarkupExtension
{
    public TrExtension(string text)
    {
        Text = text;
    }

    public string Text { get; }

    /// <summary>
    /// Translated once when the markup loads. A later language switch does not update text that is
    /// already loaded.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Tr.L(Text);
}
