using System.Text.RegularExpressions;

namespace Evnomex.Model;

/// <summary>Checks on values that signed remote documents supply.</summary>
public static partial class Manifests
{
    /// <summary>
    /// A relative path that stays inside its root on every OS: '/' or '\' separated, no empty, "." or ".." segment,
    /// no segment ending in '.' or ' ' (Windows drops those), no drive, colon, wildcard or control character.
    /// </summary>
    public static bool IsSafeRelativePath(string path) => path.Length > 0 && !Path.IsPathRooted(path) && !path.Any(c => char.IsControl(c) || "<>:\"|?*".Contains(c))
        && path.Split('/', '\\').All(s => s.Length > 0 && !s.EndsWith('.') && !s.EndsWith(' '));

    /// <summary>An id that is safe as a folder name everywhere: lowercase letters, digits, '-' and '_', at most 64, starting with a letter or digit.</summary>
    public static bool IsValidId(string id) => IdPattern().IsMatch(id);

    public static bool IsHttps(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host.Length > 0;

    /// <summary>
    /// An icon needs an absolute http(s) address (the cache applies the download rules) and a SHA-256 of 64 hex
    /// digits or none; else InvalidDataException.
    /// </summary>
    public static void ValidateToolIcon(ToolIcon icon)
    {
        if (!Uri.TryCreate(icon.Url, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http")) throw new InvalidDataException("invalid tool icon address");
        if (icon.Sha256.Length > 0 && !Sha256Pattern().IsMatch(icon.Sha256)) throw new InvalidDataException("invalid tool icon hash");
    }

    [GeneratedRegex("^[a-z0-9][a-z0-9_-]{0,63}$")] private static partial Regex IdPattern();
    [GeneratedRegex("^[0-9a-f]{64}$")] private static partial Regex Sha256Pattern();
}
