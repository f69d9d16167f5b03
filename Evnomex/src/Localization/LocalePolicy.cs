namespace Evnomex.Localization;

/// <summary>One locale: its code, its name in itself, the culture that formats dates and numbers, and "ltr" or "rtl".</summary>
public sealed record LocaleInfo(string Code, string NativeName, string FormatCulture, string Dir);

public static class LocalePolicy
{
    public static IReadOnlyList<LocaleInfo> All { get; } =
    [
        new("en", "English", "en-US", "ltr"), new("de", "Deutsch", "de-DE", "ltr"), new("es", "Español", "es-ES", "ltr"),
        new("fr", "Français", "fr-FR", "ltr"), new("pt-BR", "Português (Brasil)", "pt-BR", "ltr"), new("ru", "Русский", "ru-RU", "ltr"),
        new("ar", "العربية", "ar-EG", "rtl"), new("hi", "हिन्दी", "hi-IN", "ltr"), new("bn", "বাংলা", "bn-BD", "ltr"),
        new("ja", "日本語", "ja-JP", "ltr"), new("zh-Hans", "简体中文", "zh-CN", "ltr"), new("id", "Bahasa Indonesia", "id-ID", "ltr"),
    ];

    /// <summary>The locales whose string table ships on a surface; the launcher ships en and de.</summary>
    public static IEnumerable<string> Released(string surface) => surface == "launcher" ? ["en", "de"] : [];

    /// <summary>
    /// The locale code for a culture name ("de-AT" → "de", "pt-PT" → "pt-BR", "zh-CN" → "zh-Hans"); null when none
    /// fits. Chinese is Simplified unless the name says Traditional (Hant, or TW, HK, MO without Hans): that gives null.
    /// </summary>
    public static string? Canonicalize(string cultureName)
    {
        var parts = cultureName.Replace('_', '-').Split('-');
        if (parts[0].Equals("zh", StringComparison.OrdinalIgnoreCase))
            return parts.Any(p => p.Equals("Hans", StringComparison.OrdinalIgnoreCase)) || !parts.Skip(1).Any(p => p.ToUpperInvariant() is "HANT" or "TW" or "HK" or "MO") ? "zh-Hans" : null;
        return All.FirstOrDefault(l => l.Code.Split('-')[0].Equals(parts[0], StringComparison.OrdinalIgnoreCase))?.Code;
    }
}
