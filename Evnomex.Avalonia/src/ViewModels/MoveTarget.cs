using Evnomex.Avalonia.Infrastructure;

namespace Evnomex.Avalonia.ViewModels;

/// <summary>One place a game could be moved to.</summary>
public sealed record MoveTarget(string Label, bool IsCurrent, Command Move);
