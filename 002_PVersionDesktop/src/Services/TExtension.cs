using System;
using Avalonia.Markup.Xaml;

namespace PVersion.Desktop.Services;

/// <summary>Markup extension that translates its text through <see cref="L.T"/> when the
/// markup is loaded.</summary>
public sealed class TExtension : MarkupExtension {
    public string Text { get; set; } = "";
    public TExtension() { }
    public TExtension(string text) => Text = text;
    /// <summary>
    /// Translated once when the markup loads, so a later language change does not update it.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => L.T(Text);
}
