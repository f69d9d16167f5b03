using Evnomex.Avalonia.Infrastructure;
using Evnomex.Social;

namespace Evnomex.Avalonia.ViewModels;

/// <summary>
/// A branch to choose, shown by its label.
/// </summary>
public sealed record BranchChoice(string Id, string Label)
{
    /// <summary>
    /// Lets controls that show the item without a template display its label.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// An invitation to play a build that is not released yet, to accept or
/// decline.
/// </summary>
public sealed class BetaInviteChoice : Observable
{
    private string label;

    public BetaInviteChoice(GameViewModel game, string id, string branch)
    {
        label = branch;
        // Both commands answer the same invite id. Only the flag differs, true to accept and false
        // to decline.
        Accept = new Command(() => game.AnswerBetaInviteAsync(id, true));
        Decline = new Command(() => game.AnswerBetaInviteAsync(id, false));
    }

    public string Label => label;
    public Command Accept { get; }
    public Command Decline { get; }
}
