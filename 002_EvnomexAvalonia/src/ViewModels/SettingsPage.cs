using Evnomex.Avalonia.Infrastructure;
using Evnomex.Core.Abstractions;

namespace Evnomex.Avalonia.ViewModels;

/// <summary>The settings page, bound to its shell.</summary>
public sealed record SettingsPage(ShellViewModel Shell);
