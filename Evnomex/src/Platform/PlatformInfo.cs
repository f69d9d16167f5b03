namespace Evnomex.Platform;

public static class PlatformInfo
{
    /// <summary>"windows", "macos" or "linux".</summary>
    public static string OsFamily { get; } = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";
}

/// <summary>
/// Expands a pack target template: {install} is the live install folder, {home}, {documents}, {appData} and
/// {localAppData} the user's folders. An unknown token, or a result that is not a full path, throws InvalidDataException.
/// </summary>
public static class PathTokens
{
    public static string Expand(string template, string current)
    {
        var path = System.Text.RegularExpressions.Regex.Replace(template, @"\{(\w+)\}", m => m.Groups[1].Value switch
        {
            "install" => current,
            "home" => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "documents" => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "appData" => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "localAppData" => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            var token => throw new InvalidDataException("unknown path token {" + token + "}"),
        });
        return Path.IsPathFullyQualified(path) ? Path.GetFullPath(path) : throw new InvalidDataException("pack target is not a full path: " + template);
    }
}
