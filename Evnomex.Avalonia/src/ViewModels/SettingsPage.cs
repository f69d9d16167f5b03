using Evnomex.Avalonia.Infrastructure;

namespace Evnomex.Avalonia.ViewModels;

/// <summary>The settings page, bound to its shell.</summary>
public sealed record SettingsPage(ShellViewModel Shell);
