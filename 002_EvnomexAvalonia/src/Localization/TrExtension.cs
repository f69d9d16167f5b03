using System;
using Avalonia.Markup.Xaml;

namespace Evnomex.Avalonia.Localization;

/// <summary>
/// The XAML string binding. Evaluated when the view instantiates, so switching the current language
/// rebuilds the surface to retranslate.
/// </summary>
public sealed class TrExtension : MarkupExtension
{
    public TrExtension(string key) => Key = key;

    public string Key { get; set; }

    /// <summary>Uppercases the translated text under the locale's culture.</summary>
    public bool Upper { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Read once at instantiation; changing the language does not update values already
        // provided.
        var value = Localizer.Current[Key];
        // Uppercasing goes through the locale's culture so culture-specific case rules apply.
        return Upper ? value.ToUpper(Localizer.Current.Culture) : value;
    }
}
