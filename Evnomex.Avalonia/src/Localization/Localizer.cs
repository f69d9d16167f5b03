using System.Globalization;
using System.Text.Json;
using Evnomex.Localization;
using static Evnomex.Localization.LocalePolicy;

namespace Evnomex.Avalonia.Localization;

/// <summary>
/// The desktop string table: an en fallback loaded from embedded per-language tables with
/// {index} formatting, CLDR plural categories, and a replaceable current language. Tables ship for
/// the released languages only.
/// </summary>
public sealed class Localizer
{
    public static readonly string[] Supported = Released("launcher").ToArray();
    private static Localizer? current;
    private readonly Dictionary<string, string> table;
    private readonly Dictionary<string, string> english;

    /// <summary>
    /// Created lazily as English on first use; Use swaps in a whole new instance, and surfaces only
    /// pick it up when they rebuild.
    /// </summary>
    public static Localizer Current { get => current ??= new Localizer("en"); }

    public string Language { get; }

    public Localizer(string language)
    {
        // An unreleased language quietly becomes English, so Language is always a code that has a
        // shipped table.
        Language = Supported.Contains(language) ? language : "en";
        english = Load("en");
        // English is always loaded because any key missing from the language table is looked up
        // there.
        table = Language == "en" ? english : Load(Language);
    }

    public static void Use(string language)
    {
        // The new instance takes over the old one's subscribers, so live bindings hear the switch.
        var changed = current?.CultureChanged;
        current = new Localizer(language);
        current.CultureChanged = changed;
        changed?.Invoke(current, EventArgs.Empty);
    }

    /// <summary>Raised by <see cref="Use"/> after the current language was replaced.</summary>
    public event EventHandler? CultureChanged;

    /// <summary>The launcher's culture-default language code; anything not released falls back to en.</summary>
    public static string SystemLanguage() => SystemLanguage(CultureInfo.CurrentUICulture);

    public static string SystemLanguage(CultureInfo culture)
    {
        var locale = Canonicalize(culture.Name);
        return locale is not null && Supported.Contains(locale) ? locale : "en";
    }

    public string this[string key] => table.TryGetValue(key, out var value) ? value
        : english.TryGetValue(key, out var fallback) ? fallback : key;

    public string Format(string key, params object[] args) => string.Format(Culture, this[key], args);

    /// <summary>The selected plural category's key, with the count formatted in.</summary>
    public string Plural(string key, int count) => Format($"{key}.{Cardinal(Language, count)}", count);

    internal static string Cardinal(string language, int count)
    {
        // The sign is dropped; widening to long first keeps int.MinValue from overflowing Abs.
        long n = Math.Abs((long)count);
        return language switch
        {
            "ar" => n == 0 ? "zero" : n == 1 ? "one" : n == 2 ? "two" : n % 100 is >= 3 and <= 10 ? "few" : n % 100 is >= 11 and <= 99 ? "many" : "other",
            "ru" => n % 10 == 1 && n % 100 != 11 ? "one" : n % 10 is >= 2 and <= 4 && n % 100 is not (>= 12 and <= 14) ? "few" : "many",
            "ja" or "zh-Hans" or "id" => "other",
            "hi" or "bn" => n <= 1 ? "one" : "other",
            "fr" or "pt-BR" => n <= 1 ? "one" : n % 1000000 == 0 ? "many" : "other",
            "es" => n == 1 ? "one" : n != 0 && n % 1000000 == 0 ? "many" : "other",
            _ => n == 1 ? "one" : "other",
        };
    }

    public CultureInfo Culture => CultureInfo.GetCultureInfo(All.Single(locale => locale.Code == Language).FormatCulture);

    private static Dictionary<string, string> Load(string language)
    {
        using var stream = typeof(Localizer).Assembly
            .GetManifestResourceStream($"Evnomex.Avalonia.Localization.{language}.json")
            ?? throw new InvalidOperationException($"missing string table {language}");
        // A table whose JSON is a literal null loads as an empty table, so every key falls back.
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
    }
}
