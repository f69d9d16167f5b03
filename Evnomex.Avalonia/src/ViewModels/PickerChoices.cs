using Evnomex.Addons;
using Evnomex.Hub;
using Evnomex.Model;

namespace Evnomex.Avalonia.ViewModels;

/// <summary>A launch binary offered by the game, identified by its platform.</summary>
public sealed record BuildChoice(string Platform, string Label);

/// <summary>A recognised client installed on this machine.</summary>
public sealed record HostChoice(HostInstall Install, string Label)
{
    /// <summary>
    /// Controls that render the item as text show just the label, not the record's generated form.
    /// </summary>
    public override string ToString() => Label;
}
