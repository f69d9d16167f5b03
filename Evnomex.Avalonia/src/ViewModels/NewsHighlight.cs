using Evnomex.Avalonia.Localization;

namespace Evnomex.Avalonia.ViewModels;

/// <summary>
/// One watched headline. Holds the game, its news card, and the identity and date
/// it was seen under.
/// </summary>
public sealed record NewsHighlight(GameViewModel Game, NewsCardViewModel Card,
    string Identity, DateTimeOffset Date)
{
    public string GameName => Game.Name;
    /// <summary>
    /// Read anew on each access, so it follows the current localizer.
    /// </summary>
    public string KindLabel => Card.IsPatch ? Localizer.Current["game.patchNotes"] : Localizer.Current["game.news"];
}
