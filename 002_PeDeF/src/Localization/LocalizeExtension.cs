using System;
using PeDeF.Core;

namespace PeDeF.Localization;

/// <summary>
/// Markup extension used in XAML that returns the localized text for the
/// given source text.
/// </summary>
public sealed class LocalizeExtension
{
    private readonly string _text;

    public LocalizeExtension(string text) => _text = text;

    /// <summary>
    /// Returns a plain string, so the text is looked up once when loaded.
    /// </summary>
    public string ProvideValue(IServiceProvider serviceProvider) => Loc.T(_text);
}
