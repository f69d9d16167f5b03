using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;

namespace Evnomex.Avalonia.Localization;

/// <summary>Bindable indexer view over the singleton localizer.</summary>
public sealed class Strings : Infrastructure.Observable
{
    /// <summary>
    /// Raising "Item" tells bindings on the indexer to re-read every key after a culture switch.
    /// </summary>
    public Strings() { Localizer.Current.CultureChanged += (_, _) => Raise("Item"); }
    public string this[string key] => Localizer.Current[key];
}

/// <summary>Markup extension: {l:Tr flow.download} — renders the localized value via the observable indexer.</summary>
public sealed class TrExtension : MarkupExtension
{
    private static readonly Strings Shared = new();

    public TrExtension() { }
    public TrExtension(string key) => Key = key;
    public string Key { get; set; } = "";
    public bool Upper { get; set; }

    /// <summary>
    /// The indexer path keeps the binding live for culture changes; the target object rides along
    /// as the converter parameter for the scoped lookup.
    /// </summary>
    public override object ProvideValue(IServiceProvider provider) =>
        new Binding($"[{Key}]") { Mode = BindingMode.OneWay,
            Source = Shared, Converter = Converter(Key, Upper),
            ConverterParameter = (provider?.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget)?.TargetObject
        };

    /// <summary>Converter reading the singleton indexer — no markup-scoped DataContext needed.</summary>
    private static TrConverter Converter(string key, bool upper) => new() { Key = key, Upper = upper };
}

/// <summary>Resolves {l:Tr x} against Localizer.Current by walking the owner StyledElement
/// chain for an explicit Strings instance, falling back to the singleton—so a scoped
/// Strings in a preview tree localizes mock elements too.</summary>
internal sealed class TrConverter : IValueConverter
{
    public string Key { get; set; } = "";
    public bool Upper { get; set; }
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var el = parameter as StyledElement;
        while (el is not null) {
            if (el.DataContext is Strings s) return Cased(s[Key]);
            // Prefers the visual parent and falls back to the logical parent, so detached or popup
            // elements still reach an ancestor. The walk ends at the window, whose host's logical
            // parent is the window again.
            el = el is TopLevel ? null : (el as Visual)?.GetVisualParent() as StyledElement ?? el.Parent;
        }
        // No Strings found on any ancestor's DataContext, so the global localizer answers.
        return Cased(Localizer.Current[Key]);
    }
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new System.NotSupportedException();

    /// <summary>
    /// Upper-casing uses the current UI culture so language-specific casing rules apply.
    /// </summary>
    private string Cased(string text) => Upper ? text.ToUpper(Localizer.Current.Culture) : text;
}
