/*
 * Holds one tool's catalog entry as plain settable properties, with localized name, summary,
 * description and notes, an optional icon that pairs a URL with a SHA-256 string, and lists of
 * keys, platforms and mutable paths.
 */
using System.Collections.Generic;

namespace Evnomex.Model;

/// <summary>
/// Each non-nullable property starts with a default, so a new instance holds no null strings or
/// lists; only Icon, SourceRepo, MinHub and WindowsAppPath can be null.
/// </summary>
public sealed class CatalogTool
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "tool";
    public LocalizedText Name { get; set; } = LocalizedText.Of("");
    public LocalizedText Summary { get; set; } = LocalizedText.Of("");
    public LocalizedText Description { get; set; } = LocalizedText.Of("");
    public ToolIcon? Icon { get; set; }
    public string Glyph { get; set; } = "Icon.Package";
    public string Manifest { get; set; } = "";
    /// <summary>
    /// Each instance starts with its own empty list here and on the other list properties.
    /// </summary>
    public List<string> PublicKeys { get; set; } = new();
    public List<string> Platforms { get; set; } = new();
    public string Package { get; set; } = "portableZip";
    /// <summary>This tool's own repository, if it has one (e.g. "owner/repo").</summary>
    public string? SourceRepo { get; set; }
    public string Channel { get; set; } = "stable";
    /// <summary>Minimum Evnomex version that can operate this tool (e.g. "1.11.25").</summary>
    public string? MinHub { get; set; }
    public List<string> MutablePaths { get; set; } = new();
    public List<LocalizedText> Notes { get; set; } = new();
    public string? WindowsAppPath { get; set; }
}

/// <summary>
/// Both values start as empty strings rather than null.
/// </summary>
public sealed class ToolIcon
{
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
}
